/*
 * Uploads pending files and reports each upload to the status server. Start first sends every
 * image file in the P90 folder to cloud storage. It then sends each fingerprint file in the
 * uploads folder, which paso_1230 fills, by FTP. After each upload the file moves to its
 * already-loaded folder. The record is then looked up from the number before the first underscore
 * in the file name, and a status line with elapsed seconds, MB and rate is posted. Errors are
 * caught file by file, so one failure does not stop the rest.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace caldatec
{
    public class paso_1240
    {
        public paso_1240()
        {
        }


        public void Start()
        {
            /// primero vamos a hacer Upload de los Archivos de Imagenes P90
            List<string> files_img = Directory.GetFiles(clsVariables.strDirImagenesP90).ToList();
            foreach (var file in files_img)
            {
                UploadFileImagenesP90(file);
            }

            // ahora vamos a hacer Upload de los archivos de huellas
            // segunda forma: por ftp
            List<string> files_fp = Directory.GetFiles(clsVariables.strDirUploads).ToList();

            foreach (var file in files_fp)
            {
                UploadArchivoHuellasFTP(file);
            }

            // The counts are of files found, including any whose upload failed.
            Console.WriteLine("{0} archivos de huellas y {1} archivos de imagenes cargados a la nube", files_fp.Count.ToString(), files_img.Count.ToString());
        }

        


        private void UploadFileImagenesP90(string archivo)
        {
            try
            {

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                FileInfo fi = new FileInfo(archivo);
                string key_aws = "img_programacion_zip/";
                // Here the key is a folder prefix without the file name. The fingerprint upload,
                // by contrast, appends fi.Name to its key.
                string result = clsUtilidades.UploadAWS(archivo, "quasario", key_aws, clsVariables.strDirGeneral);


                // MB is bytes divided by 1024 twice. For example, 5,242,880 bytes gives 5.0.
                double MB = fi.Length / 1024.0 / 1024.0;


                // The zero-millisecond guard avoids dividing by zero. For example, 5 MB over 2.5 s
                // gives 2.00.
                double MBsec = (stopWatch.ElapsedMilliseconds > 0) ? MB / stopWatch.Elapsed.TotalSeconds : 0;

                // The move happens before the record lookup. If the name fails to parse or the
                // lookup throws, the file is already in the loaded folder but no status was
                // posted.
                File.Move(archivo, Path.Combine(clsVariables.strDirYaCargadasP90, fi.Name), true);

                // The record ID is the text before the first underscore. For example,
                // "123_p90.zip" gives 123.
                ulong IdArchivoHuellas = Convert.ToUInt64(fi.Name.Split('_')[0]);
                var gb = clsGrabacion.GetFromIDRegistro(IdArchivoHuellas);

                // The status text has the form "1,<seconds>,<MB>,<rate> Mb/sec", with the rate
                // given to two decimals.
                string sResponse = "1," + stopWatch.Elapsed.TotalSeconds + "," + MB + "," + MBsec.ToString("N2") + " Mb/sec";
                int IdCanal = 0;
                clsUtilidades.UpdateStatus(sResponse, gb.IDPais, IdCanal,
                    "Upload File Imagenes",
                    stopWatch.Elapsed.TotalSeconds,
                    DateTime.Now,
                    1248, gb.IDRegistro, clsVariables.NombrePrograma);

            }
            catch (Exception ex)
            {
                Console.WriteLine("No puedo cargar el archivo {0} {1}", archivo, ex.Message);
            }
            


        }




        /// <summary>
        /// Follows the same steps as the FTP upload but sends the file to cloud storage, moving it
        /// with the overwrite overload.
        /// </summary>
        private void UploadArchivoHuellasAWS(string archivo)
        {
            try
            {
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                FileInfo fi = new FileInfo(archivo);
                string key_aws = "huellas_programacion_mono8/" + fi.Name;
                string result = clsUtilidades.UploadAWS(archivo, "quasario", key_aws, clsVariables.strDirGeneral);

                double MB = fi.Length / 1024.0 / 1024.0;

                double MBsec = (stopWatch.ElapsedMilliseconds > 0) ? MB / stopWatch.Elapsed.TotalSeconds : 0;

                File.Move(archivo, Path.Combine(clsVariables.strDirYaCargadasHuellasP, fi.Name), true);
                ulong IdArchivoHuellas = Convert.ToUInt64(fi.Name.Split('_')[0]);
                var gb = clsGrabacion.GetFromIDRegistro(IdArchivoHuellas);

                string sResponse = "1," + stopWatch.Elapsed.TotalSeconds + "," + MB + "," + MBsec.ToString("N2") + " Mb/sec";
                int IdCanal = 0;
                clsUtilidades.UpdateStatus(sResponse, gb.IDPais, IdCanal,
                    "Upload File Imagenes",
                    stopWatch.Elapsed.TotalSeconds,
                    DateTime.Now,
                    1249, gb.IDRegistro, clsVariables.NombrePrograma);
            }
            catch (Exception ex)
            {
                Console.WriteLine("No puedo cargar el archivo {0} {1}", archivo, ex.Message);
            }
        }


        private void UploadArchivoHuellasFTP(string archivo)
        {
            try
            {
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                FileInfo fi = new FileInfo(archivo);
                string key_aws = "huellas_programacion_mono8/" + fi.Name;
                // The file goes by FTP to the reprocess host, into a remote folder with the same
                // path as the local program-fingerprints folder.
                clsUtilidades.UploadFTP(archivo, clsVariables.param.IP_Reproceso, clsVariables.strDirHuellasProgramacion, "ftpuser", "FTP_PASSWORD_PLACEHOLDER");

                double MB = fi.Length / 1024.0 / 1024.0;

                double MBsec = (stopWatch.ElapsedMilliseconds > 0) ? MB / stopWatch.Elapsed.TotalSeconds : 0;

                // The existing target is deleted first, because the two-argument File.Move throws
                // when the target exists.
                string destino = Path.Combine(clsVariables.strDirYaCargadasHuellasP, fi.Name);
                if (File.Exists(destino))
                {
                    File.Delete(destino);
                }
                File.Move(archivo, destino);
                ulong IdArchivoHuellas = Convert.ToUInt64(fi.Name.Split('_')[0]);
                var gb = clsGrabacion.GetFromIDRegistro(IdArchivoHuellas);

                string sResponse = "1," + stopWatch.Elapsed.TotalSeconds + "," + MB + "," + MBsec.ToString("N2") + " Mb/sec";
                int IdCanal = 0;
                clsUtilidades.UpdateStatus(sResponse, gb.IDPais, IdCanal,
                    "Upload File Imagenes",
                    stopWatch.Elapsed.TotalSeconds,
                    DateTime.Now,
                    1249, gb.IDRegistro, clsVariables.NombrePrograma);
            }
            catch (Exception ex)
            {
                Console.WriteLine("No puedo cargar el archivo {0} {1}", archivo, ex.Message);
            }
        }



    }
}
