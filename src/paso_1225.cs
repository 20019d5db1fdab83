/*
 * Downloads, for one country, the version fingerprint files that the server lists but that are not
 * yet in the local country folder. Start gets the server's list of version IDs and scans the local
 * folder, then takes the difference between them. It downloads each missing file into that same
 * folder, using the name pattern that get_HuellasLocal reads back, so a file saved once is skipped
 * on the next run.
 */
using libsarvmono;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace caldatec
{
    public class paso_1225
    {
        public paso_1225()
        {

        }

       
        public void Start(int IDPais)
        {
            // vamos a buscar las huellas que hay en la nube
            List<int> huellas_en_la_nube = get_HuellasOnTheCloud(IDPais);
            // vamos a buscar las huellas que hay en la maquina local
            List<int> huellas_en_local = get_HuellasLocal(IDPais);
            // comparamos y tenemos las que debemos descargar
            List<int> list_to_download = huellas_en_la_nube.Except(huellas_en_local).ToList();

            // list_to_download comes from Except, which keeps the cloud order and drops
            // duplicates. For example, cloud 5,7,9,7 and local 7 give 5,9.
            int i = 0;
            if (list_to_download.Count == 0)
            {
                Console.WriteLine("No hay huellas de versiones para descargar");
            }

            foreach (var IDVersion in list_to_download)
            {
                i = i + 1;
                // The leading \r sends the cursor back, so each count overwrites the previous one
                // on the same console line. Fini is printed even when nothing was downloaded.
                Console.Write("\rDescargando {0} de {1}", i, list_to_download.Count);
                DownloadHuellasVersion(IDPais, IDVersion);
            }
            Console.WriteLine("Fini");

        }



        public static List<int> get_HuellasOnTheCloud(int IDPais)
        {
            List<int> lista_versiones = new List<int>();
            string sUrl = "http://server.example/inventarioversiones/get_ListaIDVersionesConHuellasMono?IDPais=" + IDPais;
            string responseFromServer = clsUtilidades.DownloadString( sUrl);
            // The response is split on commas, and any item that int.Parse rejects is skipped
            // silently. For example, "12,abc,15" gives 12,15, and an empty response gives an empty
            // list.
            string[] lista_ids = responseFromServer.Split(',');
            foreach (string item in lista_ids)
            {
                try
                {
                    int id = int.Parse(item);
                    lista_versiones.Add(id);
                }
                catch (Exception ex)
                {

                }
            }
            return lista_versiones;
        }

        public static List<int> get_HuellasLocal(int IDPais)
        {
            List<int> lista_versiones = new List<int>();
            try
            {
                 
             
            // The country folder is created when missing, so a new country starts with an empty
            // list instead of failing. Any exception in this block returns whatever IDs were
            // collected before it.
            string carpeta_pais = Path.Combine(clsVariables.strDirHuellasVersiones, IDPais.ToString());
            if (!Directory.Exists(carpeta_pais))
            {
                Directory.CreateDirectory(carpeta_pais);
            }
            string[] huellas = Directory.GetFiles(carpeta_pais);
            foreach (string huella in huellas)
            {
                FileInfo fi = new FileInfo(huella);
                // Only names that become a number after "_all8.txt" is removed are kept. For
                // example, "123_all8.txt" gives 123, while "notes.txt" stays non-numeric and is
                // ignored.
                string strIDVersion = fi.Name.Replace("_all8.txt", string.Empty);
                int IDVersion = 0;
                if (int.TryParse(strIDVersion, out IDVersion))
                {
                    lista_versiones.Add(IDVersion);
                }

            }
            }
            catch (Exception ex)
            {

            }
            return lista_versiones;
        }

        public static void DownloadHuellasVersion(int IDPais, int IDVersion)
        {
            // The destination follows the "<country>/<IDVersion>_all8.txt" layout that
            // get_HuellasLocal parses, so a downloaded version counts as local on the next Start.
            string destino = Path.Combine(clsVariables.strDirHuellasVersiones, IDPais.ToString(), IDVersion + "_all8.txt");
            string origen = "http://s3.amazonaws.com/quasario/huellas_versiones_mono8/" + IDPais + "/" + IDVersion + "_all8.txt";
             
            clsUtilidades.DownloadFile(origen, destino, true);
        }


         
    }
}
