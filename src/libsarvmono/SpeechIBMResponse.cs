using System.Collections.Generic;

namespace libsarvmono
{
    /// <summary>The JSON that the speech script writes.</summary>
    public class SpeechIBMResponse
    {
        public List<SpeechResultIBM> results { get; set; }
    }
}
