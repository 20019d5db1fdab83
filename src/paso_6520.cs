/*
 * Sends one country's local MP3 recordings to the processing servers listed in a text file. Start
 * reads every file in the recording folder and keeps those whose IDRegistro decodes to this
 * country. It assigns them to the country's servers in turn, capped at 60 per server, and uploads
 * each one over FTP. A local file is deleted only after its upload reports success, so failed
 * files stay for a later run.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace caldatec
{
    public class paso_6520 : IStart
    {
        private int IDPais;

        string dirProcesados = string.Empty;

        public paso_6520(int _IDPais)
        {
            IDPais = _IDPais;

            // The "Enviados" subfolder is created here and passed to UploadFile. Because it is a
            // folder, Directory.GetFiles in Start does not pick it up.
            dirProcesados = Path.Combine(clsVariables.strDirGrabacion, "Enviados");
            if (!Directory.Exists(dirProcesados)) 
            {
                Directory.CreateDirectory(dirProcesados);
            }
        }

       

        public void Start()
        {
            Console.WriteLine("Iniciamos Transferencia de Arhivos para ser procesados...{0}", IDPais);

            var lstfiles = Directory.GetFiles(clsVariables.strDirGrabacion);

            var Lfiles = new List<clsArchivoGrabacion>();
            foreach (var item in lstfiles)
            {
                var fileinfo = new FileInfo(item);
                // Every file in the folder must be named "<number>.mp3". There is no catch, so a
                // name that does not convert stops Start with an exception.
                var IDRegistro = fileinfo.Name.Replace(".mp3", string.Empty);
                var IDRegistroNum = Convert.ToUInt64(IDRegistro);
                var grabacion = clsGrabacion.GetFromIDRegistro(IDRegistroNum);
                if (grabacion.IDPais == IDPais)
                {
                    Lfiles.Add(new clsArchivoGrabacion()
                    {
                        g = grabacion,
                        Archivo = item,
                        Tamano = fileinfo.Length
                    });
                }
            }

            //ahora asignamos los archivos en torno a los servers de proceso
            var ServerProcesos = clsServerProceso.get_Servers(IDPais).Where(o => o.IDPais == IDPais).ToList();
            
            var lstTemporal = new List<Tuple<string, clsArchivoGrabacion>>();
            var i = 0;
            foreach (var item in Lfiles)
            {
                // Round-robin assignment: with servers A, B and C, files go A, B, C, A, and so on.
                lstTemporal.Add(Tuple.Create(ServerProcesos[i].IP, item));
                i++;
                if (i >= ServerProcesos.Count)
                {
                    i = 0;
                }
                // Integer division stops the loop once every server has 60 files. With 3 servers,
                // it breaks after 180 entries.
                if (lstTemporal.Count/ServerProcesos.Count >= 60)
                {
                    break;
                }
            }

            var hh = 0;
            foreach (var item in lstTemporal)
            {
                Console.WriteLine("Uploading file {0} of {1}... server {2}",hh++, lstTemporal.Count, item.Item1);
                UploadFile(item.Item2,item.Item1, dirProcesados);
            }
            Console.WriteLine("Terminado");
        }

        private static void UploadFile(clsArchivoGrabacion item, string Server, string dirProcesados)
        {
            // The remote name is always the IDRegistro plus ".mp3", whatever the local name is.
            // The local file is deleted only when UploadFTP returns true.
            var bAsigno = UploadFTP(item.Archivo,Server,"/home/quasario/SERVER_QUASARIO_MONO/VideosBase", "quasario", "<ftp-password>", item.g.IDRegistro.ToString() + ".mp3");
            if (bAsigno)
            {
                File.Delete(item.Archivo);
            }
        }

        public static bool UploadFTP(string Archivo, string Server, string Directorio, string Usuario, string pass, string NombreDestino)
        {
            FileStream objFile = null;
            Stream objStream = null;
            var Exito = true;
            try
            {
                var fileName = Archivo; 

                //open the file  
                objFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);


                //Create the URI
                string serverPath = string.Format("ftp://{0}/{1}/{2}", Server, Directorio, NombreDestino);

                Console.WriteLine("Nombre final en el FTP {0}", serverPath);

                // Create FtpWebRequest object  
                var objFTPRequest = WebRequest.Create(serverPath) as FtpWebRequest;
                objFTPRequest.Method = WebRequestMethods.Ftp.UploadFile;
                objFTPRequest.Credentials = new NetworkCredential(Usuario, pass);
                objFTPRequest.UsePassive = true;
                //GET Stream Object  
                objStream = objFTPRequest.GetRequestStream();
                var buffer = new byte[8092];
                int bytesRead;

                while ((bytesRead = objFile.Read(buffer, 0, buffer.Length)) != 0)
                {
                    objStream.Write(buffer, 0, bytesRead);
                }
                objStream.Flush();
                // Closing sends the end of the transfer; a rejection there is caught below.
                objStream.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("File upload/transfer Failed.\r\nError Message:\r\n" + ex.Message, "Succeeded");
                Exito = false;
            }
            finally
            {
                if (objFile != null)
                {
                    objFile.Close();
                    objFile.Dispose();
                }
                if (objStream != null)
                {
                    objStream.Close();
                    objStream.Dispose();
                }
            }
            return Exito;
        }
    }

    /// <summary>
    /// Groups a decoded recording with its local path and its size in bytes, as Start collects
    /// them.
    /// </summary>
    class clsArchivoGrabacion
    {
        public clsGrabacion g { get; set; }
        public string Archivo { get; set; }
        public double Tamano { get; set; }
    }

    class clsServerProceso
    {
        public int IDPais { get; set; }
        public string IP { get; set; }

        /// <summary>
        /// Reads a fixed file where each line is "IDPais,IP". Lines that fail to split or convert
        /// are silently skipped. The IDPais argument is not applied here, so the caller filters the
        /// result.
        /// </summary>
        public static List<clsServerProceso> get_Servers(int IDPais)
        {
            var strfile = "/home/quasario/param_servers_proceso.txt";
            var lstlines = File.ReadAllLines(strfile);
            var lstResp = new List<clsServerProceso>();

            foreach (var item in lstlines)
            {
                try
                {
                    var lst = item.Split(',');
                    var el = new clsServerProceso();
                    el.IDPais = Convert.ToInt32(lst[0]);
                    el.IP = lst[1];
                    lstResp.Add(el);
                }
                catch (Exception)
                {}
            }
            return lstResp;
        }
    }
}
