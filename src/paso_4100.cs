/*
 * Fingerprints television versions for one country. It lists versions logged in the last 120 days
 * with TipoMedio 1 and no review mark, downloads each .mpg from S3, extracts the audio to mp3 with
 * ffmpeg, runs the TV fingerprint script through python, stores the hashes in db_sarv_tv, and
 * deletes the local files. A version gets isRevisadoSARV 1 only after its hashes are stored, so a
 * failed version is picked up again on a later run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using libsarvmono;

namespace caldatec
{
    public class paso_4100
    {
        int IDPais = 0;
        /// <summary>
        /// Connection used for the hash and version tables; the log table is reached through
        /// clsConexiones.Conexion1 instead.
        /// </summary>
        string strConn;
        string dirTrabajo;

        public paso_4100(int _IDPais)
        {
            strConn = "server=dbmysql4.example;uid=sarv;pwd=" + clsVariables.PwdSarv + ";database=db_sarv_tv;";
            IDPais = _IDPais;
            dirTrabajo = Path.Combine(clsVariables.strDirTrabajoVersiones, IDPais.ToString());
            clsUtilidades.CreateDirectory(dirTrabajo);
        }

        public void Start()
        {
            // Throws if IDPais is not in clsPais.ListaPaises, before any work starts.
            string pais = clsPais.ListaPaises().Where(o => o.IDPais == IDPais).FirstOrDefault().NameSmall.ToLower();
            Console.WriteLine("Recopilando archivos existentes...");
            var lista = get_IDVersionesCreadasEnLog();
            int k = 0;
            foreach (var item in lista)
            {
                // Each version is isolated: an exception is reported and the loop moves on to the
                // next one.
                try
                {
                    k++;
                    Console.Write("\rProcesando archivo {0} de {1}", k, lista.Count);
                    ProcesarItem( item);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("No se puede procesar el archivo {0} debido a {1}", item.Key, ex.Message);
                }

            }

            Console.WriteLine("Finalizado");

        }

        void ProcesarItem(clsS3Item S3)
        {
            // Files are named by IDVersion, for example 12345.mpg, 12345.mp3 and 12345.txt, so
            // versions never share paths.
            var local = Path.Combine(clsVariables.strDirTrabajoVersiones, IDPais.ToString(), S3.FileName);
            clsUtilidades.DownloadFile(S3.Url, local, false);

            // A failed download shows up only as a missing file; nothing is marked, so the version
            // is retried on a later run.
            if (!File.Exists(local))
            {
                Console.WriteLine("No pude descargar el archivo {0}", S3.IDVersion);
                return;
            }

            var audioFile = Path.Combine(clsVariables.strDirTrabajoVersiones, IDPais.ToString(), S3.IDVersion + ".mp3");
            clsFFMPEG.ExtraerAudioMP3(local, audioFile, "ffmpeg");


            if (!File.Exists(audioFile))
            {
                Console.WriteLine("No puedo extraer mp3 {0}", S3.IDVersion);
                return;
            }

            var archivo_huellas = Path.Combine(clsVariables.strDirTrabajoVersiones, IDPais.ToString(), S3.IDVersion + ".txt");

            var comando = clsVariables.archivo_tv_fp + " " + audioFile + " " + archivo_huellas;
            // InsertHuellasSQL expects the script's output as lines of hash,offset.
            clsUtilidades.ExecuteShellCommand(comando, "python");
            InsertHuellasSQL(archivo_huellas, S3.IDVersion.ToString());
            // Runs even when InsertHuellasSQL failed, because that method catches its own errors;
            // File.Delete does not throw for a missing file.
            File.Delete(local);
            File.Delete(archivo_huellas);
            File.Delete(audioFile);

        }

        public List<clsS3Item> get_IDVersionesCreadasEnLog()
        {
            List<clsS3Item> lista = new List<clsS3Item>();

            try
            {
                string sql = "SELECT IDVersion FROM dbphash.tbl_logcreacionversiones Where IDPais=" + IDPais + " and Stamp>'" + DateTime.Now.AddDays(-120).ToString("yyyy-MM-dd") + "' and TipoMedio=1  and isRevisadoSARV is null ";
                DataTable tabla = clsUtilidades.get_DataTableSQLConn(sql, clsConexiones.Conexion1(string.Empty));
                var pais = clsPais.ListaPaises().Where(o => o.IDPais == IDPais).FirstOrDefault();
                // Videos are read under videoteca/ plus the lowercase short country name.
                string key = "videoteca/" + pais.NameSmall.ToLower();
                foreach (DataRow row in tabla.Rows)
                {
                    clsS3Item S3 = new clsS3Item();
                    S3.Key = row[0].ToString();
                    S3.IDVersion = Convert.ToInt32(row[0].ToString());
                    S3.FileName = row[0].ToString() + ".mpg";
                    S3.Url = "http://s3.amazonaws.com/media.example/" + key + "/" + S3.FileName;
                    lista.Add(S3);
                    Console.WriteLine("{0} -{1} ", S3.Url, S3.FileName);

                }

            }
            catch (Exception ex)
            {
                // On any error, the versions gathered so far are returned, and that may be none.
                Console.WriteLine("error recuperando las versiones " + ex.Message);
            }
            Console.WriteLine("Tenemos {0} archivos que procesar", lista.Count);
            return lista;

        }


        public void InsertHuellasSQL(string archivo_huellas, string IDVersion)
        {
            try
            {
                //Borrar Huellas de la version;
                string sqlDelete = "Delete From db_sarv_tv.tbl_hash_versiones Where IDVersion=" + IDVersion;
                // Existing hashes for the version are removed first, so a rerun does not duplicate
                // rows.
                clsUtilidades.ExecuteSQLConn(sqlDelete, strConn);

                //Preparar SQL
                string sqlInsert = "Insert into db_sarv_tv.tbl_hash_versiones(IDVersion,Offset,hash,IDPais) Values";
                List<string> sqlList = new List<string>();

                var lineas = File.ReadAllLines(archivo_huellas).ToList();

                foreach (var linea in lineas)
                {
                    var datos = linea.Split(',');
                    // Each line is hash,offset; the line a1b2c3,42 for version 12345 becomes
                    // (12345,42,UNHEX('a1b2c3'),IDPais).
                    long offset = Convert.ToInt64(datos[1]);
                    // A non-hex hash aborts the whole version after the delete has already run,
                    // leaving it with no hash rows and unmarked.
                    if (!datos[0].All(Uri.IsHexDigit))
                    {
                        throw new FormatException("Huella invalida: " + datos[0]);
                    }
                    sqlList.Add(string.Format("({0},{1},UNHEX('{2}'),{3})", IDVersion, offset, datos[0], IDPais));
                }

                // All rows go into one multi-row INSERT; an empty file leaves VALUES empty, the
                // statement fails, and the version stays unmarked.
                sqlInsert = sqlInsert + string.Join(",", sqlList);
                clsUtilidades.ExecuteSQLConn(sqlInsert, strConn);

                // Huellas stores the line count, which equals the number of hashes inserted.
                sqlInsert = string.Format("Insert into db_sarv_tv.tbl_versiones(IDVersion, IDPais, Huellas) Values({0},{1},{2})", IDVersion, IDPais, lineas.Count);
                clsUtilidades.ExecuteSQLConn(sqlInsert, strConn);

                //Marcar version como terminada
                UpdateProcesoVersion(Convert.ToInt32(IDVersion));
            }
            catch (Exception ex)
            {
                Console.WriteLine("No pude ingresar las huellas " + ex.Message);
            }
        }

        void UpdateProcesoVersion(int IDVersion)
        {
            // Uses value 1 here, while paso_6100 uses 2 for radio; either value takes the version
            // out of the is-null query.
            var sql = "Update dbphash.tbl_logcreacionversiones set isRevisadoSARV=1 Where IDVersion=" + IDVersion;
            clsUtilidades.ExecuteSQLConn(sql, clsConexiones.Conexion1(string.Empty));
        }
    }
}
