/*
 * Creates the AWS profile, then syncs the radio version fingerprint files for the country in
 * clsVariables.param.IDPais through paso_6105.
 */
using libsarvmono;
using System;

namespace caldatec
{
    public class paso_316105 : IServer
    {
        public paso_316105()
        {

        }

        public void Start()
        {
            clsUtilidades.CrearProfileAWS();
            int IDPais = clsVariables.param.IDPais;
            Console.WriteLine("Vamos a sincronizar las huellas para {0}", IDPais);
            paso_6105 s = new paso_6105(IDPais);
            s.Start();
        }

 
    }

}
