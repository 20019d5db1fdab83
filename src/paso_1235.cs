/*
 * Loads matcher result files into MySQL. Start gathers files from both the monitoring-insert
 * folder and the reprocess folder. Each file holds a JSON list of monitoring rows and is named
 * after its record ID. The rows go in as one multi-row parameterized INSERT, then the status
 * server is notified and the file moves to a YaCargados subfolder. An exception anywhere in that
 * path moves the file to the reprocess folder, so a later run tries it again.
 */
using libsarvmono;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.IO;
using MySql.Data.MySqlClient;

namespace caldatec
{
    public class paso_1235
    {
        public paso_1235()
        {

        }

        public void Start()
        {
            var files = Directory.GetFiles(clsVariables.strDirMonitoreoInsert).ToList();
            var filesReproceso = Directory.GetFiles(clsVariables.strDirReproceso).ToList();
            files.AddRange(filesReproceso);
            
            foreach (var file  in files )
            {
                try
                {
                    
                    Console.WriteLine("Procesando {0}",file);
                    ProcesarArchivo(file);
                    
                }
                catch (Exception ex)
                {
                    clsLog.WriteLog("\t\tError procesando los resultados en tbl_monitoreo: " + ex.Message);
                    FileInfo fi = new FileInfo(file);
                    string destino = Path.Combine(clsVariables.strDirReproceso, fi.Name);
                    // A file that already sits in the reprocess folder has source and destination
                    // equal, so it stays where it is. Any other file replaces an existing copy of
                    // the same name.
                    if (file != destino)
                    {
                        if (File.Exists(destino))
                        {
                            File.Delete(destino);
                        }
                        File.Move(file, destino);

                    }
                }
            }
        }


        

        private string ProcesarArchivo(string Archivo)
        {
            FileInfo fi = new FileInfo(Archivo);
            // The result file name must be "<IDRegistro>.txt"; strIDRegistro also serves as the ID
            // sent to the status server.
            string strIDRegistro = fi.Name.Replace(".txt", string.Empty);
            ulong IDRegistro = Convert.ToUInt64(strIDRegistro);

            List<clsMonitoreo> lista_monitoreo = JsonConvert.DeserializeObject<List<clsMonitoreo>>(File.ReadAllText(Archivo));
            // An empty list returns before the database is touched and without moving the file, so
            // the file stays in the insert folder and is read again on the next run.
            if (lista_monitoreo.Count == 0)
            {
                Console.WriteLine("No hay data que ingresar para {0}", fi.Name);
                return "OK Sin Data que ingresar";
            }
            Console.WriteLine("Vamos a ingresar el resultado de monitoreo de {0} versiones", lista_monitoreo.Count );

            clsGrabacion c = clsGrabacion.GetFromIDRegistro(IDRegistro);

            // El Matcher inserta primero en la tabla tbl_monitoreo3
            string sqlq = "INSERT INTO `dbphash`.`tbl_monitoreo3` (`IDRegistro`,`IDVersion`,`Duracion`,`FechaHora`,`IDCanal`,`IDPais`,`Cuadrante`,`Similitud`,`Red`,`Green`,`Blue`,`Identificador`, `AnalisisSegundos`, `Similitud2`) Values ";
            List<MySqlParameter> parametros = new List<MySqlParameter>();
            clsMonitoreo monitor = null;
            // The loop covers rows 0 to Count-2, each followed by a comma, and the last row is
            // appended after it without one. For example, 3 rows give " (@m0_...), (@m1_...),
            // (@m2_...) ". Null rows before the last are skipped.
            for (int i = 0; i < lista_monitoreo.Count -1; i++)
            {
                if (lista_monitoreo[i] == null) continue;
                monitor = lista_monitoreo[i];

                // The row index i is passed to ValoresMonitoreo, so parameter names stay unique
                // even when null rows are skipped.
                sqlq += " (" + ValoresMonitoreo(parametros, i, IDRegistro, monitor) + " ), ";
            }
            monitor = lista_monitoreo[lista_monitoreo.Count - 1];

            sqlq += " (" + ValoresMonitoreo(parametros, lista_monitoreo.Count - 1, IDRegistro, monitor) + " ) ";


            // All rows go in one INSERT, so a failure stores none of them; -1 is returned and the
            // file goes to the reprocess folder instead of YaCargados.
            int result = ExecuteSQL(sqlq, parametros);
            // result is the affected-row count from ExecuteNonQuery, or -1 after any error.
            if (result < 0) throw new Exception("No se ingreso el monitoreo de " + IDRegistro);

            clsLog.WriteLog("Respuesta del Ingreso Final ( tbl_monitoreo3 ) para " + IDRegistro + ": " + result + " ingresados");

            
            // The notification's response is only logged. A failure here does not stop the file
            // from moving to YaCargados.
            Popular_SistemaServidorMySQL(strIDRegistro);
           
            // YaCargados lies inside the insert folder, but Directory.GetFiles is not recursive,
            // so moved files are not picked up again.
            string strDirYaCargados = Path.Combine(clsVariables.strDirMonitoreoInsert, "YaCargados");
            if (!Directory.Exists(strDirYaCargados))
            {
                Directory.CreateDirectory(strDirYaCargados);
            }
            string destFilename = Path.Combine(strDirYaCargados, fi.Name);
            if (File.Exists(destFilename))
            {
                File.Delete(destFilename);
            }
            File.Move(Archivo, Path.Combine(strDirYaCargados, fi.Name));

            return "OK";
        }


        static string ValoresMonitoreo(List<MySqlParameter> parametros, int fila, ulong IDRegistro, clsMonitoreo monitor)
        {
            // Parameter names are "@m<row>_<column>". For example, row 2, column 3 gives "@m2_3".
            // The 14 values follow the column order of the INSERT. FechaHora is formatted down to
            // the minute, and AnalisisSegundos is sent as a string.
            string prefijo = "@m" + fila + "_";
            object[] valores = new object[]
            {
                IDRegistro, monitor.IDVersion, monitor.Duracion, monitor.FechaHora.ToString("yyyy-MM-dd HH:mm"),
                monitor.IDCanal, monitor.IDPais, monitor.Cuadrante, monitor.Similitud, monitor.Red,
                monitor.Green, monitor.Blue, monitor.IDentificador, monitor.AnalisisSegundos + string.Empty, monitor.Similitud2
            };
            List<string> nombres = new List<string>();
            for (int j = 0; j < valores.Length; j++)
            {
                string nombre = prefijo + j;
                parametros.Add(new MySqlParameter(nombre, valores[j]));
                nombres.Add(nombre);
            }
            return string.Join(",", nombres);
        }



        static int ExecuteSQL(string sql, List<MySqlParameter> parametros)
        {
            //Variables
            int i = 0;
            try
            {

                string sConfigFilename = Path.Combine(clsVariables.strDirGeneral, "param_llaves.txt");
                
                List<string> lstConfig = File.ReadLines(sConfigFilename).ToList();
                // The server, user and password come from the 3rd, 4th and 5th lines of
                // param_llaves.txt. A shorter file throws, and the catch turns that into -1.
                string str = "server=" + lstConfig[2] + ";uid=" + lstConfig[3] + ";pwd=" + lstConfig[4] + ";database=dbphash;";

                using (MySqlConnection connection = new MySqlConnection(str))
                {
                    MySqlCommand command = new MySqlCommand(sql, connection);
                    command.Parameters.AddRange(parametros.ToArray());
                     
                    connection.Open();
                    // The using block disposes the connection even if ExecuteNonQuery throws. Any
                    // failure is reported as -1.
                    i = command.ExecuteNonQuery();
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error en la ejecucion del query " + ex.Message);
                i = -1;
            }
            return i;
        }


        static string Popular_SistemaServidorMySQL(string IDRegistro)
        {
            string s = string.Empty;
            try
            {
                // On an exception, the method returns the exception message in place of the server
                // response.
                s = clsUtilidades.DownloadString( "http://server.example/StatusAllV1/put_ProcesarMonitoreo?IDRegistro=" + IDRegistro);
            }
            catch (Exception ex)
            {
                s = ex.Message;
                Console.WriteLine("Error en Popular_SistemaServidor:" + ex.Message);
            }

            Console.WriteLine("Respuesta del server en Popular a SS: " + s);
            return s;
        }



    }
}
