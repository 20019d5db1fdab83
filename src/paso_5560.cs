/*
 * Reads the parameter file and sets up local logging and tbl_log's computer column. Then, for each
 * configured country, it syncs fingerprint versions from the versions server with paso_5135 and
 * runs paso_5130, wrapping both in start and finish status updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using libsarvmono;

namespace caldatec
{
    public class paso_5560
    {
        public paso_5560()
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
            clsUtilidades.ExecuteSQLConn(alter, strConn);

            // Empty entries are dropped. With no parameter file nothing runs, and only the start
            // and finish log rows are written.
            foreach (String strIDPais in shadowPaises.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                clsUtilidades.UpdateStatus("iniciando proceso", Convert.ToInt32(strIDPais), clsVariables.param.IDComputadora + " " +clsVariables.param.IPLocal, 0, 5560, 0, clsVariables.NombrePrograma);

                paso_5135 paso5135 = new paso_5135(Convert.ToInt32(strIDPais), ServerDB, ServerHuellasVersiones);
                // Runs first, so the local version tables for this country are updated before
                // paso_5130 starts.
                paso5135.Start();

                paso_5130 paso5130 = new paso_5130(Convert.ToInt32(strIDPais), ServerDB, ServerHuellasVersiones);
                paso5130.Start();

                clsUtilidades.UpdateStatus("Finalizando proceso", Convert.ToInt32(strIDPais), clsVariables.param.IDComputadora + " " + clsVariables.param.IPLocal, 0, 5560, 0, clsVariables.NombrePrograma);

            }
            clsLogRadio.WriteLog(5560, "Finalizando");
            Console.WriteLine("Paso 5560 terminado");
        }
    }
}
