/*
 * Downloads one day's reviewed radio recordings from S3 for a country, skipping recordings that
 * already have programming rows. The constructor derives an ID from the country and date, whose
 * first eight digits form the key prefix, and builds the connection string used by
 * get_YaProcesados. Start lists the matching objects, keeps those over 10 MiB, counts the pending
 * recordings in a first pass for the log, then applies the same filters in a second pass that
 * downloads each file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using libsarvmono;

namespace caldatec
{
    public class paso_5120
    {
        private int IDPais;
        private DateTime Fecha;
        private ulong IDRegistro;
        private string strConn;
        public paso_5120(int _IDPais, DateTime _Fecha, string ServerDB)
        {
            this.IDPais = _IDPais;
            this.Fecha = _Fecha;
            // Called with zeros for the remaining arguments; Start uses only the first eight
            // digits of the result.
            this.IDRegistro = clsGrabacion.ConstruirIDRegistro(_IDPais, _Fecha, 0, 0, 0);
            this.strConn = "server=" + ServerDB + ";uid=<DB_USER>;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
        }
        public void Start()
        {
            string strIDRegistro = this.IDRegistro.ToString().Substring(0, 8);
            string strDirTV = "radio/programacion/revisados/";
            string strPrefijo = strDirTV + strIDRegistro;
            List<Tuple<string, DateTime, long>> strLst = clsUtilidades.get_S3Files("quasario", strPrefijo, clsVariables.strDirGeneral);
            List<clsS3Item> lstHuellas = new List<clsS3Item>();
            // Only objects larger than 10485760 bytes (10 MiB) are kept; the file name is the key
            // without the folder part, and the URL is built from the key.
            foreach (Tuple<string, DateTime, long> strItem in strLst.Where(o => o.Item3 > 10485760))
            {
                clsS3Item Huella = new clsS3Item();
                Huella.Key = strItem.Item1;
                Huella.LastModified = strItem.Item2;
                Huella.Size = strItem.Item3;
                Huella.FileName = Huella.Key.Replace(strDirTV, string.Empty);
                Huella.Url = "http://s3.amazonaws.com/quasario/" + Huella.Key;
                lstHuellas.Add(Huella);
                Console.WriteLine("{0} -{1} ", Huella.Url, Huella.FileName.Replace(".mp3", string.Empty));
            }

            List<ulong> lstYaProcesados = this.get_YaProcesados();

            Console.WriteLine("\nYa tengo los archivos: son {0}", lstHuellas.Count);
            int conPendi = 0;
            foreach (clsS3Item HuellaI in lstHuellas)
            {
                try
                {
                    ulong IDRegistro = Convert.ToUInt64(HuellaI.FileName.Replace(".mp3", string.Empty));
                    clsGrabacion clsG = clsGrabacion.GetFromIDRegistro(IDRegistro);
                    // Recordings starting before 06:00 or from 23:00 on are skipped, so hour 22 is
                    // still included.
                    if (clsG.HoraInicio.Hour < 6 || clsG.HoraInicio.Hour > 22)
                    {
                        continue;
                    }

                    // FirstOrDefault returns 0 when the ID is not in the list, so any nonzero
                    // result means the recording is already in the programming table.
                    ulong YaProc = lstYaProcesados.FirstOrDefault(o => o == IDRegistro);
                    if (YaProc > 0)
                    {
                        continue;
                    }

                    // Any exception, such as a file name that is not a number, skips the file
                    // silently; this pass only counts and downloads nothing.
                    conPendi++;
                }
                catch (Exception)
                {
                }
            }
            clsLogRadio.WriteLog(5120, "Hay " + conPendi + " archivos por procesar de la fecha " + this.Fecha.ToString());

            Stopwatch tiempoSync = new Stopwatch();

            int conDescargados = 0;
            tiempoSync.Start();
            // The second pass applies the same hour and already-processed filters as the counting
            // loop, then downloads each remaining file.
            foreach (clsS3Item HuellaI in lstHuellas)
            {
                try
                {
                    ulong IDRegistro = Convert.ToUInt64(HuellaI.FileName.Replace(".mp3", string.Empty));
                    clsGrabacion clsG = clsGrabacion.GetFromIDRegistro(IDRegistro);
                    if (clsG.HoraInicio.Hour < 6 || clsG.HoraInicio.Hour > 22)
                    {
                        continue;
                    }

                    ulong YaProc = lstYaProcesados.FirstOrDefault(o => o == IDRegistro);
                    if (YaProc > 0)
                    {
                        continue;
                    }
                    // The stopwatch restarts per file, so the seconds in the progress log cover
                    // only the latest download.
                    tiempoSync.Restart();
                    conDescargados++;

                    Console.WriteLine("Descargando {0}", HuellaI.Url);
                    string Destino = Path.Combine(clsVariables.strDirHuellasProgramacion, HuellaI.FileName);
                    clsUtilidades.DownloadFile(HuellaI.Url, Destino, false);
                    // A download that left no file is not counted; a progress line is written at
                    // every 20th counted file, e.g. after the 20th and 40th.
                    if (!File.Exists(Destino)) conDescargados--;

                    if (conDescargados % 20 == 0)
                    {
                        clsLogRadio.WriteLog(51201, string.Format("Descargando archivo {0} de {1} en {2:N2} segundos", conDescargados, lstHuellas.Count, tiempoSync.Elapsed.TotalSeconds));
                    }
                }
                catch (Exception)
                {
                }
            }
            clsLogRadio.WriteLog(5120, "Finalizado, Se descargaron efectivamente  " + conDescargados + " archivos para " + this.Fecha.ToString());
            Console.WriteLine("Finalizado");
        }

        public List<ulong> get_YaProcesados()
        {
            // The cutoff is the date two days before Fecha, so any FechaHora after midnight of
            // that day qualifies; Group By returns each IDRegistro once.
            string strSQL = " Select IDRegistro from db_sarv_radio.tbl_programacion Where IDPais=" + this.IDPais + " and FechaHora>'" + this.Fecha.AddDays(-2).ToString("yyyy-MM-dd") + "' Group By IDRegistro";
            DataTable dat = clsUtilidades.get_DataTableSQLConn(strSQL, this.strConn);
            List<ulong> lstProcesados = new List<ulong>();
            foreach (DataRow row in dat.Rows)
            {
                lstProcesados.Add(Convert.ToUInt64(row[0]));
            }
            return lstProcesados;
        }
    }
}
