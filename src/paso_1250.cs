/*
 * Converts each file in the processed folder into an MP4, saved as "<IDRegistro>.mp4" in a Final
 * subfolder of the MP4 backup folder. Files that already have an MP4 there are skipped. A status
 * update is posted for each conversion. An error on one file is printed, and the loop goes on with
 * the next.
 */
using libsarvmono;
using System;
using System.IO;

namespace caldatec
{
    public class paso_1250
    {
       
        /// <summary>
        /// IDPais and dir_final are set by Start and read by ProcesarArchivo, so Start must run
        /// before any conversion.
        /// </summary>
        int IDPais;
  
        string dir_final;


        public paso_1250()
        {
           
        }

        

        public void Start(int _IDPais)
        {
            IDPais = _IDPais;
            dir_final = Path.Combine(clsVariables.strDirBackUpMP4, "Final");
            
            clsUtilidades.CreateDirectory(dir_final);
            var files = Directory.GetFiles(clsVariables.strDirProcesados);
            foreach (var file in files)
            {
                try
                {
                    ProcesarArchivo(file);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("No puedo crear el MP4:" + ex.Message);
                }
            }
        }

        
        private void ProcesarArchivo(string Archivo)
        {
            FileInfo fInfo = new FileInfo(Archivo);
            
            // The recording is resolved from the file name together with the stored country.
            clsGrabacion g = clsGrabacion.GetFromFileName(fInfo.Name, IDPais);

            FileInfo mp4File = new FileInfo(Path.Combine(dir_final, g.IDRegistro.ToString() + ".mp4"));
            // Checking for the MP4 first lets reruns convert only new recordings.
            if (File.Exists(mp4File.FullName))
            {
                // ya existe
                return;
            }

            double segundos = 0;

            // segundos is filled by the conversion and reported as the step's duration.
            clsFFMPEG.ConvertirArchivoMP4(fInfo.FullName, mp4File.FullName, clsVariables.strArchivoFFMPEG, ref segundos, 3, 22);

           

            // The status is posted only after the conversion returns. If the conversion throws,
            // this call is skipped.
            clsUtilidades.UpdateStatus("PASO 1250 FINALIZADO", g.IDPais, 0, "start", segundos, DateTime.Now, 1255, g.IDRegistro, clsVariables.NombrePrograma);


        }   

    
        
      
             

    }
}
