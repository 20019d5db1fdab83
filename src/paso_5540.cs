/*
 * Runs paso_5140 for each configured country and each day in a configured range. Start reads the
 * shared parameter file (database server, comma-separated countries, start and end days back,
 * optional versions server). It then points clsLogRadio at the local database, prunes old log rows
 * and adds the computer column to tbl_log before looping. Without the file the country list is
 * empty and no day is processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using libsarvmono;

namespace caldatec
{
    public class paso_5540
    {
        public paso_5540()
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
                // The file needs at least four lines; a fifth is optional and otherwise defaults
                // to the fixed versions server name.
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
            // Must be set before the first WriteLog, which reads this static connection.
            clsLogRadio.strConnLocal = strConn;
            Console.WriteLine("Ejecutando paso 5560");
            clsLogRadio.WriteLog(5560, "Iniciando");
            clsLogRadio.DeleteLog();
            string alter = "Alter Table tbl_log add IDComputadora varchar(45)";
            // WriteLog writes IDComputadora, and this alter adds that column; its result is not
            // checked.
            clsUtilidades.ExecuteSQLConn(alter, strConn);

            // Empty entries are dropped, so "503,,504" gives two countries.
            foreach (String strIDPais in shadowPaises.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DateTime dtStart = DateTime.Now.Date.AddDays(-1 * DaysAgostStart);
                // Days run oldest first and both ends are included: start 3 and end 1 give three
                // days back, two days back and yesterday. A start smaller than the end gives no
                // days.
                while (dtStart <= DateTime.Now.Date.AddDays(-1 * DaysAgoEnd))
                {
                    Console.WriteLine("Procesando Paso 5140 para la Fecha {0}", dtStart.ToString());
                    clsLogRadio.WriteLog(5540, string.Format("Procesando Paso 5140 para la Fecha {0}", dtStart.ToString()));

                    paso_5140 paso5140 = new paso_5140(Convert.ToInt32(strIDPais), ServerDB, ServerHuellasVersiones,dtStart);
                    paso5140.Start();
                    dtStart = dtStart.AddDays(1);
                }
            }
            clsLogRadio.WriteLog(5560, "Finalizando");
            Console.WriteLine("Paso 5560 terminado");
        }
    }
}
