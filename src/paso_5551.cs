/*
 * Collects setup answers at the console, saves them to the parameter file the other steps read,
 * and prepares the local database. The old file is deleted first. The five answers are then
 * written one per line, in the order the readers expect: data server, country list, start days
 * back, end days back, versions server. ConfigureLocalDataBase creates the database, runs the
 * installation script and, if tbl_hash_programacion has no partition p1, partitions it by day. The
 * program must be started again to use the new settings.
 */
using libsarvmono;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace caldatec
{
    public class paso_5551
    {
        public paso_5551()
        { }
        public void Start()
        {
            string strDirHuellasProgramacion = clsVariables.strDirHuellasProgramacion;
            String ServerDB = "localhost";
            string strArchivoRadio = Path.Combine(clsVariables.strDirGeneral, "param_radio_programacion5550.txt");
            string shadowPaises = string.Empty;
            int DaysAgostStart = 1;
            int DaysAgoEnd = 0;
            // Default versions server name, kept when that answer is left blank.
            string ServerHuellasVersiones = "dbversiones.example";

            if (File.Exists(strArchivoRadio))
            {
                File.Delete(strArchivoRadio);
            }

            Console.WriteLine("Coloque la direccion donde esta el server de datos de Radio ( Programacion )");
            string input = Console.ReadLine();
            // A blank answer keeps localhost.
            if(!string.IsNullOrEmpty(input))
            {
                ServerDB = input;
            }

            Console.WriteLine("Coloque la direccion donde esta el server de huellas de versiones ( Si no lo conce, dejarlo en blanco )");
            string inputserver = Console.ReadLine();
            if (!string.IsNullOrEmpty(inputserver))
            {
                ServerHuellasVersiones = inputserver;
            }


            Console.WriteLine("Coloque la lista de Paises que desea procesar");
            shadowPaises= Console.ReadLine();

            Console.WriteLine("Cuantos dias atras debe de iniciar revisarse?");
            // A blank or non-numeric answer keeps the default day.
            if (!int.TryParse(Console.ReadLine(), out DaysAgostStart)) DaysAgostStart = 1;

            Console.WriteLine("Cuantos dias atras debe de de terminar revisarse?");
            if (!int.TryParse(Console.ReadLine(), out DaysAgoEnd)) DaysAgoEnd = 0;

            // Lines are separated by \n, which File.ReadLines in the other steps splits on.
            File.WriteAllText(strArchivoRadio, ServerDB + "\n" + shadowPaises + "\n" + DaysAgostStart + "\n" + DaysAgoEnd + "\n" + ServerHuellasVersiones);
            Console.WriteLine("Parametros recibidos, debe volver a iniciar");

            ConfigureLocalDataBase( ServerDB);

            clsUtilidades.UpdateStatus(clsVariables.param.IDComputadora, 0, clsVariables.param.IPLocal, 0, 5000, 0, clsVariables.NombrePrograma);
        }
        public static void  ConfigureLocalDataBase(string ServerDB)
        {
            var strConn = "server=" + ServerDB + ";uid=sarv;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
            // Removing the database part gives a server-level connection, needed because the
            // database may not exist yet.
            var strServerConn = strConn.Replace("database=db_sarv_radio;", String.Empty);
            //Base de datos
            var strSQL = "CREATE DATABASE `db_sarv_radio` /*!40100 DEFAULT CHARACTER SET latin1 */;";
            clsUtilidades.ExecuteSQLConn(strSQL, strServerConn);

            var scriptDBfull = File.ReadAllText(Path.Combine(clsVariables.strDirSoftware, "scripts_instalacion", "sql_create_dbradio.sql"));
            clsUtilidades.ExecuteSQLConn(scriptDBfull, strConn);

            //Revision de tablas particionadas  
            //Revisamos si tiene las tablas particionadas, buscando una particion cualquiera.
            strSQL = "SELECT * FROM tbl_hash_programacion PARTITION (p1)";
            // Probes partition p1. Partitions are numbered from p0, so p1 exists once the table is
            // partitioned, and a -1 result is taken to mean it is not yet partitioned.
            var iret = clsUtilidades.ExecuteSQLConn(strSQL, strConn);
            if (iret == -1)
            {
                //Agregaremos un monton de particiones
                StringBuilder strAlter = new StringBuilder();
                strAlter.AppendLine("Alter Table tbl_hash_programacion Partition By Range Columns(FechaHora)");
                List<string> lstAlter = new List<string>();

                Console.WriteLine("Vamos a crear particiones para los proximos 365 dias...");
                //Creamos particiones diarias desde hace 30 dias hasta 90 dias adelante, mas una final sin limite.
                int ipart = 0;
                // Creates one partition per day from 30 days ago to 90 days ahead, 121 dated
                // partitions in all. p0 holds rows before the day 30 days back, and each following
                // partition adds one day.
                for (DateTime dt = DateTime.Now.Date.AddDays(-30); dt <= DateTime.Now.AddDays(90); dt = dt.Date.AddDays(1))
                {
                    string strPart = "Partition p" + ipart + " Values Less Than ('" + dt.ToString("yyyy-MM-dd") + "') ENGINE=InnoDB ";
                    lstAlter.Add(strPart);
                    ipart++;
                }
                // A last partition, here p121, catches every later date.
                lstAlter.Add("Partition p" + ipart + " Values Less Than MaxValue ENGINE=InnoDB");
                strAlter.AppendLine("( " + string.Join(",", lstAlter) + " );");
                clsUtilidades.ExecuteSQLConn(strAlter.ToString(), strConn);
            }

            Console.WriteLine("Revision de DB finalizada");
        }
    }
}
