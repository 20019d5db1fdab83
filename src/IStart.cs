/*
 * Same parameterless Start contract as IServer, under a separate interface name.
 */
namespace caldatec
{
    public interface IStart
    {
        void Start();
    }
}
