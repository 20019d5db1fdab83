/*
 * Contract for components that are run through one parameterless Start call.
 */
namespace caldatec
{
    public interface IServer
    {
         void Start();
    }
}
