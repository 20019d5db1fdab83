/*
 * Matches the per-second fingerprint files of one day's recordings against the fingerprint files
 * of reference versions, and stores each confident hit in tbl_matcher. Start keeps only the
 * recording directories whose name parses as an ID and whose recording started on Fecha. It splits
 * them by how many completed 6120 status rows exist for that day, then loads version groups one at
 * a time with PopularVersiones and runs ProcesarItem for every recording against each group.
 * PopularVersiones replaces the shared fields lstHuellasVersiones and lstSearch, so ProcesarItem
 * depends on it having run first. Matching votes on (version, offset difference) pairs and keeps
 * the most-voted pair for each second file.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace caldatec
{
    /// <summary>
    /// Holds the country, the date and the loaded version index used across Start, PopularVersiones
    /// and ProcesarItem, so one instance serves one country and one day.
    /// </summary>
    public class paso_6120
    {
        DateTime StampInicio = DateTime.Now;
        Int32 IDPais;
        DateTime Fecha;
        public int NumeroPrimeraVez;
        public int NumeroVariasVeces;
        /// <summary>
        /// Fingerprint entries of the version group now in memory, grouped by the first six
        /// characters of each hash. It stays null until PopularVersiones or
        /// PopularVersionesTemporal builds it, and each rebuild drops the previous group.
        /// </summary>
        Lookup<string, clsTMPHuellas> lstSearch;

        /// <summary>
        /// Flat list of every hash line of the loaded versions; lstSearch is built from it.
        /// </summary>
        List<clsTMPHuellas> lstHuellasVersiones;

        string strConnNube;

        /// <summary>
        /// Stores the country and date, and builds the connection string that every query and
        /// insert of this instance uses.
        /// </summary>
        public paso_6120(Int32 _IDPais, DateTime _Fecha)
        {
            IDPais = _IDPais;
            Fecha = _Fecha;

            strConnNube = "server=db.example;uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_sarv_radio;";
        }

        /// <summary>
        /// Runs the whole step for Fecha and reports start and end statuses. Recordings with no
        /// completed run are matched against a larger set of versions than recordings that were
        /// already processed.
        /// </summary>
        public void Start()
        {
            //indica que viene a comenzar algo 
            StampInicio = DateTime.Now;
            //Reportamos el Inicio del paso
            clsLogRadio.WriteStatus(cEstado.PASO_6120, 0, 0, 0, string.Empty);

            Stopwatch EjecucionCompletaCorrelacion = new Stopwatch();
            EjecucionCompletaCorrelacion.Start();

            //primero movemos los mp3 a los que ya procesamos
            paso_6110.MoverMP3();

            Console.WriteLine("Iniciando el proceso 6120 para {0} ", Fecha.Date);
            Console.WriteLine("Buscaremos archivos en {0}", clsVariables.strDirHuellasProgramacion);

            //buscamos los registros para la fecha
            List<UInt64> lstRegistros = new List<ulong>();

            //Vamos a buscar los registros para el dia que nos piden.
            //en el directorio que está el log de las huellas de programación
            foreach (var Dir in Directory.GetDirectories(clsVariables.strDirHuellasProgramacion))
            {
                // A directory whose name is not a number, or whose recording lookup throws, is
                // reported and skipped, so one bad folder does not stop the scan.
                try
                {
                    DirectoryInfo di = new DirectoryInfo(Dir);
                    UInt64 IDRegistro = Convert.ToUInt64(di.Name);
                    clsGrabacion objGrab = clsGrabacion.GetFromIDRegistro(IDRegistro);
                    //Lo añadimos a la lista si coincide el dia con el que viene en fecha 
                    if (objGrab.HoraInicio.Date == Fecha.Date)
                    {
                        // Only the date part is compared, so a recording counts for Fecha whatever
                        // its start time on that day.
                        lstRegistros.Add(IDRegistro);
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("El directorio {0} no es valido para procesar", Dir);
                    continue;
                }
            }

            Console.WriteLine("Tengo {0} IDRegistros que revisar para la Fecha {1}", lstRegistros.Count, Fecha.Date);
            if (lstRegistros.Count == 0)
            {
                // With nothing to match, the step closes its status here and returns before any
                // matcher status or the timed closing status is written.
                clsLogRadio.WriteStatus(cEstado.PASO_6120, 0, 0, 1, "NO HAY REGISTROS QUE PROCESAR PARA " + Fecha.ToShortDateString());
                return;
            }
            //Obtenemos lo procesados
            List<Tuple<UInt64, Int32>> lstProcesados = get_Procesados(Fecha);

            // A recording goes to the first-time list when get_Procesados has no row for it or its
            // count is zero; any positive count sends it to the repeat list.
            List<UInt64> lstRegistrosPrimeraVez = new List<ulong>();
            List<UInt64> lstRegistrosVariasVeces = new List<ulong>();
            foreach (var IDRegistro in lstRegistros)
            {
                //buscamos el ID del registro y si hay lo añadimos a las vlistas existentes
                Tuple<UInt64, Int32> t = lstProcesados.Where(o => o.Item1 == IDRegistro).FirstOrDefault();
                if (t != null)
                {
                    if (t.Item2 == 0)
                        lstRegistrosPrimeraVez.Add(IDRegistro);
                    else
                        lstRegistrosVariasVeces.Add(IDRegistro);
                }
                else
                {
                    lstRegistrosPrimeraVez.Add(IDRegistro);
                }
            }
            // Public so the caller can read the split; the counts are also written into the
            // matcher closing statuses.
            NumeroPrimeraVez = lstRegistrosPrimeraVez.Count;
            NumeroVariasVeces = lstRegistrosVariasVeces.Count;
            //ya sé cuales no se han procesado, toca ver si hay registros en otro directorio y los proceso...
            clsLogRadio.WriteStatus(cEstado.PASO_6120_1, 0, 0, 0, "iniciando matcher primeravez", Fecha);

            Console.WriteLine("Para {0} tenemos {1} registros que se procesaran por primera vez, {2} que ya se han procesado", Fecha.Date, lstRegistrosPrimeraVez.Count, lstRegistrosVariasVeces.Count);
            //primera vez
            int Grupos = 6;
            // With these values TamanoGrupo is 1200 / 6 = 200 versions per group.
            int TotalVersiones = 1200;
            int TamanoGrupo = TotalVersiones / Grupos;

            if (lstRegistrosPrimeraVez.Count > 0)
            {
                TotalVersiones = 1200;
                Grupos = 6;
                TamanoGrupo = TotalVersiones / Grupos;
                Console.WriteLine("Procedo a construir la tabla general de Huellas de versiones para los archivos que no se han procesado nunca..");

                // Groups form the outer loop so each group's hashes are loaded once and every
                // recording is scanned against it. A recording is therefore scanned six times and
                // can get one insert per second file per group.
                for (int grupo = 0; grupo < Grupos; grupo++)
                {
                    Console.WriteLine("\nHaciendo Grupo {0} de {1}", grupo, Grupos);
                    PopularVersiones(grupo, TamanoGrupo);
                    foreach (UInt64 IDRegistro in lstRegistrosPrimeraVez)
                    {
                        ProcesarItem(IDRegistro);
                    }
                }
            }
            clsLogRadio.WriteStatus(cEstado.PASO_6120_1, 0, 0, 1, NumeroPrimeraVez.ToString(), Fecha);

            //variasveces
            clsLogRadio.WriteStatus(cEstado.PASO_6120_2, 0, 0, 0, "iniciando matcher variasveces", Fecha);

            if (lstRegistrosVariasVeces.Count > 0)
            {
                // 600 / 3 = 200 per group. Because PopularVersiones takes versions by descending
                // ID, repeat recordings are searched only against the 600 highest-numbered
                // versions.
                TotalVersiones = 600;
                Grupos = 3;
                TamanoGrupo = TotalVersiones / Grupos;
                Console.WriteLine("Procedo a construir la tabla general de Huellas de versiones para los archivos que ya se han procesado antes....");

                for (int grupo = 0; grupo < Grupos; grupo++)
                {
                    Console.WriteLine("\nHaciendo Grupo {0} de {1}", grupo, Grupos);
                    PopularVersiones(grupo, TamanoGrupo);
                    foreach (UInt64 IDRegistro in lstRegistrosVariasVeces)
                    {
                        ProcesarItem(IDRegistro);
                    }
                }
            }
            clsLogRadio.WriteStatus(cEstado.PASO_6120_2, 0, 0, 1, NumeroVariasVeces.ToString(), Fecha);
            // The elapsed time reported covers both matcher passes and the directory scan.
            clsLogRadio.WriteStatus(cEstado.PASO_6120, 0, EjecucionCompletaCorrelacion.Elapsed.TotalSeconds, 1, string.Empty);

            Console.WriteLine("\n\n\n\n\n\n\n\n\n\nProceso 6120 Finalizado");
        }

        /// <summary>
        /// Matches every second file of one recording against lstSearch, so PopularVersiones must
        /// have run first. At most one row is inserted per file, for the version and offset with
        /// the most agreeing hashes.
        /// </summary>
        private void ProcesarItem(UInt64 IDRegistro)
        {
            clsLogRadio.WriteStatus(cEstado.PASO_6120, IDRegistro, 0, 0, string.Empty);
            Console.WriteLine("\nProcesaremos los archivos de segundo del IDRegistro {0}", IDRegistro);
            //Parametros que se pueden variar
            Int32 sampleRate = 44100;
            // These three values turn a vote offset, counted in FFT frames, into seconds in the
            // insert below.
            Int32 FFTSize = 4096;
            double fftOverlap = 0.5;
            Int32 Umbral = 15;


            //Obtenemos el objeto del registro
            clsGrabacion objGrab = clsGrabacion.GetFromIDRegistro(IDRegistro);

            //Vemos los archivos de huellas
            DirectoryInfo di = new DirectoryInfo(Path.Combine(clsVariables.strDirHuellasProgramacion, IDRegistro.ToString()));
            // Each file holds the hashes of one second of the recording; its second is read from
            // the file name.
            var files = Directory.GetFiles(di.FullName);


            Stopwatch swSegundo = new Stopwatch();
            swSegundo.Start();


            int i = 0;

            foreach (var file in files)
            {
                i++;

                Dictionary<String, Int32> Huellas = new Dictionary<String, int>();
                List<clsTMPHuellas> lstHuellasPosibles = new List<clsTMPHuellas>();
                IEnumerable<String> Lineas = File.ReadLines(file);
                FileInfo fi = new FileInfo(file);
                // For example, with IDRegistro 12345 the name "12345_110.txt" loses ".txt",
                // "12345" and "_", leaving Segundo = 110. Any other characters left make Convert
                // throw and end the recording's processing.
                Int32 Segundo = Convert.ToInt32(fi.Name.Replace(".txt", string.Empty).Replace(IDRegistro.ToString(), string.Empty).Replace("_", string.Empty));
                //Creamos la lista con esas huellas
                foreach (var line in Lineas)
                {
                    // Lines that do not split into a hash and an integer are skipped. So is a
                    // repeated hash, because Dictionary.Add throws on a duplicate key, and only
                    // the first offset of a hash is kept.
                    try
                    {
                        var Tmp = line.Split(',');
                        Huellas.Add(Tmp[0], Convert.ToInt32(Tmp[1]));
                    }
                    catch (Exception)
                    {
                        //No vamos a hacer nada...
                    }
                }

                //BUSQUEMOS WW
                var lstHuellas = Huellas.Keys;
                foreach (var H in lstHuellas)
                {
                    // The six-character prefix must match the key lstSearch was built with. A
                    // prefix with no entries gives an empty sequence from the lookup indexer.
                    var tmpSearch = H.Substring(0, 6);

                    IEnumerable<clsTMPHuellas> tmp = lstSearch[tmpSearch];

                    // The prefix only narrows the bucket; only exact hash matches count as
                    // candidates.
                    List<clsTMPHuellas> Encontrados = tmp.Where(o => o.Huella == H).ToList();
                    lstHuellasPosibles.AddRange(Encontrados);
                }

                //obtenemos la lista de la versiones encontradas, con el offset/tiempo en el cual fueron emitidas. 

                List<Tuple<int, int>> lstVersionesPosibles = new List<Tuple<int, int>>();
                foreach (var oHuella in lstHuellasPosibles)
                {
                    // Each candidate's vote is the version offset minus the recording offset. A
                    // version that truly aligns gives the same difference for many hashes. For
                    // example, a version hash at 500 and the same hash at 20 in the recording vote
                    // 480.
                    lstVersionesPosibles.Add(Tuple.Create(oHuella.IDVersion, oHuella.Offset - Huellas[oHuella.Huella]));
                }

                //Definimos un Diccionario para contar los valores calculados en Offset de tiempo
                //Recorremos los valores para ver cuáles se repiten con qué frecuencia y con que ID-Version. 
                Dictionary<Int32, Dictionary<Int32, Int32>> versionesResumen = new Dictionary<Int32, Dictionary<Int32, Int32>>();
                // These track the leader as votes are counted, so no second pass over
                // versionesResumen is needed.
                Int32 v = 0;
                Int32 MaxConfidenceActual = 0;
                Int32 MejorOffsetActual = 0;
                Int32 MejorIDVersion = 0;

                foreach (Tuple<int, int> item in lstVersionesPosibles)
                {
                    Int32 IDVersion = item.Item1;
                    Int32 Offset = item.Item2;
                    // Votes are nested by offset, then by version, so one (offset, version) pair
                    // is one counter.
                    if (!versionesResumen.TryGetValue(Offset, out var offsetversiones))
                    {
                        versionesResumen[Offset] = new Dictionary<int, int>();
                    }

                    if (!versionesResumen[Offset].TryGetValue(IDVersion, out v))
                    {
                        versionesResumen[Offset][IDVersion] = 1;
                    }
                    else
                    {
                        versionesResumen[Offset][IDVersion]++;
                    }

                    // Strictly greater, so on a tie the pair that reached that count first stays
                    // the leader.
                    if (versionesResumen[Offset][IDVersion] > MaxConfidenceActual)
                    {
                        MejorOffsetActual = Offset;
                        MaxConfidenceActual = versionesResumen[Offset][IDVersion];
                        MejorIDVersion = IDVersion;
                    }
                }

                //Ya tenemos la version y el offset mas comun en la variable, vamos a buscarla y las mostramos

                string querySQL = string.Empty;
                // A match needs at least 11 agreeing hashes; a count of exactly 10 inserts
                // nothing.
                if (MaxConfidenceActual > 10)
                {
                    // Frames become seconds as offset / 44100 * 4096 * 0.5. For example, 480
                    // frames gives about 22.29116 s, rounded to five decimals.
                    var OffSetSegundo = Math.Round((Convert.ToDouble(MejorOffsetActual) / sampleRate * FFTSize) * fftOverlap, 5);
                    // FechaHora is the recording start plus Segundo minus the offset in seconds,
                    // truncated to the minute by the format. Posicion stores the offset in
                    // seconds.
                    querySQL = $"Insert Into tbl_matcher (IDPais, IDRegistro, FechaHora,Segundo, IDMedio, IDVersion, Confidence, Offset, Posicion) Values({IDPais},{objGrab.IDRegistro},'{objGrab.HoraInicio.AddSeconds(Segundo).AddSeconds(OffSetSegundo * -1).ToString("yyyy-MM-dd HH:mm")}',{Segundo},{objGrab.Canal},{MejorIDVersion},{MaxConfidenceActual},{MejorOffsetActual},{OffSetSegundo})";
                    int intKey = clsUtilidades.ExecuteSQLConn(querySQL, strConnNube);

                    // A return of -1 is treated as a failed insert and logged. Other values only
                    // produce console output.
                    if (intKey == -1)
                    {
                        clsLogRadio.WriteLog(cEstado.MARCAS_RADIO, "Error en el ingreso de monitoreo " + IDRegistro.ToString());
                    }
                    else
                    {
                        Console.WriteLine("Respuesta de comparacion para la version {3}:  Confidence {0},  Offset {1}, Offset-Seg {2}\n\n\n", MaxConfidenceActual, MejorOffsetActual, OffSetSegundo, MejorIDVersion);
                    }
                }

                // The carriage return rewrites one console line per file. The number printed is
                // the total elapsed seconds for this recording so far.
                Console.Write("\rProcesando {0} en el segundo {1}. Velocidad {2:N2}", IDRegistro, Segundo, swSegundo.Elapsed.TotalSeconds);
            }
            // Closes the recording's status with its total matching time.
            clsLogRadio.WriteStatus(cEstado.PASO_6120, IDRegistro, swSegundo.Elapsed.TotalSeconds, 1, string.Empty);
        }

        /// <summary>
        /// Loads only the versions whose IDs are in the fixed list below, then builds lstSearch the
        /// same way PopularVersiones does.
        /// </summary>
        private void PopularVersionesTemporal()
        {
            List<Int32> lstTempVersiones = new List<Int32>() { 44147, 44150, 44339, 44340, 44408, 44409, 44410, 44411, 44636,44715, 41269, 41604, 41606, 42080, 42702 };

            Stopwatch swMemoria = new Stopwatch();
            swMemoria.Start();


            // The old list is cleared and replaced, so only the new set stays in
            // lstHuellasVersiones.
            if (lstHuellasVersiones != null) lstHuellasVersiones.Clear();
            lstHuellasVersiones = new List<clsTMPHuellas>();
            List<Tuple<int, FileInfo>> ActualVersiones = new List<Tuple<Int32, FileInfo>>();
            string samplesPath = Path.Combine(clsVariables.strDirHuellasVersiones, IDPais.ToString());
            //Obtenemos las Versiones
            foreach (var file in Directory.GetFiles(samplesPath))
            {
                FileInfo fi = new FileInfo(file);
                Int32 IDVersion = 0;
                // Files whose name, without ".txt", is not an integer are ignored.
                if (Int32.TryParse(fi.Name.Replace(".txt", string.Empty), out IDVersion))
                {
                    Int32 encontrado = lstTempVersiones.Where(o => o == IDVersion).FirstOrDefault();
                    // FirstOrDefault returns 0 when the ID is not in the list, so only positive
                    // listed IDs are kept.
                    if (encontrado > 0) ActualVersiones.Add(Tuple.Create(IDVersion, fi));

                }
            }

            //cargamos cada una de ellas...
            Int32 j1 = 0;
            foreach (var t in ActualVersiones)
            {
                j1++;

                String[] hashes = File.ReadAllLines(t.Item2.FullName);

                //primero las cargamos a memoria... 
                //Cada linea es un Hash
                foreach (string line in hashes)
                {
                    var tmp = line.Split(',');
                    clsTMPHuellas huella = new clsTMPHuellas
                    {
                        IDVersion = t.Item1,
                        Huella = tmp[0],
                        Offset = Convert.ToInt32(tmp[1])
                    };
                    lstHuellasVersiones.Add(huella);
                }
            }
            //cerramos y mostramos las velocidades
            Console.WriteLine(string.Empty);
            // After this message the flat list is grouped by hash prefix. ToLookup returns a
            // Lookup instance, which the cast relies on.
            Console.WriteLine("Terminado con la carga de Huellas, son {0}, en {1} segundos ", lstHuellasVersiones.Count, swMemoria.Elapsed.TotalSeconds.ToString("N2"));

            //ahora vamos a crear un nuevo diccionario que se pueda consultar
            Console.WriteLine("Vamos a crear un lookup...");
            //pasamos la coleccion de huellas a una coleccion que no permite repetidos clave y cada fila guarda el hash  bla
            swMemoria.Restart();
            //Creamos el lookup...
            lstSearch = (Lookup<string, clsTMPHuellas>)lstHuellasVersiones.ToLookup(o => o.Huella.Substring(0, 6), o => o);
            Console.WriteLine("Terminado con la carga del Lookup en {0} segundos, Tenemos {1} grupos", swMemoria.Elapsed.TotalSeconds, lstSearch.Count);

        }

        /// <summary>
        /// Loads one slice of versions for the country, sorted by descending ID. For example, Grupo
        /// 2 with TamanoGrupo 200 skips 400 and takes IDs ranked 401 to 600. A slice past the end
        /// loads nothing and leaves lstSearch empty.
        /// </summary>
        private void PopularVersiones(Int32 Grupo, Int32 TamanoGrupo)
        {
            Int32 Desde = Grupo * TamanoGrupo;
            Int32 Hasta = (Grupo + 1) * TamanoGrupo;

            Stopwatch swMemoria = new Stopwatch();
            swMemoria.Start();


            if (lstHuellasVersiones != null) lstHuellasVersiones.Clear();
            lstHuellasVersiones = new List<clsTMPHuellas>();
            List<Tuple<int, FileInfo>> ActualVersiones = new List<Tuple<Int32, FileInfo>>();
            // Version fingerprint files sit in one folder per country, named by IDVersion.
            string samplesPath = Path.Combine(clsVariables.strDirHuellasVersiones, IDPais.ToString());
            //Obtenemos las Versiones
            foreach (var file in Directory.GetFiles(samplesPath))
            {
                FileInfo fi = new FileInfo(file);
                Int32 IDVersion = 0;
                if (Int32.TryParse(fi.Name.Replace(".txt", string.Empty), out IDVersion))
                {
                    ActualVersiones.Add(Tuple.Create(IDVersion, fi));
                }
            }

            //cargamos cada una de ellas...
            Int32 j1 = 0;
            // Sorting happens before Skip and Take, so group numbers always map to the same ID
            // ranges while the folder is unchanged.
            foreach (var t in ActualVersiones.OrderByDescending(o => o.Item1).Skip(Desde).Take(TamanoGrupo))
            {
                j1++;
                Console.Write("\rCargando {0} a memoria -- {1} de {2}", t.Item1, j1, TamanoGrupo);

                String[] hashes = File.ReadAllLines(t.Item2.FullName);

                //primero las cargamos a memoria... 
                //Cada linea es un Hash
                foreach (string line in hashes)
                {
                    // Each line must be "hash,offset". A line without a comma or with a
                    // non-integer offset throws here and ends the load.
                    var tmp = line.Split(',');
                    clsTMPHuellas huella = new clsTMPHuellas
                    {
                        IDVersion = t.Item1,
                        Huella = tmp[0],
                        Offset = Convert.ToInt32(tmp[1])
                    };
                    lstHuellasVersiones.Add(huella);
                }
            }
            //cerramos y mostramos las velocidades
            Console.WriteLine(string.Empty);
            Console.WriteLine("Terminado con la carga de Huellas, son {0}, en {1} segundos ", lstHuellasVersiones.Count, swMemoria.Elapsed.TotalSeconds.ToString("N2"));

            //ahora vamos a crear un nuevo diccionario que se pueda consultar
            Console.WriteLine("Vamos a crear un lookup...");
            //pasamos la coleccion de huellas a una coleccion que no permite repetidos clave y cada fila guarda el hash  bla
            swMemoria.Restart();
            //Creamos el lookup...
            lstSearch = (Lookup<string, clsTMPHuellas>)lstHuellasVersiones.ToLookup(o => o.Huella.Substring(0, 6), o => o);
            // The group count printed is the number of distinct six-character prefixes, not the
            // number of hashes.
            Console.WriteLine("Terminado con la carga del Lookup en {0} segundos, Tenemos {1} grupos", swMemoria.Elapsed.TotalSeconds, lstSearch.Count);

        }

        /// <summary>
        /// Counts the completed 6120 status rows of one recording over all dates. Any exception
        /// returns 0, the same as never processed.
        /// </summary>
        private Int32 VecesProcesado(UInt64 IDRegistro)
        {
            try
            {
                // Count(*) yields one number, so the Order By has no effect on the result.
                string querySQL = $"Select Count(*) From tbl_status Where IDRegistro={IDRegistro} and Paso=6120 and Tipo=1 Order By ID Desc ";
                double retorno = clsUtilidades.ExecuteSQL_ScalarConn(querySQL, strConnNube);
                return Convert.ToInt32(retorno);
            }
            catch (Exception)
            {
                return 0;
            }

        }

        /// <summary>
        /// Returns, for each recording, the number of completed 6120 status rows within the day. On
        /// any exception it returns an empty list, so every recording is then treated as first
        /// time.
        /// </summary>
        private List<Tuple<UInt64, Int32>> get_Procesados(DateTime FechaEvaluar)
        {
            List<Tuple<UInt64, Int32>> lstResult = new List<Tuple<UInt64, Int32>>();
            try
            {
                // Between is inclusive, so a row stamped exactly at midnight of the next day is
                // counted too.
                string querySQL = $"Select IDRegistro, Count(*)  From tbl_status Where FechaHora Between '{FechaEvaluar.Date.ToString("yyyy-MM-dd")}' and '{FechaEvaluar.Date.AddDays(1).ToString("yyyy-MM-dd")}'  and Tipo=1 and Paso = 6120 Group By IDRegistro Order By IDRegistro Desc ";
                var tmp = clsUtilidades.get_DataTableSQLConn(querySQL, strConnNube);
                foreach (DataRow fila in tmp.Rows)
                {
                    // Column 0 is IDRegistro and column 1 is the count, both converted by
                    // position.
                    lstResult.Add(Tuple.Create(Convert.ToUInt64(fila[0]), Convert.ToInt32(fila[1])));
                }
            }
            catch (Exception)
            {
                //No hacemos nada
            }
            return lstResult;
        }

        /// <summary>
        /// Standalone timing routine. It loads the 300 highest-numbered versions of the country
        /// into a local lookup, then times the search of one fixed second file's hashes against it.
        /// Results are only printed; no instance fields are touched.
        /// </summary>
        public static void PopularHuellasVersiones(int IDPais)
        {
            int UltimasVersiones = 300;
            Stopwatch swMemoria = new Stopwatch();
            swMemoria.Start();

            List<clsTMPHuellas> lstHuellasVersiones = new List<clsTMPHuellas>();
            List<Tuple<int, FileInfo>> ActualVersiones = new List<Tuple<Int32, FileInfo>>();
            string samplesPath = Path.Combine(clsVariables.strDirHuellasVersiones, IDPais.ToString());
            //Obtenemos las Versiones
            foreach (var file in Directory.GetFiles(samplesPath))
            {
                FileInfo fi = new FileInfo(file);
                Int32 IDVersion = 0;
                if (Int32.TryParse(fi.Name.Replace(".txt", string.Empty), out IDVersion))
                {
                    ActualVersiones.Add(Tuple.Create(IDVersion, fi));
                }
            }

            //cargamos cada una de ellas...
            Int32 j1 = 0;
            // Take(300) after the descending sort keeps the newest IDs; with fewer files, all of
            // them are loaded.
            foreach (var t in ActualVersiones.OrderByDescending(o => o.Item1).Take(UltimasVersiones))
            {
                j1++;
                Console.Write("\rCargando {0} a memoria -- {1} de {2}", t.Item1, j1, UltimasVersiones);
                String[] hashes = File.ReadAllLines(t.Item2.FullName);

                //primero las cargamos a memoria... 
                //Cada linea es un Hash
                foreach (string line in hashes)
                {
                    var tmp = line.Split(',');
                    clsTMPHuellas huella = new clsTMPHuellas
                    {
                        IDVersion = t.Item1,
                        Huella = tmp[0],
                        Offset = Convert.ToInt32(tmp[1])
                    };
                    lstHuellasVersiones.Add(huella);
                }
            }
            //cerramos y mostramos las velocidades
            Console.WriteLine("Terminado con la carga de Huellas, son {0}, en {1} segundos ", lstHuellasVersiones.Count, swMemoria.Elapsed.TotalSeconds.ToString("N2"));

            //ahora vamos a crear un nuevo diccionario que se pueda consultar
            Console.WriteLine("Vamos a crear un lookup...");
            //pasamos la coleccion de huellas a una coleccion que no permite repetidos clave y cada fila guarda el hash  bla
            swMemoria.Restart();
            //Creamos el lookup...
            Lookup<string, clsTMPHuellas> lstSearch = (Lookup<string, clsTMPHuellas>)lstHuellasVersiones.ToLookup(o => o.Huella.Substring(0, 6), o => o);
            Console.WriteLine("Terminado con la carga del Lookup en {0} segundos, Tenemos {1} grupos", swMemoria.Elapsed.TotalSeconds, lstSearch.Count);

            Console.WriteLine("Veamos las velocidades con archivos locales.../home/sarv/SERVER_SARV_MONO/Huellas_Programacion/503170890600149");

            //cargamos los hashes de programcion en memoria 
            string strCarpeta = "/home/sarv/SERVER_SARV_MONO/Huellas_Programacion/503170890600149";

            // Only the hash column of this file is kept; its offsets are not needed for counting
            // candidates.
            IEnumerable<string> hashes_prog = File.ReadLines(strCarpeta + "/503170890600149_110.txt");
            List<string> lstHuellasProgramacion = new List<string>();
            foreach (string line in hashes_prog)
            {
                var tmp = line.Split(',');
                lstHuellasProgramacion.Add(tmp[0]);
            }

            //Ya tenemos las huellas de programacion... En memoria...vamos a ejecutarlas... uno x uno y ver su velocidad de cada iteracion
            Console.WriteLine("Vamos a ejecutar el cruce..., son {0} vs {1}", lstHuellasProgramacion.Count, lstHuellasVersiones.Count);

            swMemoria.Restart();
            int TotalEncontrados = 0;

            // Uses the same prefix-then-exact search as ProcesarItem, so the timing reflects the
            // real lookup cost.
            for (int i = 0; i < lstHuellasProgramacion.Count; i++)
            {
                var tmpSearch = lstHuellasProgramacion[i].Substring(0, 6);

                IEnumerable<clsTMPHuellas> tmp = lstSearch[tmpSearch];
               
                List<clsTMPHuellas> Encontrados = tmp.Where(o => o.Huella == lstHuellasProgramacion[i]).ToList();
                TotalEncontrados += Encontrados.Count;
            }

            // TotalEncontrados counts every hash match, including several versions sharing one
            // hash, not distinct versions.
            Console.WriteLine("Hay {0} posibles... en {1} segundos", TotalEncontrados, swMemoria.Elapsed.TotalSeconds);
            swMemoria.Restart();

            Console.WriteLine("Finalizado");

        }

    }

    /// <summary>
    /// One hash line of a version file: the version it belongs to, the hash text and its offset in
    /// frames. Recording hashes are kept in a dictionary instead.
    /// </summary>
    class clsTMPHuellas
    {
        public clsTMPHuellas()
        {

        }

        public Int32 IDVersion { get; set; }
        public String Huella { get; set; }
        /// <summary>
        /// Frame position of the hash within the version; ProcesarItem subtracts the recording
        /// offset from it to vote.
        /// </summary>
        public Int32 Offset { get; set; }
    }
}
