/*
 * Downloads one day's reviewed recordings from S3 into the recording directory, which is the
 * directory paso_6110.Start reads. Start first waits a random delay, then lists objects whose keys
 * start with a date-derived prefix and keeps those larger than 10 MB. For each recording that
 * starts between 06:00 and 22:59 and has no step 6115 Tipo 0 row in tbl_status, it writes that row
 * and downloads the file. If the file does not appear, it deletes the row again. A closing status
 * row reports the number of files downloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using libsarvmono;
using System.IO;
using System.Threading;
using System.Diagnostics;
using MySql.Data.MySqlClient;

namespace caldatec
{
    public class paso_6115
    {

        private int IDPais;
        private DateTime Fecha;
        private ulong IDRegistro;

        private int Descargados;
        private string strConnNube = string.Empty;

        public paso_6115(int _IDPais, DateTime _Fecha)
        {
            IDPais = _IDPais;
            Fecha = _Fecha;
            // The ID is built with zero hour parts. Only its first 8 characters are used below, as
            // the S3 key prefix.
            IDRegistro = clsGrabacion.ConstruirIDRegistro(_IDPais, _Fecha, 0, 0, 0);
            strConnNube = "server=dbversiones.example;uid=sa;pwd=<CLOUD_DB_PASSWORD>;database=db_sarv_radio;";
        }
        public void Start()
        {
            clsLogRadio.WriteStatus(6115, 0, 0, 0, "Iniciamos Proceso de Descarga de Archivos para " + Fecha.ToShortDateString(),Fecha);

            Random oRandom = new Random();
            // Random.Next(60) returns 0 to 59, so the delay is 0 to 59 seconds in milliseconds.
            int wait = (oRandom.Next(60) * 1000);

            Console.WriteLine("Iniciamos la descarga de archivos para {0} en {1} segundos", Fecha.Date, wait / 1000);
            Thread.Sleep(wait);

            // Substring throws if the ID's decimal text has fewer than 8 digits.
            string tempDate = IDRegistro.ToString().Substring(0, 8);
            string directorioS3 = "radio/programacion/revisados/";
            tempDate = directorioS3 + tempDate;
            List<Tuple<string, DateTime, long>> tempArchivosS3 = clsUtilidades.get_S3Files("quasario", tempDate, clsVariables.strDirGeneral);
             
            List<clsS3Item> archivosDescargar = new List<clsS3Item>();
            // Strictly more than 10,485,760 bytes. A file of exactly 10 MB is skipped.
            foreach (var a in tempArchivosS3.Where(o => o.Item3 > (1024 * 1024 * 10)))
            {
                clsS3Item oItem = new clsS3Item();
                oItem.Key = a.Item1;
                oItem.LastModified = a.Item2;
                oItem.Size = a.Item3;
                // Removes the fixed folder part, so a key of
                // "radio/programacion/revisados/123.mp3" gives "123.mp3".
                oItem.FileName = oItem.Key.Replace(directorioS3, "");
                oItem.Url = "http://s3.amazonaws.com/quasario/" + oItem.Key;
                archivosDescargar.Add(oItem);
                Console.WriteLine("{0} -{1} ", oItem.Url, oItem.FileName.Replace(".mp3", ""));
            }

            int contador = 0;

            foreach (clsS3Item aArchivo in archivosDescargar)
            {
                try
                {

                    contador++;
                    // A name that is not numeric throws here. The catch prints the error, and the
                    // loop continues with the next item.
                    ulong ID = Convert.ToUInt64(aArchivo.FileName.Replace(".mp3", ""));
                    clsGrabacion oGrab = clsGrabacion.GetFromIDRegistro(ID);

                    // Hours 6 through 22 pass, so 22:30 is kept and 23:00 is skipped.
                    if (oGrab.HoraInicio.Hour < 6 || oGrab.HoraInicio.Hour > 22)
                        continue;

                    bool DebeDescargar = SePuedeProcesar(ID);
                    if (DebeDescargar)
                    {
                        string ArchivoDestino = Path.Combine(clsVariables.strDirGrabacion, aArchivo.FileName);

                        Stopwatch reloj = new Stopwatch();
                        reloj.Start();

                        // The Tipo 0 row is written before the download. From then on
                        // SePuedeProcesar returns false for this ID, until a failed download
                        // deletes the row again.
                        clsLogRadio.WriteStatus(6115, ID, 0, 0, "");

                        Console.Write("\rDescargando archivo para {0}  -- {1} de {2}", ID, contador, archivosDescargar.Count);
                        // The count is raised before the download. If DownloadFile throws, the
                        // catch runs, so both the count and the Tipo 0 row remain.
                        Descargados++;
                        clsUtilidades.DownloadFile(aArchivo.Url, ArchivoDestino, false);
                        if (!File.Exists(ArchivoDestino))
                        {
                            Descargados--;
                            // Removes every Tipo 0 row for this ID at step 6115, so
                            // SePuedeProcesar returns true again on a later run.
                            using (var conn = new MySqlConnection(strConnNube))
                            using (var comm = new MySqlCommand("Delete From tbl_status Where IDRegistro=@IDRegistro and Paso=6115 and Tipo=0", conn))
                            {
                                comm.Parameters.AddWithValue("@IDRegistro", ID);
                                conn.Open();
                                comm.ExecuteNonQuery();
                            }
                            continue;
                        }

                        clsLogRadio.WriteStatus(6115, ID, reloj.Elapsed.TotalSeconds, 1, "");
                    }
                }
                catch (Exception x)
                {
                    Console.WriteLine("Error para Download: " + x.Message);
                }
            }
            Console.WriteLine("Finalizado");

            clsLogRadio.WriteStatus(6115, 0, 0, 1, Descargados.ToString(), Fecha);
        }


        /// <summary>
        /// Returns true when no step 6115 Tipo 0 row exists for the ID. If the query fails, it
        /// prints the error and also returns true.
        /// </summary>
        public bool SePuedeProcesar(ulong IDRegistro)
        {
            try
            {
                string strSQL = "Select Count(*) From tbl_status Where IDRegistro=" + IDRegistro + " and Paso=6115 and Tipo=0 Order By ID Desc ";
                double CantidadStatus = clsUtilidades.ExecuteSQL_ScalarConn(strSQL, strConnNube);
                return CantidadStatus == 0;

            }
            catch (Exception x)
            {
                Console.WriteLine("Error para determinar si se puede descargar:\n" + x.Message);
                return true;
            }
        }


    }
}
