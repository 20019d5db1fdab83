/*
 * Downloads, for one country and date, the recorded MP3 files listed under an S3 prefix into the
 * local recording folder. It skips dates more than 16 days old, objects of 10 MiB or less,
 * recordings starting outside 06:00 to 22:59, and recordings that SePuedeProcesar reports as
 * already downloaded. A status is written before and after each download, and a summary status at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using libsarvmono;

namespace caldatec
{
    public class paso_6510 : IStart
    {
        private int IDPais;
        private DateTime Fecha;
        private string strConnNube = string.Empty;

        public paso_6510(int _IDPais, DateTime _Fecha)
        {
            IDPais = _IDPais;
            Fecha = _Fecha;
            strConnNube = "server=dbversiones.example;uid=sa;pwd=<CLOUD_DB_PASSWORD>;database=db_sarv_radio;";
        }

        public void Start()
        {
            // Compared against the current date and time, so the cutoff moves with the time of
            // day.
            if (Fecha < DateTime.Now.AddDays(-16))
            {
                return;
            }
            Console.WriteLine("Iniciando descarga de archivos MP3 para {0} en la Fecha {1}", IDPais, Fecha);
        
            ulong IDRegistro = clsGrabacion.ConstruirIDRegistro(IDPais, Fecha, 0, 0, 0);
            // The prefix uses the first eight characters of an IDRegistro built for this date with
            // the other parts set to zero. The listing therefore covers every key starting with
            // those characters.
            var AmazonPath = IDRegistro.ToString().Substring(0, 8);
            var prefix = "radio/programacion/revisados/";
            AmazonPath = prefix + AmazonPath;
            var lstFilesInAmzon = clsUtilidades.get_S3Files("quasario", AmazonPath, clsVariables.strDirGeneral);
            var lstEl = new List<clsS3Item>();
            // Keeps only objects larger than 10*1024*1024 = 10,485,760 bytes.
            foreach (var item in lstFilesInAmzon.Where(o => o.Item3 > 10*1024*1024))
            {
                var el = new clsS3Item();
                el.Key = item.Item1;
                el.LastModified = item.Item2;
                el.Size = item.Item3;
                el.FileName = el.Key.Replace(prefix, string.Empty);
                el.Url = "http://s3.amazonaws.com/quasario/" + el.Key;
                lstEl.Add(el);
            }
            Console.WriteLine("Hay {0} archivos que se pueden descargar", lstEl.Count);

            var cont = 0;
            var ContDownloaded = 0;
            foreach (var item in lstEl)
            {
                try
                {
                    cont++;
                    // Each download is wrapped in the try below, so a bad file name, lookup error
                    // or failed download is logged and the loop moves to the next file.
                    IDRegistro = Convert.ToUInt64(item.FileName.Replace(".mp3", string.Empty));
                    var g = clsGrabacion.GetFromIDRegistro(IDRegistro);
                    // Hours 6 through 22 pass. A recording starting at 22:30 is downloaded, while
                    // 23:00 and 05:59 are skipped.
                    if (g.HoraInicio.Hour < 6 || g.HoraInicio.Hour > 22)
                    {
                        continue;
                    }
                   

                    var sePuede = SePuedeProcesar(IDRegistro);
                    if (sePuede == false)
                    {
                        Console.WriteLine("Arhivo {0} ya fue descargado", g.IDRegistro);
                        continue;
                    }
                    var filename = Path.Combine(clsVariables.strDirGrabacion, item.FileName);
                    var sw = new Stopwatch();
                    sw.Start();
                    clsLogRadio.WriteStatus(6510, IDRegistro,0.0, 0, string.Empty);
                    Console.Write("\rDescargando archivo para {0}  -- {1} de {2}", IDRegistro , cont, lstEl.Count);
                    // Incremented before the download call, so the count includes downloads that
                    // were started but then threw.
                    ContDownloaded++;
                    clsUtilidades.DownloadFile(item.Url, filename, false);
                   
                    clsLogRadio.WriteStatus(6510, IDRegistro, sw.Elapsed.TotalSeconds, 1, string.Empty);
                }
                catch (Exception e1)
                {
                    Console.WriteLine("Error para Download: " + e1.Message);
                }
            }
            Console.WriteLine("Se descargaron {0}", ContDownloaded);

            Console.WriteLine("Finalizada descarga MP3 para {0} en la Fecha {1}", IDPais, Fecha);
            clsLogRadio.WriteStatus(6510, 0, 0.0, 1, ContDownloaded.ToString(), Fecha);
        }

        /// <summary>
        /// Returns true when tbl_status has no Paso 6510, Tipo 1 row for the recording. If the
        /// query fails it also returns true, so the file is downloaded again rather than skipped.
        /// </summary>
        public bool SePuedeProcesar(ulong IDRegistro)
        {
            try
            {
                var Q = "Select Count(*) From tbl_status Where IDRegistro=" + IDRegistro + " and Paso=6510 and Tipo=1 Order By ID Desc ";
                var cantidad = clsUtilidades.ExecuteSQL_ScalarConn(Q, strConnNube);
                return cantidad == 0;
            }
            catch (Exception e1)
            {
                Console.WriteLine("Error para determinar si se puede descargar:\n" + e1.Message);
                return true;
            }
        }
    }
}
