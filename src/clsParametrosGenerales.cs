using libsarvmono;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace caldatec
{
    /// <summary>
    /// Older settings layout stored in a separate file from clsParametrosComputadora.
    /// </summary>
    public class clsParametrosGenerales
    {

        public string IDComputadora { get; set; }
        public int IDPais { get; set; }
        public string TipoServer { get; set; }

        /// <summary>
        /// Mantener por X dias los archivos MPG
        /// </summary>
        public int DiasAtrasMPG { get; set; }
        /// <summary>
        /// Mantener por X dias los archivos MP4
        /// </summary>
        public int DiasAtrasMP4 { get; set; }

        public string ServerFTPHuellasP { get; set; }

        public string ServerMaestro { get; set; }
        public string IPLocal { get; set; }



        /// <summary>
        /// Los IDMedios que se van a grabar en esta maquina
        /// </summary>
        public List<Tuple<int, int, int, string>> lista_medios_canales { get; set; }



        /// <summary>
        /// Solamente debe activarse si la computadora es de procesamiento MONO...
        /// </summary>
        public string ArchivoDBGrabacion { get; set; }

        public string DirectorioGrabacionVideos { get; set; }

        public string DirectorioBackUpMPG { get; set; }

        /// <summary>
        /// Archivo que se guarda en el directorio personal del usuario...
        /// </summary>
        public static string ArchivoParamGenerales = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "param_generales.txt");

        /// <summary>
        /// Returns null both when the file is missing and when it cannot be read or parsed.
        /// </summary>
        public static clsParametrosGenerales get_ParametrosGeneralesFromFileObsoleto()
        {
            try
            {

                clsParametrosGenerales objparam = null;
                if (File.Exists(ArchivoParamGenerales))
                {
                    string jsont = File.ReadAllText(ArchivoParamGenerales);
                    objparam = JsonConvert.DeserializeObject<clsParametrosGenerales>(jsont);


                }
                return objparam;
            }
             catch (Exception)
            {
                Console.WriteLine("NO puedo leer el archivo de parametros generales");
                return null;
            }
            

        }

        /// <summary>
        /// Only the country and computer ID are read; the other questions are printed without
        /// reading answers. A country that is not a number keeps the current one.
        /// </summary>
        public static void StartObsoleto()
        {
            clsVariables.Start();

            Console.WriteLine("Indique el IDPais que este server procesa");
            if (int.TryParse(Console.ReadLine(), out int idpais)) clsVariables.param.IDPais = idpais;

            Console.WriteLine("Indique el tipo de server que esta configurando:");
            Console.WriteLine("1-) Server Huellas de versiones");
            Console.WriteLine("2-) Server de Procesamiento General");

            Console.WriteLine("Coloque el IDComputadora");
            clsVariables.param.IDComputadora = Console.ReadLine();

            Console.WriteLine("Cual es el IP de esta Maquina ( Virtual Machine )");

            Console.WriteLine("por Cuantos dias debe mantenerse los archivos MPG? ");

            Console.WriteLine("Por cuantos dias debe mantenerse los archivos MP4?");

            Console.WriteLine("Cual es el Directorio donde el programa de Grabacion guarda los videos?");

            Console.WriteLine("Cual es el Directorio donde se guardaran los videos MPG para efectos de BackUp?");


            Console.WriteLine("Cual es la direccion del servidor donde se guardan las huellas de Programacion?");

            // Writes clsVariables.param, not an instance of this class, into this class's file.
            string json = JsonConvert.SerializeObject(clsVariables.param);

            File.WriteAllText(ArchivoParamGenerales, json);


            using (WebClient wc = new WebClient())
            {

                var url_firma = "https://s3.amazonaws.com/quasario/param_llaves.txt";

                // The old parameter file is replaced only after the download, so a failed download keeps it.
                wc.DownloadFile(url_firma, clsVariables.strArchivoParametros + ".tmp");
                if (File.Exists(clsVariables.strArchivoParametros))
                {
                    File.Delete(clsVariables.strArchivoParametros);
                }
                File.Move(clsVariables.strArchivoParametros + ".tmp", clsVariables.strArchivoParametros);
            }
        }


    }
}
