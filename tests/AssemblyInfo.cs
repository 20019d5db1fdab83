using Xunit;

// The tests share the stand-in servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
