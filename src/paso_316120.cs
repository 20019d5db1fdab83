/*
 * Reads the same optional parameter file as the other radio steps and runs paso_6120 for each
 * listed country and each day of its window, oldest day first, with no sync step afterwards.
 */
using System;
using System.Linq;
using System.IO;
using libsarvmono;

namespace caldatec
{
    public class paso_316120 : IServer
    {

        public paso_316120()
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

            // Without the file, only country 506 is processed, for yesterday and today (diaIni 1,
            // diaFin 0); with it, at least four lines are required.
            if (File.Exists(archivo_parametros))
            {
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


            //para los dias del ciclo normal
            foreach (var pais in paises.Split(','))
            {
                // Dates are UTC minus six hours truncated to the day, and the end bound is
                // recomputed from the current clock on every pass.
                for (DateTime dia = DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(diaIni * -1); dia <= DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(diaFin * -1); dia = dia.AddDays(1))
                {

               
                    paso_6120 CP = new paso_6120(Convert.ToInt32(pais), dia);
                    CP.Start();


                }
            }




        }


    }
}
