/*
 * Starts the log under "316100", then runs the radio version fingerprinting step paso_6100 for
 * each of five fixed country IDs in turn, each run finishing before the next begins.
 */
using libsarvmono;
using System;
using System.Collections.Generic;

namespace caldatec
{
    public class paso_316100 : IServer
    {
        public paso_316100()
        {

        }


        public void Start()
        {
            clsLog.Start("316100");

            Console.WriteLine("Iniciamos server de procesamiento de huellas de radio");

            List<int> paises = new List<int>() {
                506,
                502,
                    503,
                    504,
                    505
            };

            foreach (var IDPais in paises)
            {
                // A fresh instance per country creates its own working folder in its constructor.
                paso_6100 s = new paso_6100(IDPais);
                s.Start();
            }



            Console.WriteLine("Finalizado server de versiones de radio");


        }
    }
}
