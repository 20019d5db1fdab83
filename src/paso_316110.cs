/*
 * Runs one paso_6110 pass with its default settings and no other setup.
 */
using libsarvmono;

namespace caldatec
{
    public class paso_316110 : IServer
    {
        public paso_316110()
        {

        }

        public void Start()
        {

            paso_6110 s = new paso_6110();
            s.Start();
        }
    }
}
