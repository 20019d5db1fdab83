/*
 * Reads an optional parameter file listing countries and a day window, then for each country and
 * day runs paso_6115 followed by a fresh paso_6110. The Forward flag picks the direction, and days
 * come from UTC shifted back six hours and truncated to the date.
 */
using System;
using System.Linq;
using System.IO;
using libsarvmono;

namespace caldatec
{
    public class paso_316115 : IServer
    {
        /// <summary>
        /// Defaults to false, so a caller that doesn't set it gets the backward walk.
        /// </summary>
        public bool Forward;

        public paso_316115()
        {

        }

        public void Start()
        {
            string strDirLocal = clsVariables.strDirHuellasProgramacion;
            string ServidorOrigen = "localhost";
            string archivo_parametros = Path.Combine(clsVariables.strDirGeneral, "param_radio_programacion5550.txt");
            string paises = "506";
            int diaIni = 1;
            int diaFin = 0;
            if (File.Exists(archivo_parametros))
            {
                // The file must have at least four lines: a server name, comma-separated country
                // IDs, then the start and end offsets in days; fewer lines make the indexing below
                // throw.
                var lineas = File.ReadLines(archivo_parametros).ToList();
                ServidorOrigen = lineas[0];
                paises = lineas[1];
                diaIni = Convert.ToInt32(lineas[2]);
                diaFin = Convert.ToInt32(lineas[3]);
                foreach (var linea in lineas)
                {
                    Console.WriteLine(linea);

                }
            }

            //para la difusion forward;
            if (Forward)
            {
                foreach (var pais in paises.Split(','))
                {
                    // Runs from today minus diaIni to today minus diaFin inclusive, oldest first;
                    // with diaIni 3 and diaFin 0 that is four days.
                    for (DateTime dia = DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(diaIni * -1); dia <= DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(diaFin * -1); dia = dia.AddDays(1))
                    {

                        paso_6115 CP = new paso_6115(Convert.ToInt32(pais), dia);
                        CP.Start();

                        paso_6110 sp = new paso_6110();
                        sp.Start();
                    }
                }

            }
            else
            {
                //para las descargas de los dias backward
                foreach (var pais in paises.Split(','))
                {
                    // diaFin is ignored here; with diaIni 3 the days are yesterday, then two and
                    // three days back.
                    for (DateTime dia = DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(-1); dia >= DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(diaIni * -1); dia = dia.AddDays(-1))
                    {

                        paso_6115 CP = new paso_6115(Convert.ToInt32(pais), dia);
                        CP.Start();

                        paso_6110 sp = new paso_6110();
                        sp.Start();
                    }
                }

            }


        }


    }
}
