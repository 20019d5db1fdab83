/*
 * Runs the daily programming pipeline: for each configured country and each day, it runs paso_5120
 * for that country and date, then paso_5110 over the fingerprint directory. A random start delay
 * spreads the load when several computers start together. The Forward flag picks the direction:
 * oldest to newest across the configured range, or from yesterday back to the start day.
 * ConfigureLocalDataBase is a static helper that creates the local database and runs the
 * installation script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using libsarvmono;
using System.Threading;

namespace caldatec
{
    public class paso_5550
    {
        bool Forward;
        public paso_5550(bool _Forward)
        {
            Forward = _Forward;
        }

        public void Start()
        {
            //Esperar entre 0 y 10 minutos por que varias pc estan corriendo al mismo tiempo y la BD puede tener conflictos debido a la sincronización de consulta de la BD.
            Random random = new Random();
            // Next(20) gives 0 to 19, so the wait is a multiple of 30 seconds between 0 and 570.
            int iRand = random.Next(20);
            Console.WriteLine("Vamos a esperar {0} segundos para empezar", iRand * 30);
            Thread.Sleep((30*iRand)*1000);



            string strDirHuellasProgramacion = clsVariables.strDirHuellasProgramacion;
            String ServerDB = "localhost";
            string strArchivoRadio = Path.Combine(clsVariables.strDirGeneral, "param_radio_programacion5550.txt");
            // Default country list, used only when the parameter file is missing.
            string shadowPaises = "503";
            int DaysAgostStart = 1;
            int DaysAgoEnd = 0;

            if (File.Exists(strArchivoRadio))
            {
                List<String> l = File.ReadLines(strArchivoRadio).ToList();
                ServerDB = l[0];
                shadowPaises = l[1];
                DaysAgostStart = Convert.ToInt32(l[2]);
                DaysAgoEnd = Convert.ToInt32(l[3]);
                foreach (string i in l)
                {
                    Console.WriteLine(i);
                }
            }

            string strConn = "server=" + ServerDB + ";uid=sarv;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
            clsLogRadio.strConnLocal = strConn;

            clsLogRadio.WriteLog(5550, "Iniciando");
            clsLogRadio.DeleteLog();

            if (Forward == true)
            {
                // This split keeps empty entries, and Convert.ToInt32 throws on an empty one, so a
                // trailing comma ends the loop with an exception.
                foreach (String strIDPais in shadowPaises.Split(new char[] { ',' }))
                {
                    clsUtilidades.UpdateStatus("iniciando proceso", Convert.ToInt32(strIDPais), clsVariables.param.IDComputadora + " " + clsVariables.param.IPLocal, 0, 5550, 0, clsVariables.NombrePrograma);
                    DateTime dtStart = DateTime.Now.Date.AddDays(-1 * DaysAgostStart);
                    // Both ends are included: start 3 and end 1 process three days back, two days
                    // back, then yesterday.
                    while (dtStart <= DateTime.Now.Date.AddDays(-1 * DaysAgoEnd))
                    {
                        paso_5120 paso5120 = new paso_5120(Convert.ToInt32(strIDPais), dtStart, ServerDB);
                        paso5120.Start();

                        clsLogRadio.WriteLog(5550, "Pasamos al 5110 PARA " + dtStart.ToShortDateString());

                        paso_5110 paso5110 = new paso_5110(strDirHuellasProgramacion, ServerDB);
                        // paso_5110 gets only the directory and the server, not the country or
                        // day, and runs after each paso_5120.
                        paso5110.Start();
                        dtStart = dtStart.AddDays(1);
                    }
                }
            }
            else
            {
                foreach (String strIDPais in shadowPaises.Split(new char[] { ',' }))
                {
                    clsUtilidades.UpdateStatus("iniciando proceso", Convert.ToInt32(strIDPais), clsVariables.param.IDComputadora + " " + clsVariables.param.IPLocal, 0, 5550, 0, clsVariables.NombrePrograma);
                    //Al reves, primero ayer
                    DateTime dtStart = DateTime.Now.Date.AddDays(-1);
                    // Walks back from yesterday, bounded by DaysAgostStart alone: start 3 gives
                    // yesterday, two days back, then three days back.
                    while (dtStart >= DateTime.Now.Date.AddDays(-1 * DaysAgostStart))
                    {
                        paso_5120 paso5120 = new paso_5120(Convert.ToInt32(strIDPais),dtStart, ServerDB);
                        paso5120.Start();

                        clsLogRadio.WriteLog(5550, "Pasamos al 5110 PARA " + dtStart.ToShortDateString());

                        paso_5110 paso5110 = new paso_5110(strDirHuellasProgramacion, ServerDB);
                        paso5110.Start();
                        dtStart = dtStart.AddDays(-1);
                    }
                }

            }
            clsLogRadio.WriteLog(5550, "Terminado");

        }

        public static void ConfigureLocalDataBase( string ServerDB)
        {
            var strConn = "server=" + ServerDB + ";uid=sarv;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
            // Removing the database part gives a server-level connection, so CREATE DATABASE can
            // run before the database exists.
            var strServerConn = strConn.Replace("database=db_sarv_radio;", String.Empty);
            //Base de datos
            var strSQL = "CREATE DATABASE `db_sarv_radio` /*!40100 DEFAULT CHARACTER SET latin1 */;";
            clsUtilidades.ExecuteSQLConn(strSQL, strServerConn);

            var scriptDBfull = File.ReadAllText(Path.Combine(clsVariables.strDirSoftware, "scripts_instalacion", "sql_create_dbradio.sql"));
            // The script runs whether or not the create succeeded, because that result is not
            // checked.
            clsUtilidades.ExecuteSQLConn(scriptDBfull, strConn);

            Console.WriteLine("Revision de DB finalizada");
        }
    }
 
}
