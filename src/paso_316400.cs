/*
 * Runs the radio reprocessing cycle: it reads the parameter file, prepares AWS credentials, and
 * runs paso_6130 over a fixed window of older days. For each listed country it then syncs version
 * fingerprints and, for each day in the window oldest first, runs paso_6120 followed by paso_6110
 * with reprocessing on. Unlike paso_316300 it skips the general status reports and paso_6560, yet
 * it logs under the same 316300 status code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using libsarvmono;

namespace caldatec
{
    public class paso_316400 : IServer
    {


        public paso_316400()
        {

        }

        public void Start()
        {
            DateTime inicio = DateTime.Now;

            string strDirLocal = clsVariables.strDirHuellasProgramacion;
            string ServidorOrigen = "localhost";
            string archivo_parametros = Path.Combine(clsVariables.strDirGeneral, "param_radio_programacion5550.txt");
            string paises = "506";
            int diaIni = 1;
            int diaFin = 0;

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

            //AWS CREDENTIALS

            clsUtilidades.CrearProfileAWS();

            clsLogRadio.WriteStatus(316300, 0, 0, 0, clsVariables.NombrePrograma);
            Stopwatch sw = new Stopwatch();
            sw.Start();

            //BORRAR FINGERPINT VERSION RECIENTES
            int borrados = 0;

            clsLogRadio.WriteStatus(36130, 0, 0, 0);
            // Days 61 through 16 before today inclusive, one paso_6130 per day.
            for (DateTime dia = DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(-61); dia <= DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(-16); dia = dia.AddDays(1))
            {
                paso_6130 PB = new paso_6130(dia);
                PB.Start();
                borrados = PB.Borrados + borrados;
            }
            clsLogRadio.WriteStatus(36130, 0, sw.Elapsed.TotalSeconds, 1);

            //CICLO DE DIFUSION NORMAL
            foreach (var pais in paises.Split(','))
            {
                int IDPais = Convert.ToInt32(pais);
                //primero recoger las huellas de versiones del pais indicado
                paso_6105 SV = new paso_6105(IDPais);
                // Synced once per country, before any of its days are processed.
                SV.Start();


                //CICLO PARA DIAS ATRAS
                for (DateTime dia = DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(diaIni * -1); dia <= DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(diaFin * -1); dia = dia.AddDays(1))
                {
                    Stopwatch sw1 = new Stopwatch();
                    sw1.Start();
                    clsLogRadio.WriteStatus(36300, 0, 0, 0, "Iniciando ciclo de fecha", dia);


                  
                    paso_6120 PS = new paso_6120(Convert.ToInt32(pais), dia);
                    PS.Start();


    
                    //sincronizar las versiones en los equipos
                    paso_6110 versiones = new paso_6110();
                    // Reprocessing is switched on here, where paso_316300 switches it off, and
                    // this runs after every day rather than once per country.
                    versiones.esReprocesar = true;
                    versiones.Start();

                    clsLogRadio.WriteStatus(36300, 0, sw1.Elapsed.TotalSeconds, 1, "Finalizando ciclo de fecha", dia);

                }


            }


            // Closes the run with the total seconds elapsed since credentials were prepared.
            clsLogRadio.WriteStatus(316300, 0, sw.Elapsed.TotalSeconds, 1, clsVariables.NombrePrograma);

        }
    }
}
