/*
 * Runs paso_6550 for three fixed country IDs on each day from fifteen to two days before today, in
 * local time without the UTC shift the other steps use; all countries finish one day before the
 * next day starts.
 */
using System;
using System.Collections.Generic;
using libsarvmono;

namespace caldatec
{
    public class paso_316500 : IServer
    {
        public paso_316500()
        {

        }

        public void Start()
        {

            List<DateTime> diasAGenerar = new List<DateTime>();
            // The end bound is exclusive, so yesterday is left out and the list holds fourteen
            // days.
            for (DateTime dia = DateTime.Now.AddDays(-15).Date; dia < DateTime.Now.AddDays(-1).Date; dia = dia.AddDays(1))
            {
                diasAGenerar.Add(dia);
            }

            foreach (var dia in diasAGenerar)
            {
                List<int> paises = new List<int> { 504, 505, 502 };
                foreach (var IDPais in paises)
                {
                    paso_6550 s = new paso_6550(IDPais, dia);
                    s.Start();

                }


            }


        }
    }
}
