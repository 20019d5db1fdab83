/*
 * Reads the same parameter file as the other steps and sets up local logging and tbl_log's
 * computer column. It then runs paso_5145 once for each configured country, passing the local and
 * versions servers. Unlike the dated steps, no day range is passed to paso_5145.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using libsarvmono;

namespace caldatec
{
    public class paso_5545
    {
        public paso_5545()
        { }
        public void Start()
        {

            string strDirHuellasProgramacion = clsVariables.strDirHuellasProgramacion;
            String ServerDB = "localhost";
            string strArchivoRadio = Path.Combine(clsVariables.strDirGeneral, "param_radio_programacion5550.txt");
            string shadowPaises = string.Empty;
            int DaysAgostStart = 1;
            int DaysAgoEnd = 0;
            string ServerHuellasVersiones = string.Empty;

            if (File.Exists(strArchivoRadio))
            {
                // A file with fewer than four lines makes the indexing throw, and nothing here
                // catches it.
                List<String> l = File.ReadLines(strArchivoRadio).ToList();
                ServerDB = l[0];
                shadowPaises = l[1];
                DaysAgostStart = Convert.ToInt32(l[2]);
                DaysAgoEnd = Convert.ToInt32(l[3]);
                if (l.Count > 4)
                {
                    ServerHuellasVersiones = l[4];
                }
                else
                {
                    Console.WriteLine("Vamos a usar la base de huellas de versiones default dado que no esta definida aqui");
                    ServerHuellasVersiones = "dbversiones.example";
                }

                foreach (string i in l)
                {
                    Console.WriteLine(i);
                }
            }

            string strConn = "server=" + ServerDB + ";uid=sarv;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
            // Set before the first WriteLog, which reads this static connection.
            clsLogRadio.strConnLocal = strConn;
            Console.WriteLine("Ejecutando paso 5560");
            clsLogRadio.WriteLog(5560, "Iniciando");
            clsLogRadio.DeleteLog();
            string alter = "Alter Table tbl_log add IDComputadora varchar(45)";
            clsUtilidades.ExecuteSQLConn(alter, strConn);

            // Empty entries are dropped. With no parameter file the list is empty and paso_5145
            // never runs.
            foreach (String strIDPais in shadowPaises.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                paso_5145 paso5145 = new paso_5145(Convert.ToInt32(strIDPais), ServerDB, ServerHuellasVersiones);
                paso5145.Start();
            }
            clsLogRadio.WriteLog(5560, "Finalizando");
            Console.WriteLine("Paso 5560 terminado");
        }
    }
}
