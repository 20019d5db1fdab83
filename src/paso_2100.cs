/*
 * Builds version fingerprints for one country. It asks the server which version videos still lack
 * them, then for each one downloads the MPG and extracts its frames with ffmpeg. The frames are
 * hashed, and the hashes are written to an "_all8.txt" CSV and uploaded under the country's
 * version-fingerprint folder, the layout paso_1225 downloads from. A version that yields fewer
 * than 55 hashes, or that throws, has its source moved to a trash key in cloud storage.
 */
using libsarvmono;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

     // ========================================================
    //
    //      Este método es totalmente independiente.
    //
    //      Baja las versiones mpg procesa sus huellas y las sube
    //      a la nube.
    //
    // ========================================================

namespace caldatec
{
    public class paso_2100
    {
        
        public paso_2100()
        {
        }
               
        
        public void Start(int IDPais)
        {
            // clsVariables.Start runs before any of its folder values are read in this step.
            clsVariables.Start();
            
            Console.WriteLine("El Directorio General es {0}", clsVariables.strDirGeneral);
            
            
            Console.WriteLine("Iniciando Paso 2100 para {0}", IDPais);

            // The versions are processed one after another, in the order the server returned them.
            List<clsItemVersionS3> lsVersiones = get_PendingVideos(IDPais);
            clsLog.WriteLog(string.Format( "Hay {0} videos mpg que no tienen huellas para mono8", lsVersiones.Count ));
            int i = 0;
            foreach (var version in lsVersiones)
            {
                i = i + 1;
                clsLog.WriteLog(string.Format( "Procesando Version {2} -- {0} de {1}", i, lsVersiones.Count, version.IDVersion ));
                ProcesarVideo(version, IDPais);
            }

            
        }

         

        public List<clsItemVersionS3> get_PendingVideos(int IDPais)
        {
            string sUrl = "http://server.example/InventarioVersiones/get_PendientesHuellasMono?IDPais=" + IDPais;
            
            string responseFromServer = clsUtilidades.DownloadString(sUrl);

            var lsVersiones = JsonConvert.DeserializeObject<List<clsItemVersionS3>>(responseFromServer);
            return lsVersiones;
        }


        public void ProcesarVideo(clsItemVersionS3 r, int IDPais)
        {
            try
            {
                Console.WriteLine("Procesando version {0} ", r.IDVersion);
                string strError = string.Empty;
                string mpg_filename = Path.Combine(clsVariables.strDirVersionesMPG, r.IDVersion + ".mpg");
                Console.WriteLine("\tDescargando archivo " + r.Url + " (" + (r.Tamano / 1000000) + " Mb )");
                clsUtilidades.DownloadFile( r.Url, mpg_filename);
                
                string DestinationDir = Path.Combine(clsVariables.strDirTrabajoVersiones, r.IDVersion.ToString());
                clsFFMPEG.ExtraerImagenes( mpg_filename, DestinationDir, "img", clsVariables.strArchivoFFMPEG);
                
                Console.WriteLine("\tCalculando Huellas " +  r.IDVersion);
                var lista = clsHashColorOperations.GetHashesFromDir(DestinationDir, ref strError);
                Console.WriteLine("\tRespuesta : " + strError);

                // Fewer than 55 hashes counts as too short, as the printed message says. No CSV is
                // written for such a version.
                if(lista.Count < 55)
                {
                    // falso positivo, es muy corto
                    Console.WriteLine("Esta version tiene menos de 2 segundos, no debe ser considerada");
                    // The source is moved to trash, then the local MPG and the frame folder are
                    // deleted, and the method returns without uploading.
                    clsUtilidades.MoveArchivoS3(r.Key, "trash/mpgs/" + r.IDVersion + ".mpg", "lanrabex.net", clsVariables.strDirGeneral);
                    File.Delete(mpg_filename);
                    Directory.Delete(DestinationDir, true);
                    return;
                }

                string huellas_v = clsHashColorOperations.ListToCSV(lista);
                // The CSV stays in the work folder after upload. Only the MPG and the frame folder
                // are removed.
                string localFile = Path.Combine(clsVariables.strDirTrabajoVersiones,  r.IDVersion.ToString() + "_all8.txt");
                File.WriteAllText(localFile, huellas_v);

                string sTargetDirectory = "huellas_versiones_mono8/" + IDPais;
                
                string result = clsUtilidades.UploadAWS(localFile, "quasario", sTargetDirectory, clsVariables.strDirGeneral);
                Console.WriteLine("resultado de upload " + result);
                File.Delete(mpg_filename);
                Directory.Delete(DestinationDir, true);

            }
            catch (Exception ex)
            {
                // In this path the source is moved to trash, but any local MPG or frames already
                // created stay on disk.
                Console.WriteLine("Problema tratando de procesar el Video {0}, lo moveremos al trash de la nube: \n{1}", r.IDVersion, ex.Message);
                clsUtilidades.MoveArchivoS3(r.Key, "trash/mpgs/" + r.IDVersion + ".mpg", "lanrabex.net", clsVariables.strDirGeneral);
            }
        }
    }


        
                     
            
        
}
