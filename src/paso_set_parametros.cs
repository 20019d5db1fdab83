/*
 * Runs an interactive console setup for this server. It asks the operator for the country, server
 * type, computer ID, local IP, MPG and MP4 retention days and the fingerprint server address, and
 * stores them in a new clsParametrosGenerales on clsVariables.param. The answers are saved as
 * JSON, a key parameters file is downloaded, and the machine is registered with a dashboard. The
 * dashboard's reply is printed.
 */
using System;
using libsarvmono;
using Newtonsoft.Json;
using System.Net;
using System.IO;

namespace caldatec
{
    public class paso_set_parametros
    {
        public paso_set_parametros()
        {


        }



        /// <summary>
        /// Steps run in a fixed order. The answers are written to disk before either network call,
        /// so if a download or the registration throws, the typed parameters are already saved.
        /// </summary>
        public static void Start()
        {
            clsVariables.Start();

            clsVariables.param = new clsParametrosGenerales();

            Console.WriteLine("Indique el IDPais que este server procesa");
            // Convert.ToInt32 throws a FormatException on text such as "ar", which ends setup
            // before anything is written. A null line from closed input becomes 0.
            clsVariables.param.IDPais = Convert.ToInt32(Console.ReadLine());

            Console.WriteLine("Indique el tipo de server que esta configurando:");
            Console.WriteLine("1-) Server Huellas de versiones");
            Console.WriteLine("2-) Server de Procesamiento General");
            // The answer is kept exactly as typed, and nothing checks that it is "1" or "2".
            clsVariables.param.TipoServer = Console.ReadLine();

            Console.WriteLine("Coloque el IDComputadora");

            clsVariables.param.IDComputadora = Console.ReadLine();

            Console.WriteLine("Cual es el IP de esta Maquina ( Virtual Machine )");

            clsVariables.param.IPLocal = Console.ReadLine();

            Console.WriteLine("por Cuantos dias debe mantenerse los archivos MPG? ");

            clsVariables.param.DiasAtrasMPG= Convert.ToInt32(Console.ReadLine());

            Console.WriteLine("Por cuantos dias debe mantenerse los archivos MP4?");

            clsVariables.param.DiasAtrasMP4 = Convert.ToInt32(Console.ReadLine());

            Console.WriteLine("Cual es la direccion del servidor donde se guardan las huellas de Programacion?");

                clsVariables.param.ServerFTPHuellasP = Console.ReadLine();

            string json = JsonConvert.SerializeObject(clsVariables.param);

            // Each run overwrites the whole parameters file with the new JSON.
            File.WriteAllText(clsParametrosGenerales.ArchivoParamGenerales, json);


                using (WebClient wc = new WebClient())
                {

                    string uri = "https://s3.amazonaws.com/quasario/param_llaves.txt";

                    // The old file is replaced only after the download, so a failed download keeps it.
                    wc.DownloadFile(uri, clsVariables.strArchivoParametros + ".tmp");
                    if (File.Exists(clsVariables.strArchivoParametros))
                    {
                        File.Delete(clsVariables.strArchivoParametros);
                    }
                    File.Move(clsVariables.strArchivoParametros + ".tmp", clsVariables.strArchivoParametros);

                }



            using (WebClient wc = new WebClient())
            {
                string url = "http://health.dashboard.example/DashboardQuasarioMono/CrearComputadora?";
                // Values are URL-encoded, so spaces or '&' in the operator's answers stay in their value.
                url += string.Format("IDComputadora={0}&IPLocal={1}&TipoServer={2}&NombreVersion={3}", UrlHelper.Encode(clsVariables.param.IDComputadora), UrlHelper.Encode(clsVariables.param.IPLocal), UrlHelper.Encode(clsVariables.param.TipoServer), UrlHelper.Encode(clsVariables.NombrePrograma));

                // The reply is only printed. No catch surrounds this call, so a failed request
                // ends Start with an exception after the earlier files are already written.
                string respuesta = wc.DownloadString(url);

                Console.WriteLine("Respuesta de creacion de esta computadora:" + respuesta);

            }
        }



    }
}
