/*
 * Records this computer's activity in MySQL. Step log lines go to the local database named by
 * strConnLocal, while status rows, the lists of pending and processed IDs, and the machine summary
 * go to a fixed remote database. Every statement is built as text, with string values passed
 * through EscapeSql, and is run by clsUtilidades.ExecuteSQLConn. strConnLocal is static and must
 * be set before WriteLog or DeleteLog run; the paso classes set it right after reading their
 * parameter file. The three reporting methods catch every exception and only print it, so a failed
 * report does not stop the calling step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using libsarvmono;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace caldatec
{
    public class clsLogRadio
    {
        /// <summary>
        /// Connection string for the local log table, shared by all callers. It starts null, and
        /// each paso Start assigns it before its first log call.
        /// </summary>
        public static string strConnLocal;

        public clsLogRadio()
        { }

        /// <summary>
        /// Doubles each backslash and each single quote so the value can sit between single quotes
        /// in a MySQL statement: for example, a'b becomes a''b. A null value comes back as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Adds one tbl_log row tagged with this computer's ID. Paso is written unquoted as a
        /// number, and the message is escaped.
        /// </summary>
        public static void WriteLog(int Paso, String msg)
        {
            string strSQL = "Insert into tbl_log(Paso, Mensaje, IDComputadora) Values (" + Paso + ",'" + EscapeSql(msg) + "','"+EscapeSql(clsVariables.param.IDComputadora) + "')";
            clsUtilidades.ExecuteSQLConn(strSQL, strConnLocal);
        }

        /// <summary>
        /// Removes log rows stamped before midnight two days ago. Run on day 10, rows stamped
        /// before day 8 at 00:00 are deleted and the whole of day 8 is kept.
        /// </summary>
        public static void DeleteLog()
        {
            var dt = DateTime.Now.Date.AddDays(-2);
            string strSQL = "Delete From tbl_log Where Stamp <'" + dt.ToString("yyyy-MM-dd")+"'";
            clsUtilidades.ExecuteSQLConn(strSQL, strConnLocal);
        }

        /// <summary>
        /// Publishes two JSON arrays of IDs for this country and computer: recordings still waiting
        /// as .mp3 files, and registrations that already have a folder in the programming
        /// fingerprint directory.
        /// </summary>
        public static void ReportArchivosPendientes()
        {
            var strConnNube = "server=dbversiones.example;uid=sa;pwd=<CLOUD_DB_PASSWORD>;database=db_sarv_radio;";
            try
            {
                //Reporte de archivos
                List<String> fileEntries = Directory.GetFiles(clsVariables.strDirGrabacion).ToList();
                // Only .mp3 files count. The ID is the file name with the directory prefix,
                // slashes and extension stripped, so with directory /grab the file /grab/123.mp3
                // gives 123.
                fileEntries = fileEntries.Where(o => o.EndsWith(".mp3")).ToList();
                fileEntries = fileEntries.Select(o => o.Replace(clsVariables.strDirGrabacion, String.Empty).Replace("/", String.Empty).Replace(".mp3", String.Empty)).ToList();
                //Lo convertimos en un array json y lo guardamos en la Base de datos 
                var jsonStrFileEntries = JsonConvert.SerializeObject(fileEntries);
                // The delete and the insert go in one statement, so the previous snapshot for this
                // country and computer is replaced rather than added to.
                var strSQL = String.Format("Delete From tbl_status_pendientes_proceso Where IDPais={0} and IDComputadora='{1}'; Insert into tbl_status_pendientes_proceso(IDPais, IDComputadora,IDRegistros) Values({0}, '{1}','{2}')",
                         clsVariables.param.IDPais, EscapeSql(clsVariables.param.IDComputadora), EscapeSql(jsonStrFileEntries));
                // The pending count is sent as a step 6112 status with no registration, passed in
                // the Tiempo slot, before the snapshot itself is written.
                WriteStatus(6112, 0, fileEntries.Count, 0);

                clsUtilidades.ExecuteSQLConn(strSQL, strConnNube);

                //Reporte de registros procesados
                List<String> directories = Directory.GetDirectories(clsVariables.strDirHuellasProgramacion).ToList();
                // Folder names become IDs the same way, by stripping the base path and the
                // slashes.
                directories = directories.Select(o => o.Replace(clsVariables.strDirHuellasProgramacion, String.Empty).Replace("/", String.Empty)).ToList();
                var jsonStrDirectories = JsonConvert.SerializeObject(directories);
                //Lo convertimos en un array json y lo guardamos en la Base de datos 
                strSQL = String.Format("Delete From tbl_status_procesados Where IDPais={0} and IDComputadora='{1}'; Insert into tbl_status_procesados(IDPais, IDComputadora,IDRegistros) Values({0}, '{1}','{2}')",
                         clsVariables.param.IDPais, EscapeSql(clsVariables.param.IDComputadora), EscapeSql(jsonStrDirectories));

                clsUtilidades.ExecuteSQLConn(strSQL, strConnNube);
            }
            catch (Exception exe)
            {
                Console.WriteLine("error reportando los archivos presentes " + exe.Message);
            }
        }

        /// <summary>
        /// Writes the same status row to both tbl_status and tbl_status2. The row's country and
        /// date come from the recording found for IDRegistro. For IDRegistro 0, a blank recording
        /// is built instead from this program's country and Fecha, or the current time when Fecha
        /// is null.
        /// </summary>
        public static void WriteStatus(int Paso, UInt64 IDRegistro,double Tiempo, int Tipo,string Mensaje="", DateTime? Fecha=null)
        {
            try
            {
                var strConnNube = "server=dbversiones.example;uid=sa;pwd=<CLOUD_DB_PASSWORD>;database=db_sarv_radio;";

                clsGrabacion grab = clsGrabacion.GetFromIDRegistro(IDRegistro);
                // For ID 0 the looked-up result is replaced, so only the placeholder's values
                // reach the insert.
                if (IDRegistro==0)
                {
                    grab = new clsGrabacion();
                    grab.IDPais = clsVariables.param.IDPais;
                    grab.IDRegistro = 0;
                    if (Fecha == null) Fecha = DateTime.Now;
                    grab.HoraInicio = Fecha.Value;
                }
                String strSQL = "Insert into tbl_status(IDPais, IDRegistro, IDComputadora, Paso, Tipo, FechaHora, Tiempo, Mensaje) Values";
                // FechaHora keeps only hours and minutes. Tiempo is rounded by Convert.ToInt32 to
                // the nearest whole number, with halves going to the even one, so 2.5 is stored as
                // 2 and 3.5 as 4.
                strSQL += String.Format("({0},{1},'{2}',{3},{4},'{5}', {6}, '{7}')", grab.IDPais, grab.IDRegistro, EscapeSql(clsVariables.param.IDComputadora), Paso, Tipo, grab.HoraInicio.ToString("yyyy-MM-dd HH:mm"), Convert.ToInt32(Tiempo), EscapeSql(Mensaje));
                clsUtilidades.ExecuteSQLConn(strSQL, strConnNube);

                strSQL = "Insert into tbl_status2(IDPais, IDRegistro, IDComputadora, Paso, Tipo, FechaHora, Tiempo, Mensaje) Values";
                strSQL += String.Format("({0},{1},'{2}',{3},{4},'{5}', {6}, '{7}')", grab.IDPais, grab.IDRegistro, EscapeSql(clsVariables.param.IDComputadora), Paso, Tipo, grab.HoraInicio.ToString("yyyy-MM-dd HH:mm"), Convert.ToInt32(Tiempo), EscapeSql(Mensaje));
                clsUtilidades.ExecuteSQLConn(strSQL, strConnNube);

            }
            catch (Exception exe)
            {
                Console.WriteLine("No puedo actualizar el status {0}", exe.Message);
            }
        }

        /// <summary>
        /// Replaces this computer's row in tbl_status_maquina with the count of waiting .mp3 files,
        /// the count of processed folders, the used percentage of the recordings drive, the machine
        /// name, the local IP and the program name.
        /// </summary>
        public static void ReportStatusGeneral()
        {
            try
            {
                int mp3Tagged = 0;
                int Procesados = 0;
                string strPC, strIP;
                double porcentajeHD;

                List<String> fileEntries = Directory.GetFiles(clsVariables.strDirGrabacion).ToList();
                fileEntries = fileEntries.Where(o => o.EndsWith(".mp3")).ToList();
                mp3Tagged = fileEntries.Count;

                List<String> lstDir = Directory.GetDirectories(clsVariables.strDirHuellasProgramacion).ToList();
                lstDir = lstDir.Select(o => o.Replace(clsVariables.strDirHuellasProgramacion, String.Empty).Replace("/", String.Empty)).ToList();
                Procesados = lstDir.Count;

                // The drive measured is the one that holds the recordings.
                DriveInfo d = new DriveInfo(clsVariables.strDirGrabacion);
                // Computes free space as a percentage of the drive size, and the next line turns
                // it into used space: 25 GB free of 100 GB gives 25, then 75.
                porcentajeHD = ((double)d.AvailableFreeSpace * 100 / (double)d.TotalSize);
                porcentajeHD = 100 - porcentajeHD;


                strPC = Environment.MachineName;
                strIP = clsUtilidades.GetLocalIPAddress();
                // The percentage is written with the invariant culture, so the decimal separator
                // is a dot whatever the machine's locale.
                var strSQL = String.Format("Delete From tbl_status_maquina Where IDPais={0} and IDComputadora='{1}'; Insert into tbl_status_maquina(IDPais, IDComputadora,MP3, Procesados,HD, Procesador, IP, VersionPrograma) Values({0}, '{1}',{2},{3},{4}, '{5}', '{6}', '{7}')",
                    clsVariables.param.IDPais, EscapeSql(clsVariables.param.IDComputadora), mp3Tagged, Procesados, porcentajeHD.ToString(System.Globalization.CultureInfo.InvariantCulture), EscapeSql(strPC), EscapeSql(strIP), EscapeSql(clsVariables.NombrePrograma));
                var strConnNube = "server=dbversiones.example;uid=sa;pwd=<CLOUD_DB_PASSWORD>;database=db_sarv_radio;";
                clsUtilidades.ExecuteSQLConn(strSQL, strConnNube);
            }
            catch (Exception exe)
            {
                Console.WriteLine("Error en el reporte de datos de la maquina {0}", exe.Message);
            }
        }
    }
}
