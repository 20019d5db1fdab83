using System.Linq;

namespace caldatec
{
    /// <summary>
    /// Downloads the reviewed radio recordings of one country and day from S3 that are not yet in
    /// tbl_programacion.
    /// </summary>
    public class paso_5120
    {
        private int IDPais;
        private System.DateTime Fecha;
        private ulong IDRegistro;
        private string strConn;
        public paso_5120(int _IDPais, System.DateTime _Fecha, string ServerDB)
        {
            this.IDPais = _IDPais;
            this.Fecha = _Fecha;
            // The zero hour, minute and second give an IDRegistro for the start of the day; only
            // its first 8 digits are used as the S3 prefix.
            this.IDRegistro = libsarvmono.clsGrabacion.ConstruirIDRegistro(_IDPais, _Fecha, 0, 0, 0);
            this.strConn = "server=" + ServerDB + ";uid=<DB_USER>;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
        }
        public void Start()
        {
            // Substring throws if the ID has fewer than 8 digits.
            string strIDRegistro = this.IDRegistro.ToString().Substring(0, 8);
            string strDirTV = "radio/programacion/revisados/";
            string strPrefijo = strDirTV + strIDRegistro;
            System.Collections.Generic.List<System.Tuple<string, System.DateTime, long>> strLst = libsarvmono.clsUtilidades.get_S3Files("quasario", strPrefijo, clsVariables.strDirGeneral);
            System.Collections.Generic.List<libsarvmono.clsS3Item> lstHuellas = new System.Collections.Generic.List<libsarvmono.clsS3Item>();
            foreach (System.Tuple<string, System.DateTime, long> strItem in from o in strLst
                                                                            where o.Item3 > 10485760L
                                                                            select o)
            {
                libsarvmono.clsS3Item Huella = new libsarvmono.clsS3Item();
                Huella.Key = strItem.Item1;
                Huella.LastModified = strItem.Item2;
                Huella.Size = strItem.Item3;
                Huella.FileName = Huella.Key.Replace(strDirTV, string.Empty);
                Huella.Url = "http://s3.amazonaws.com/quasario/" + Huella.Key;
                lstHuellas.Add(Huella);
                System.Console.WriteLine("{0} -{1} ", Huella.Url, Huella.FileName.Replace(".mp3", string.Empty));
            }

            // This is the list of IDs already present since two days before Fecha.
            System.Collections.Generic.List<ulong> lstYaProcesados = this.get_YaProcesados();

            System.Console.WriteLine("\nYa tengo los archivos: son {0}", lstHuellas.Count);
            int conPendi = 0;
            // The first pass only counts pending files for the log. The filters must stay
            // identical to those in the download loop.
            foreach (libsarvmono.clsS3Item HuellaI in lstHuellas)
            {
                try
                {
                    // Names that do not parse as a number throw and are silently skipped by the
                    // empty catch.
                    ulong IDRegistro = System.Convert.ToUInt64(HuellaI.FileName.Replace(".mp3", string.Empty));
                    libsarvmono.clsGrabacion clsG = libsarvmono.clsGrabacion.GetFromIDRegistro(IDRegistro);
                    // Only recordings that start between 06:00 and 22:59 are kept.
                    if (clsG.HoraInicio.Hour < 6 || clsG.HoraInicio.Hour > 22)
                    {
                        continue;
                    }

                    // FirstOrDefault returns 0 when the ID is absent, so an IDRegistro of 0 would
                    // never count as processed.
                    ulong YaProc = System.Linq.Enumerable.FirstOrDefault<ulong>(from o in lstYaProcesados
                                                                                where o == IDRegistro
                                                                                select o);
                    if (YaProc > 0uL)
                    {
                        continue;
                    }

                    conPendi++;
                }
                catch (System.Exception)
                {
                }
            }
            clsLogRadio.WriteLog(5120, string.Concat(new object[]
			{
				"Hay ",
				conPendi,
				" archivos por procesar de la fecha ",
				this.Fecha.ToString()
			}));

            System.Diagnostics.Stopwatch tiempoSync = new System.Diagnostics.Stopwatch();

            int conDescargados = 0;
            tiempoSync.Start();
            foreach (libsarvmono.clsS3Item HuellaI in lstHuellas)
            {
                try
                {
                    ulong IDRegistro = System.Convert.ToUInt64(HuellaI.FileName.Replace(".mp3", string.Empty));
                    libsarvmono.clsGrabacion clsG = libsarvmono.clsGrabacion.GetFromIDRegistro(IDRegistro);
                    if (clsG.HoraInicio.Hour < 6 || clsG.HoraInicio.Hour > 22)
                    {
                        continue;
                    }

                    ulong YaProc = System.Linq.Enumerable.FirstOrDefault<ulong>(from o in lstYaProcesados
                                                                                where o == IDRegistro
                                                                                select o);
                    if (YaProc > 0uL)
                    {
                        continue;
                    }
                    // The timer is restarted per file, so the logged seconds cover only the latest
                    // download.
                    tiempoSync.Restart();
                    conDescargados++;

                    System.Console.WriteLine("Descargando {0}", HuellaI.Url);
                    string Destino = System.IO.Path.Combine(clsVariables.strDirHuellasProgramacion, HuellaI.FileName);
                    libsarvmono.clsUtilidades.DownloadFile(HuellaI.Url, Destino, false);
                    if (!System.IO.File.Exists(Destino)) conDescargados--;

                    // Progress is logged every 20 downloads; the total shown includes files that
                    // were filtered out.
                    if (conDescargados % 20 == 0)
                    {
                        clsLogRadio.WriteLog(51201, string.Format("Descargando archivo {0} de {1} en {2:N2} segundos", conDescargados, lstHuellas.Count, tiempoSync.Elapsed.TotalSeconds));
                    }
                }
                catch (System.Exception)
                {
                }
            }
            clsLogRadio.WriteLog(5120, string.Concat(new object[]
			{
				"Finalizado, Se descargaron efectivamente  ",
				conDescargados,
				" archivos para ",
				this.Fecha.ToString()
			}));
            System.Console.WriteLine("Finalizado");
        }

        public System.Collections.Generic.List<ulong> get_YaProcesados()
        {
            string strSQL = string.Empty;
            strSQL = string.Concat(new object[]
			{
				" Select IDRegistro from db_sarv_radio.tbl_programacion Where IDPais=",
				this.IDPais,
				" and FechaHora>'",
				this.Fecha.AddDays(-2.0).ToString("yyyy-MM-dd"),
				"' Group By IDRegistro"
			});
            System.Data.DataTable dat = libsarvmono.clsUtilidades.get_DataTableSQLConn(strSQL, this.strConn);
            System.Collections.Generic.List<ulong> lstProcesados = new System.Collections.Generic.List<ulong>();
            foreach (System.Data.DataRow row in dat.Rows)
            {
                lstProcesados.Add(System.Convert.ToUInt64(row[0]));
            }
            return lstProcesados;
        }
    }
}
