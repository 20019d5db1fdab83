/*
 * Runs the normal radio daily cycle: it reads the parameter file, prepares AWS credentials,
 * reports status, runs paso_6560 for the local IP, and runs paso_6130 over a fixed window of older
 * days, summing their Borrados counts. For each listed country it then syncs version fingerprints
 * with paso_6105, runs paso_6110 without reprocessing, and runs paso_6121 day by day from the
 * start offset up to the current day. Each phase writes start and end records through clsLogRadio
 * with elapsed seconds from stopwatches.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using libsarvmono;

namespace caldatec
{
    public class paso_316300 : IServer
    {


        public paso_316300()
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
            clsLogRadio.ReportStatusGeneral();

            paso_6560 paso6560 = new paso_6560(clsVariables.param.IPLocal);
            paso6560.Start();



            //BORRAR FINGERPINT VERSION RECIENTES
            int borrados = 0;

            clsLogRadio.WriteStatus(36130, 0, 0, 0);
            // Covers days 61 through 16 before today inclusive, which is 46 calls, one per day.
            for (DateTime dia = DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(-61); dia <= DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(-16); dia = dia.AddDays(1))
            {
                paso_6130 PB = new paso_6130(dia);
                PB.Start();
                borrados = PB.Borrados + borrados;
            }
            // sw was started before paso_6560, so this elapsed time includes that step and not
            // just the deletions.
            clsLogRadio.WriteStatus(36130, 0, sw.Elapsed.TotalSeconds, 1);

            //CICLO DE DIFUSION NORMAL
            foreach (var pais in paises.Split(','))
            {
                int IDPais = Convert.ToInt32(pais);
                //primero recoger las huellas de versiones del pais indicado
                paso_6105 SV = new paso_6105(IDPais);
                SV.Start();

                //reportar las versiones que posee la computadora
                clsLogRadio.ReportStatusGeneral();

                //checkear si falta alguna huella de version
                paso_6110 versiones = new paso_6110();
                versiones.esReprocesar = false;
                versiones.Start();

                //reportar las versiones que posee la computadora
                clsLogRadio.ReportStatusGeneral();

                // Recomputed for each country; a start earlier than the fixed floor date is raised
                // to that date.
                DateTime diaRef = DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(diaIni * -1);
                if (diaRef <= new DateTime(2017, 04, 30))
                {
                    diaRef = new DateTime(2017, 04, 30);
                }

                // Unlike the other dates, this is shifted eight hours and not truncated, so the
                // current day is included only once its midnight has passed in that shift: at
                // 07:00 UTC the last day is the previous one, and at 10:00 UTC it is today.
                DateTime hoy = DateTime.Now.ToUniversalTime().AddHours(-8);
                for (DateTime dia = diaRef; dia <= hoy; dia = dia.AddDays(1))
                {
                    Stopwatch sw1 = new Stopwatch();
                    sw1.Start();
                    clsLogRadio.WriteStatus(36300, 0, 0, 0, "Iniciando ciclo de fecha", dia);
                    paso_6121 PS = new paso_6121(Convert.ToInt32(pais), dia);
                    PS.Start(_esReproceso: false);

                    clsLogRadio.WriteStatus(36300, 0, sw1.Elapsed.TotalSeconds, 1, "Finalizando ciclo de fecha", dia);
                }

                clsLogRadio.ReportStatusGeneral();
            }

            clsLogRadio.WriteStatus(316300, 0, sw.Elapsed.TotalSeconds, 1, clsVariables.NombrePrograma);

        }
    }
}
