/*
 * Finds the recordings for one date that have fingerprint folders and matches each one against
 * recent local version fingerprint files. Start loads the version list once, and ProcesarItem
 * reads it, so Start must run first. Pending versions are compared in blocks of 200. For each
 * block, ExecuteMatcher builds a histogram of hash offset differences for every programming
 * fingerprint file and inserts a row into tbl_matcher when a version aligns strongly enough.
 * ReportarProcesadas then records the block's version IDs in tbl_versiones_revisadas, which
 * get_VersionesMonitoreadas and esArchivosYaProcesado read to skip that work on later runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using libsarvmono;

namespace caldatec
{
    public class paso_6121
    {
        private int IDPais;
        private DateTime Fecha;
        private string strConnNube;
        /// <summary>
        /// Upper bound on how many local version files are compared per run. get_VersionesLocales
        /// keeps the highest-numbered ones.
        /// </summary>
        private const int NumeroVersionesMaximas = 1400;
        /// <summary>
        /// Filled by Start through get_VersionesLocales and shared by every ProcesarItem call of
        /// the run. It is null until Start assigns it.
        /// </summary>
        private List<Tuple<int, FileInfo>> ListaVersionesArchivoLocales;

        private bool Reproceso;

        public paso_6121(int _IDPais, DateTime _Fecha)
        {
            IDPais = _IDPais;
            Fecha = _Fecha;
            // Single connection string used by every database read and insert in this class.
            strConnNube = "server=db.example;uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_quasario_radio;";
        }

        /// <summary>
        /// When _esReproceso is true, every recording of the date is processed. When it is false,
        /// recordings that already have any tbl_versiones_revisadas row are skipped.
        /// </summary>
        public void Start(bool _esReproceso = false)
        {
            clsLogRadio.WriteStatus(cEstado.PASO_6120, 0, 0.0, 0, "INICIO DE PROCESO 6121 PARA " + Fecha, Fecha);
            paso_6110.RepararNombres();
            var sw = new Stopwatch();
            sw.Start();
            paso_6110.MoverMP3();


            // Recordings are listed first and the version files loaded once, so all recordings of
            // the run compare against the same version list.
            List<ulong> ArchivosProgramacion = ArchivosdeProgramacionExistente();
            ListaVersionesArchivoLocales = get_VersionesLocales();

            foreach (var item in ArchivosProgramacion)
            {
                Console.WriteLine("Procesando {0}", item);
                if (_esReproceso)
                {
                    ProcesarItem(item);
                }
                else
                {
                    // esArchivosYaProcesado returns false when its query fails, so a failed check
                    // leads to processing rather than skipping.
                    var SeProceso = esArchivosYaProcesado(item);
                    if (!SeProceso)
                    {
                        ProcesarItem(item);
                    }
                    else
                    {
                        Console.WriteLine("NO procesaremos el archivo {0} debido a que ya esta procesado y esta corrida es solo para archivos nuevos", item);
                    }
                }
            }
            Console.WriteLine("Finalizando 6121 para {0} de la fecha {1}", IDPais, Fecha);

            clsLogRadio.WriteStatus(cEstado.PASO_6120, 0, 0.0, 1, string.Empty, null);
        }

        /// <summary>
        /// Each subfolder name must convert to a ulong IDRegistro. Names that don't convert, or
        /// whose recording lookup throws, are caught, logged and skipped. Only recordings whose
        /// HoraInicio falls on the same calendar day as Fecha are returned.
        /// </summary>
        private List<ulong> ArchivosdeProgramacionExistente()
        {
            var LResp = new List<ulong>();
            foreach (var item in Directory.GetDirectories(clsVariables.strDirHuellasProgramacion))
            {
                try
                {
                    var item1 = new DirectoryInfo(item);
                    var IDRegistro = Convert.ToUInt64(item1.Name);
                    var g = clsGrabacion.GetFromIDRegistro(IDRegistro);
                    if (g.HoraInicio.Date == Fecha.Date)
                    {
                        LResp.Add(IDRegistro);
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("El directorio {0} no es valido para procesar", item);
                }
            }
            return LResp;
        }

        /// <summary>
        /// Reads the country's versions folder. A file named "123.txt" becomes version 123, and
        /// names that don't parse as Int32 are ignored. After sorting descending, only the top 1400
        /// IDs remain: with versions 1 to 1500 present, 101 to 1500 are kept.
        /// </summary>
        private List<Tuple<int, FileInfo>> get_VersionesLocales()
        {
            var lstResp = new List<Tuple<int, FileInfo>>();
            var dirVersiones = Path.Combine(clsVariables.strDirHuellasVersiones, IDPais.ToString());
            foreach (var item in Directory.GetFiles(dirVersiones))
            {
                var item1 = new FileInfo(item);
                var IDVersion = 0;
                if (Int32.TryParse(item1.Name.Replace(".txt", string.Empty), out IDVersion))
                {
                    lstResp.Add(Tuple.Create(IDVersion, item1));
                }
            }
            //limitamos el listado de versiones para no cargar toda la informacion
            lstResp = lstResp.OrderByDescending(o => o.Item1).Take(NumeroVersionesMaximas).ToList();
            return lstResp;
        }

        private void ProcesarItem(ulong IDRegistro)
        {
            var grabacion = clsGrabacion.GetFromIDRegistro(IDRegistro);
            clsLogRadio.WriteStatus(6122, IDRegistro, 0.0, 0, string.Empty, grabacion.HoraInicio);
            var sw = new Stopwatch();
            sw.Start();
            //Obtenemos las versiones ya monitoreadasW
            var VersionesYaProcesadas = get_VersionesMonitoreadas(IDRegistro);
            Console.WriteLine("\t\tTiempo VersionesYaProcesdas {0}", sw.Elapsed.TotalSeconds);

            //Primero Obtenemos Listado de versiones a procesar basado en tabla tbl_versiones_revisadas
            var ListaVersiones = ListaVersionesArchivoLocales.Where(o => VersionesYaProcesadas.Contains(o.Item1) == false).ToList();
            Console.WriteLine("\t\tTiempo VersionesPendientes {0}", sw.Elapsed.TotalSeconds);

            //procesamos en forma bloque las huellas de versiones, al hacer por bloque se necesita realizar menos lecturas sobre el archivo
            for (int i = 0; i < ListaVersiones.Count; i = i + 200)
            {
                var sw1 = new Stopwatch();
                sw1.Start();
                var ListaVersionesCiclo = ListaVersiones.Skip(i).Take(200).ToList();
                Console.WriteLine("\t\t\t\tTiempo VersionesEnCiclo {0}", sw1.Elapsed.TotalSeconds);
                //los reunimos en un solo objeto lstSearch, solo cargando las importantes
                var lstSearch = get_lstSearchVersiones(ListaVersionesCiclo);
                Console.WriteLine("\t\t\t\tTiempo lstSearch {0}", sw1.Elapsed.TotalSeconds);
                //preparamos las huellas y las buscamos en las versiones descargadas
                ExecuteMatcher(IDRegistro, lstSearch);
                Console.WriteLine("\t\t\t\tTiempo ExecuteMatcher {0}", sw1.Elapsed.TotalSeconds);
                // ahora marcamos en la base de datos en la tabla tbl_versiones_revisadas, las
                // que ya fueron revisadas y el tiempo que se llevo en hacerlo
                ReportarProcesadas(IDRegistro, ListaVersionesCiclo.Select(o => o.Item1).ToList(), sw1.Elapsed.TotalSeconds);
                Console.WriteLine("\t\t\t\tReportar  {0}", sw1.Elapsed.TotalSeconds);
            }

            //Reportando
            if (ListaVersiones.Count > 1000)
            {
                clsLogRadio.WriteStatus(6122, IDRegistro, sw.Elapsed.TotalSeconds, 1, string.Empty, grabacion.HoraInicio);
            }
            else if (ListaVersiones.Count == 0) //0 por que ya estaban procesados
            {
                clsLogRadio.WriteStatus(6122, IDRegistro, sw.Elapsed.TotalSeconds, 4, string.Empty, grabacion.HoraInicio);
            }
            else
            {
                clsLogRadio.WriteStatus(6122, IDRegistro, sw.Elapsed.TotalSeconds, 3, string.Empty, grabacion.HoraInicio);
            }
        }

        /// <summary>
        /// Each returned row holds a JSON array of version IDs, and the arrays are concatenated.
        /// Duplicates may appear, which does not affect the Contains filter. No rows gives an empty
        /// list.
        /// </summary>
        private List<int> get_VersionesMonitoreadas(ulong IDRegistro)
        {
            var strSQL = "Select VersionesRevisadas from tbl_versiones_revisadas where IDRegistro=" + IDRegistro;
            var dtbl = new DataTable();
            using (var conn = new MySqlConnection(strConnNube))
            {
                var adaptador = new MySqlDataAdapter(strSQL, conn);
                adaptador.Fill(dtbl);
            }

            var lstResp = new List<int>();
            foreach (DataRow item in dtbl.Rows)
            {
                var o = JsonConvert.DeserializeObject<List<int>>(item[0].ToString());
                lstResp.AddRange(o);
            }
            return lstResp;
        }

        /// <summary>
        /// Each line of a version file must be "hash,offset". A line that does not split or convert
        /// throws, since there is no catch here. The lookup groups entries by the first six
        /// characters of the hash, so a hash "a1b2c3d4" lands under "a1b2c3", and any hash shorter
        /// than six characters throws.
        /// </summary>
        private ILookup<string, clsTMPHuellas> get_lstSearchVersiones(List<Tuple<int, FileInfo>> ListaVersiones)
        {
            var lstBase = new List<clsTMPHuellas>();
            foreach (var item in ListaVersiones)
            {
                var lstVersion = File.ReadAllLines(item.Item2.FullName);
                foreach (var item1 in lstVersion)
                {
                    var ar = item1.Split(',');
                    var o = new clsTMPHuellas();
                    o.IDVersion = item.Item1;
                    o.Huella = ar[0];
                    o.Offset = Convert.ToInt32(ar[1]);
                    lstBase.Add(o);
                }
            }
            //optimizamos generando un lookup
            var lstSearch = lstBase.ToLookup(o => o.Huella.Substring(0, 6), o => o);
            return lstSearch;
        }

        #region "Searching in Batch Mode"

        /// <summary>
        /// Walks every fingerprint file in the recording's folder and compares its hashes with the
        /// block's versions. Each file is judged on its own, so one recording can produce several
        /// tbl_matcher rows.
        /// </summary>
        private void ExecuteMatcher(ulong IDRegistro, ILookup<string, clsTMPHuellas> lstSearch)
        {
            // These three values are used only to turn the winning offset into seconds.
            var SAMPLE_RATE = 44100;
            var WINDOW_SIZE = 4096;
            var WINDOW_OVERLAP_RATIO = 0.5;
            var NEIGHBORHOOD_SIZE = 15;

            var g = clsGrabacion.GetFromIDRegistro(IDRegistro);

            var dir = new DirectoryInfo(Path.Combine(clsVariables.strDirHuellasProgramacion, IDRegistro.ToString()));
            var Archivos = Directory.GetFiles(dir.FullName);
            var sw = new Stopwatch();
            sw.Start();
            var cont = 0;
            //procesamos cada archivo de huellas de la programacion
            foreach (var item in Archivos)
            {
                cont++;
                //cargamos la huella en un objeto temporal clsTMPHuellas
                var dictOriginales = new Dictionary<string, int>();
                var lstTemporal = new List<clsTMPHuellas>();
                var lines = File.ReadLines(item);

                //el nombre del archivo contiene el IDRegistro y el segundo transcurrido
                var fitem = new FileInfo(item);
                // Removing ".txt", the IDRegistro digits and the underscores leaves the elapsed
                // second. For IDRegistro 555, "555_120.txt" becomes "120", which gives 120.
                var Segundo =
                    Convert.ToInt32(
                        fitem.Name.Replace(".txt", string.Empty)
                            .Replace(IDRegistro.ToString(), string.Empty)
                            .Replace("_", string.Empty));


                // Lines that fail to parse, and repeated hashes that make Dictionary.Add throw,
                // are silently dropped, so the first offset of each hash is the one kept.
                foreach (var line in lines)
                {
                    try
                    {
                        var arr = line.Split(',');
                        dictOriginales.Add(arr[0], Convert.ToInt32(arr[1]));
                    }
                    catch (Exception)
                    {
                    }
                }
                //obtenemos del lookup de versiones, para cada huella de dictOriginales, su respectivo match
                var keys = dictOriginales.Keys;

                foreach (var key in keys)
                {
                    var h = key;
                    var Key1 = h.Substring(0, 6);
                    // The six-character key only narrows the candidates. An absent key yields an
                    // empty sequence, and the exact comparison on the next line keeps only equal
                    // hashes.
                    var candidatos = lstSearch[Key1];
                    var r = candidatos.Where(o => o.Huella == h).ToList();

                    lstTemporal.AddRange(r);
                }

                var lstOffset = new List<Tuple<int, int>>();
                foreach (var item1 in lstTemporal)
                {
                    // Difference between where the hash sits in the version and in this
                    // programming file. A version offset of 500 against a programming offset of
                    // 120 gives 380.
                    lstOffset.Add(Tuple.Create(item1.IDVersion, (item1.Offset - dictOriginales[item1.Huella])));
                }

                //histograma fuera de for
                var d = new Dictionary<int, Dictionary<int, int>>();
                var Count = 0;
                var MaxCount = 0;
                var bestVersion = 0;
                var bestOffset = 0;
                foreach (var item1 in lstOffset)
                {
                    var Version = item1.Item1;
                    var Offset = item1.Item2;
                    Dictionary<int, int> elDict;
                    if (d.TryGetValue(Offset, out elDict) == false)
                    {
                        d[Offset] = new Dictionary<int, int>();
                    }
                    if (d[Offset].TryGetValue(Version, out Count) == false)
                    {
                        d[Offset][Version] = 1;
                    }
                    else
                    {
                        d[Offset][Version]++;
                    }
                    if (d[Offset][Version] > MaxCount)
                    {
                        bestOffset = Offset;
                        MaxCount = d[Offset][Version];
                        bestVersion = Version;
                    }
                }

                // Decide that the match is legitimate if the highest histogram bin is
                // greater than 10
                var SQLMonitoreo = string.Empty;
                // At least 11 hashes must agree on the same version and offset difference before a
                // match is recorded.
                if (MaxCount > 10)
                {
                    //Es un match
                    var k = Convert.ToDouble(bestOffset);
                    // Converts offset units to seconds as k/44100*4096*0.5, rounded to five
                    // decimals. For example, bestOffset 441 gives 0.01*4096*0.5 = 20.48 seconds.
                    var bestOffsetInSec = Math.Round((((k/SAMPLE_RATE)*WINDOW_SIZE)*WINDOW_OVERLAP_RATIO), 5);

                    // FechaHora is HoraInicio plus Segundo minus the offset in seconds. A 10:00:00
                    // start with Segundo 120 and an offset of 20.48 gives 10:01:39.52, written as
                    // 10:01:39.
                    SQLMonitoreo = string.Format("Insert Into tbl_matcher (IDPais, IDRegistro, FechaHora,Segundo, IDMedio, IDVersion, Confidence, Offset, Posicion) Values({0},{1},'{2}',{3},{4},{5},{6},{7},{8})", IDPais,
                        g.IDRegistro, g.HoraInicio.AddSeconds(Segundo).AddSeconds(bestOffsetInSec*-1).ToString("yyyy-MM-dd HH:mm:ss"), Segundo, g.Canal, bestVersion, MaxCount, bestOffset, bestOffsetInSec);


                    var rtn = clsUtilidades.ExecuteSQLConn(SQLMonitoreo, strConnNube);
                    // A -1 result from ExecuteSQLConn is treated as a failed insert. It is logged
                    // and not retried.
                    if (rtn == -1)
                    {
                        clsLogRadio.WriteLog(cEstado.MARCAS_RADIO, "Error en el ingreso de monitoreo " + IDRegistro);
                    }
                    else
                    {
                        Console.Write(
                            "\rRespuesta de comparacion para la version {3}:  Confidence {0},  Offset {1}, Offset-Seg {2}\n\n\n",
                            MaxCount , bestOffset, bestOffsetInSec, bestVersion);
                    }
                }

                // The "Velocidad" value is the total elapsed time since the first file, not a
                // rate.
                Console.Write("\rProcesando {0} en el segundo {1}. Velocidad {2:N2}", IDRegistro, Segundo,
                    sw.Elapsed.TotalSeconds);
            }

            clsLogRadio.WriteStatus(cEstado.PASO_6120, IDRegistro, sw.Elapsed.TotalSeconds, 1, string.Empty, null);
        }

        #endregion

        /// <summary>
        /// Tiempo is rounded to whole seconds by Convert.ToInt32, which rounds halves to even.
        /// FechaHora is stored at minute precision, and IDPais comes from the recording rather than
        /// from this instance.
        /// </summary>
        private void ReportarProcesadas(ulong IDRegistro, List<int> lstVersiones, double Tiempo)
        {
            var itempo = Convert.ToInt32(Tiempo);
            var g = clsGrabacion.GetFromIDRegistro(IDRegistro);
            var strlstvers = JsonConvert.SerializeObject(lstVersiones);
            var strsql = "Insert Into tbl_versiones_revisadas(IDRegistro, FechaHora, IDPais, IDMedio, VersionesRevisadas, NumeroVersionesRevisadas, Tiempo, IDComputadora)  Values (@IDRegistro, @FechaHora, @IDPais, @IDMedio, @VersionesRevisadas, @NumeroVersionesRevisadas, @Tiempo, @IDComputadora)";
            using (var conn = new MySqlConnection(strConnNube))
            {
                var comm = new MySqlCommand(strsql, conn);
                comm.Parameters.AddWithValue("@IDRegistro", IDRegistro);
                comm.Parameters.AddWithValue("@FechaHora", g.HoraInicio.ToString("yyyy-MM-dd HH:mm"));
                comm.Parameters.AddWithValue("@IDPais", g.IDPais);
                comm.Parameters.AddWithValue("@IDMedio", g.Canal);
                comm.Parameters.AddWithValue("@VersionesRevisadas", strlstvers);
                comm.Parameters.AddWithValue("@NumeroVersionesRevisadas", lstVersiones.Count);
                comm.Parameters.AddWithValue("@Tiempo", itempo);
                comm.Parameters.AddWithValue("@IDComputadora", string.Format("{0}", clsVariables.param.IDComputadora));
                conn.Open();
                comm.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Returns true when the recording has at least one tbl_versiones_revisadas row. A query
        /// error returns false, so the recording gets processed.
        /// </summary>
        private bool esArchivosYaProcesado(ulong IDRegistro)
        {
            try
            {
                var strSQL = "Select IDRegistro from tbl_versiones_revisadas Where IDRegistro=" + IDRegistro;
                var dt1 = clsUtilidades.get_DataTableSQLConn(strSQL, strConnNube);
                return dt1.Rows.Count > 0;
            }
            catch (Exception e1)
            {
                Console.WriteLine("Error para determinar si ya esta procesado, sugerimos hacerlo {0}", e1.Message);
                return false;
            }
        }
    }
}
