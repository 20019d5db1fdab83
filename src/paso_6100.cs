/*
 * Fingerprints radio versions for one country. It lists versions logged in the last 120 days with
 * TipoMedio 3 and no review mark, downloads each mp3 from S3 into a per-country working folder,
 * and runs the radio fingerprint script through python. It then uploads the .txt result to the
 * radio2/huellas-versiones/{IDPais}/ prefix and marks the version with isRevisadoSARV 2. paso_6105
 * syncs that same prefix back down to a local folder.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Data;



namespace caldatec
{
    public class paso_6100
    {
        int IDPais;

        string folder_trabajo = String.Empty;
        public paso_6100(int _IDPais)
        {
            this.IDPais = _IDPais;
            // The folder name is RA2_ plus the country ID, for example RA2_503.
            this.folder_trabajo = Path.Combine(clsVariables.strDirTrabajoVersiones,"RA2_"+this.IDPais);
            if (!Directory.Exists(this.folder_trabajo))
            {
                Directory.CreateDirectory(this.folder_trabajo);
            }
        }


        public void Start()
        {
            // The start and end records carry states 0 and 1, with the country ID as text.
            clsLogRadio.WriteStatus(6100, 0, 0, 0, this.IDPais.ToString(), null);
            Stopwatch sw = new Stopwatch();
            sw.Start();
            clsLog.WriteLog("Iniciando paso 6100 para " + this.IDPais);
            var listaItems = this.get_IDVersionesCreadasEnLog();
            int k = 0;
            foreach (var s3 in listaItems)
            {
                k++;
                Console.WriteLine("Procesando version {0} de {1}", k, listaItems.Count);
                // ProcesarItem catches its own exceptions, so one bad version doesn't stop the
                // rest.
                this.ProcesarItem(s3);
            }

            clsLog.WriteLog("Finalizando paso 6100 para  " + this.IDPais);
            Console.WriteLine("Terminado Versiones 6100 " + this.IDPais);
            clsLogRadio.WriteStatus(6100, 0, 0, 1, this.IDPais.ToString(), null);
        }

        public List<clsS3Item> get_IDVersionesCreadasEnLog()
        {
            List<clsS3Item> lista = new List<clsS3Item>();

            try
            {

                // Same query as the TV step except for TipoMedio 3; Stamp is compared with the
                // local date 120 days back, as yyyy-MM-dd text.
                string sql = "SELECT IDVersion FROM dbphash.tbl_logcreacionversiones Where IDPais=" + IDPais + " and Stamp>'" + DateTime.Now.AddDays(-120).ToString("yyyy-MM-dd") + "' and TipoMedio=3 and isRevisadoSARV is null ";
                DataTable tabla = clsUtilidades.get_DataTableSQLConn(sql, clsConexiones.Conexion1(string.Empty));

                var pais = clsPais.ListaPaises().Where(o => o.IDPais == IDPais).FirstOrDefault();
                // Audio is read under Audioteca/ plus the uppercase short country name; a country
                // missing from ListaPaises throws here and is caught below, giving an empty list.
                string key = "Audioteca/" + pais.NameSmall.ToUpper();


                foreach (DataRow row in tabla.Rows)
                {
                    clsS3Item item = new clsS3Item();
                    item.Key = row[0].ToString();
                    item.IDVersion = Convert.ToInt32(item.Key);
                    item.FileName = row[0].ToString() + ".mp3";

                    item.Url = "http://s3.amazonaws.com/media.example/" + key + "/" + item.FileName;

                    lista.Add(item);
                    Console.WriteLine("{0} -{1} ", item.Url, item.FileName);

                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("error recuperando las versiones " + ex.Message);
            }


            Console.WriteLine("Tenemos {0} archivos que procesar", lista.Count);
            return lista;


        }

        private void ProcesarItem(clsS3Item item)
        {
            try
            {

                string local = Path.Combine(this.folder_trabajo, item.FileName);

                // The download runs before the fingerprint check below, so a skipped version is
                // still downloaded.
                clsUtilidades.DownloadFile(item.Url, local, false);

                int IDVersion = item.IDVersion;
                string archivo_huellas = Path.Combine(this.folder_trabajo, IDVersion + ".txt");

                // Local files are never removed, so this file acts as a done marker; a skipped
                // version is neither uploaded nor marked, and it keeps appearing in the query
                // until its Stamp leaves the 120-day window.
                if (File.Exists(archivo_huellas))
                {
                    Console.WriteLine("Las huellas de {0} ya existen en el directorio local", item.IDVersion);
                    return;
                }

                // This path uses archivo_radio_fp2, while ProcesarIDVersion uses archivo_radio_fp.
                var comando = clsVariables.archivo_radio_fp2 + " " + local + " " + archivo_huellas;

                if (File.Exists(local))
                {
                    clsUtilidades.ExecuteShellCommand(comando, "python");

                    clsUtilidades.UploadAWS(archivo_huellas, "sarv", "radio2/huellas-versiones/" + IDPais.ToString()
                                            + "/", clsVariables.strDirGeneral);
                    // The version is marked only if the script and upload calls return without
                    // throwing; otherwise the catch below reports the error and the version stays
                    // unmarked.
                    this.UpdateProcesoVersion(IDVersion);


                }
                else
                {
                    Console.WriteLine("NO se pude descargar {0}", item.Url);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("No pude " + ex.Message);
            }


        }

        /// <summary>
        /// Processes one given version outside the log query. It uses the same URL, folder and
        /// upload, but runs archivo_radio_fp and skips the existing-file check, so it always
        /// regenerates and re-uploads.
        /// </summary>
        public void ProcesarIDVersion(int IDVersion)
        {
            try
            {
                string fileName = IDVersion.ToString() + ".mp3";
                var pais = clsPais.ListaPaises().Where(o => o.IDPais == IDPais).FirstOrDefault();
                string key = "Audioteca/" + pais.NameSmall.ToUpper();

                string url = "http://s3.amazonaws.com/media.example/" + key + "/" + fileName;
                string local = Path.Combine(folder_trabajo, fileName);

                clsUtilidades.DownloadFile(url, local, false);
                string archivo_huellas = Path.Combine(folder_trabajo, IDVersion.ToString() + ".txt");

                if (File.Exists(local))
                {

                    string comando = clsVariables.archivo_radio_fp + " " + local + " " + archivo_huellas;
                    clsUtilidades.ExecuteShellCommand(comando, "python");
                    clsUtilidades.UploadAWS(archivo_huellas, "sarv", "radio2/huellas-versiones/" + IDPais.ToString() + "/", clsVariables.strDirGeneral);
                    UpdateProcesoVersion(IDVersion);
                }
                else
                {
                    Console.WriteLine("NO se pude descargar {0}", IDVersion);
                }


            }
            catch (Exception ex)
            {

                Console.WriteLine("No puedo descargar la version {0}", ex.Message);
            }
        }

        void UpdateProcesoVersion(int IDVersion)
        {
            // Value 2 tells radio apart from the TV step's 1; both drop the version out of the
            // is-null query.
            var sql = "Update dbphash.tbl_logcreacionversiones set isRevisadoSARV=2 Where IDVersion=" + IDVersion;
            clsUtilidades.ExecuteSQLConn(sql, clsConexiones.Conexion1(string.Empty));
        }




        /// <summary>
        /// Static helper that runs paso_5010 for country 503 with "localhost".
        /// </summary>
        public static void test_dejavu()
        {

            paso_5010 s = new paso_5010(503, "localhost");
            s.Start();


        }
    }
}
