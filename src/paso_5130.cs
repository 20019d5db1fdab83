/*
 * Matches hashes stored for recorded broadcasts against hashes of known versions by counting how
 * often one version shows the same offset difference, and writes each winning match into
 * tbl_matcher on a second server. Start keeps picking an unreviewed recording from the local
 * database and passes it to ProcesarIDRegistroDB. That method does the pairing and counting in SQL
 * temporary tables, keeps the strongest row per second and inserts them. Start then marks all of
 * the recording's rows reviewed. ProcesarIDRegistro and the Obsolete pair do the same vote in C#
 * one second at a time, and the two Compare overloads return per-second results for a single
 * version instead of storing them.
 */
using libsarvmono;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Data;
using System.Text;

#pragma warning disable 0642
#pragma warning disable 219
#pragma warning disable 168
namespace caldatec
{
    /// <summary>
    /// Each instance is tied to one IDPais and one pair of servers. Every method reloads what it
    /// needs from the database on each call, so RegistrosProcesados is the only state that carries
    /// over between recordings.
    /// </summary>
    public class paso_5130
    {
        /// <summary>
        /// Connection to ServerDB, used for every read of tbl_programacion and the hash tables and
        /// for the Revision updates.
        /// </summary>
        string strConnLocal;
        /// <summary>
        /// Country filter used when choosing recordings and written into every tbl_matcher row.
        /// ProcesarIDRegistroDB and the static Compare take the country for their hash join from
        /// the recording instead.
        /// </summary>
        int IDPais;
        /// <summary>
        /// Used only to build strConnLocal.
        /// </summary>
        string ServerDB;

        /// <summary>
        /// Connection to the server passed as _ServerHuellasVersiones; only the tbl_matcher inserts
        /// go here, so the source rows and the matches can sit on different servers.
        /// </summary>
        string strConnNube;
        /// <summary>
        /// Counts recordings picked by Start and Start_Old over the life of the instance; it is
        /// only reported in the final log line.
        /// </summary>
        int RegistrosProcesados;
        /// <summary>
        /// Only builds the two connection strings with their embedded credentials; nothing is
        /// opened until a method runs a query.
        /// </summary>
        public paso_5130(int _IDPais,string _ServerDB, string _ServerHuellasVersiones)
        {           
            ServerDB = _ServerDB;
            strConnLocal = "server=" + ServerDB + ";uid=quasario;pwd=DB_PASSWORD;database=db_sarv_radio;";

            strConnNube = "server=" + _ServerHuellasVersiones + ";uid=sa;pwd=CLOUD_DB_PASSWORD;database=db_sarv_radio;";
            IDPais = _IDPais;
        }
        /// <summary>
        /// Picks one unreviewed recording out of the first ten by IDRegistro from the last 30 days,
        /// matches it and marks it reviewed, then picks again; it stops when none is left.
        /// </summary>
        public void Start()
        {
            // The loop ends only when the selection comes back empty. That depends on each pass
            // setting Revision=1 for the recording it took; an exception during processing leaves
            // the loop with that recording still unreviewed.
            while (true)
            {
                clsLogRadio.WriteLog(5130, "Inicio Matcher 5130 ");
                // Only recordings not yet marked as reviewed are picked.
                string strSql = " Select IDRegistro, Sum(Revision) from tbl_programacion " +
                                            "Where IDPais=" + IDPais + " and Stamp>'" + DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd") + "' " +
                                            "Group By IDRegistro Having Sum(Revision)=0 Order By IDRegistro Limit 10";
                // Sum(Revision)=0 means no second of the recording has Revision 1, so a recording
                // partly marked by ProcesarIDRegistro is not picked here.
                DataTable dtbl = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);

                // No candidates left means the work is done: the run count is logged and the
                // method returns.
                if (dtbl.Rows.Count == 0)
                {
                    clsLogRadio.WriteLog(5130, string.Format("Finalizado Matcher: {0} IDRegistrosProcesados", RegistrosProcesados));
                    Console.WriteLine("Terminado!!!"); return;
                }
                // Next returns 0 to Count-1, so with 10 rows any of the ten lowest IDRegistro
                // values can be taken; index 7 picks the eighth.
                int Aleatorio = new Random().Next(dtbl.Rows.Count);
                RegistrosProcesados++;
                ulong IDRegistro = Convert.ToUInt64(dtbl.Rows[Aleatorio][0]);
                Console.Write("Vamos a procesar el registro {0}", IDRegistro);
                // The same 5132 entry is written before and after processing, so a recording with
                // only the first entry in the log stopped during processing.
                clsLogRadio.WriteLog(5132, IDRegistro.ToString());
                // Matches are found and sent to strConnNube before the recording is marked; if
                // this call throws, the update below is not reached.
                ProcesarIDRegistroDB(IDRegistro);
                // Marks every row of the recording reviewed even when nothing was inserted, so the
                // next pass moves on to another recording.
                using (var conn = new MySqlConnection(strConnLocal))
                {
                    var comm = new MySqlCommand("Update tbl_programacion Set Revision=1 Where IDRegistro=@IDRegistro", conn);
                    comm.Parameters.AddWithValue("@IDRegistro", IDRegistro);
                    conn.Open();
                    comm.ExecuteNonQuery();
                }
                clsLogRadio.WriteLog(5132, IDRegistro.ToString());
            }

        }

        /// <summary>
        /// Per-second matcher. For each row it finds the version hashes shared with that second,
        /// votes on offset differences in memory and inserts the winning version when it has more
        /// than 10 votes. It marks each row reviewed by its ID after that row's pass. When one
        /// second takes over 20 seconds in all, it writes that second's timings to a log file.
        /// </summary>
        public void ProcesarIDRegistro(ulong IDRegistro)
        {
            List<string> lstMsg = new List<string>();
            // Watch measures the whole call for the final console line; Watch2 is restarted after
            // each stage, so each reading is the time of that stage alone.
            Stopwatch Watch = new Stopwatch();
            Watch.Start();

            Stopwatch Watch2 = new Stopwatch();
            Watch2.Start();

            // Sum of the stage times for the current row; reset at the top of each row and
            // compared against 20 seconds.
            double Idle = 0;
            // These constants are used only to turn an offset difference into seconds: one offset
            // step is 4096/44100*0.5 ≈ 0.04644 s.
            int SampleRate = 44100, PointsPerFFT = 4096;
            double HashesPerSecond = 0.5;
            int MinimunConfidence = 20;

            // Rows come ordered by Segundo; the ID column is kept so each second can be marked
            // reviewed on its own.
            string strSql = "Select IDRegistro,Segundo, ID From tbl_programacion Where IDPais="+IDPais+" and IDRegistro=" + IDRegistro + " Order By IDRegistro, Segundo";
            DataTable dtbl = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
            Console.WriteLine(" son {0}", dtbl.Rows.Count);
            lstMsg.Add(string.Format("Recoleccion de registros a revisar {0:N2}",Watch2.Elapsed.TotalSeconds));Watch2.Restart();
            clsLogRadio.WriteLog(5130, "Vamos a procesar " + IDRegistro + "que tiene " + dtbl.Rows.Count + " registros con segundos");
            int Ix = 0;
            foreach (DataRow dr in dtbl.Rows)
            {
                Idle = 0;
                // Recreated per row so a slow-second dump holds only that second's stage messages.
                lstMsg = new List<string>();

                // When HayInternet reports no connection, the row is skipped without being marked
                // and Ix is not advanced, so it stays unreviewed for a later run.
                if (!clsUtilidades.HayInternet()) continue;
                int Segundo = Convert.ToInt32(dr[1]);
                Ix++;
                Console.Write("\rProcesando IDRegistro {0}, Segundo {1}...", dr[0], dr[1]);

                // Returns every current (Vigente=1) version hash of this country whose value also
                // occurs in this second, with the version's own offset; Hex turns the hash into
                // text so it can be looked up in Dic.
                strSql = string.Format(" Select IDVersion, Hex(hash), offset From db_sarv_radio.tbl_hash_versiones where IDPais={0}  and Vigente=1 and hash In (Select hash from tbl_hash_programacion Where IDRegistro={1} and Segundo={2})", IDPais, dr[0], dr[1]);
                // strSql is reused for later statements, so the match query text is kept here for
                // the slow-second dump.
                string strSql2 = strSql;
                DataTable dtMatches = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);

                Idle += Watch2.Elapsed.TotalSeconds; lstMsg.Add(string.Format(Ix+" Matcher A: {0:N2} con {1} filas ", Watch2.Elapsed.TotalSeconds, dtMatches.Rows.Count)); Watch2.Restart();

                //Barro todas las versiones
                if (dtMatches.Rows.Count > 0)
                {
                    // Loads this second's own hashes and offsets, to pair with the version hashes
                    // by value.
                    strSql = string.Format("Select Hex(hash), offset from tbl_hash_programacion Where IDRegistro={0} and Segundo={1}", dr[0], dr[1]);
                    DataTable dtbl2 = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
                    Dictionary<string,int> Dic = new Dictionary<string,int>();
                    foreach (DataRow dr2 in dtbl2.Rows)
                    {
                        // Keys are upper-cased hex so they compare equal to the Hex() text in
                        // dtMatches. If a hash occurs twice in the second, Add throws, the
                        // exception is swallowed, and the first offset is kept.
                        try{Dic.Add(dr2[0].ToString().ToUpper(),Convert.ToInt32(dr2[1]));}catch(Exception){}
                    }                  

                    //Organizar lo primero, creando diferencias entre los hashes de la bd con los hashes sacados de a programacion
                    List<Tuple<int, int>> lstDiferencia = new List<Tuple<int, int>>();
                    foreach (DataRow drs in dtMatches.Rows)
                    {
                        // Diff is the version offset minus this second's offset for the same hash,
                        // and a real match repeats one Diff across many hashes. For example,
                        // version offsets 500 and 520 against recording offsets 300 and 320 both
                        // give 200. Every matched hash is in Dic because both queries read the
                        // same IDRegistro and Segundo.
                        lstDiferencia.Add(Tuple.Create(Convert.ToInt32((drs[0])), Convert.ToInt32(drs[2]) - Dic[drs[1].ToString().ToUpper()]));
                    }
                    // Votes are keyed by Diff first and then IDVersion, so two versions that share
                    // a Diff are counted apart.
                    Dictionary<int, Dictionary<int, int>> dicVersiones = new Dictionary<int, Dictionary<int, int>>();
                    int c1 = 0; int Max = 0; int SegundoMax = 0;
                    int Version=0;
                    foreach (Tuple<int,int> tp in lstDiferencia)
                    {
                        int IDVersion = tp.Item1;
                        int Offset = tp.Item2;
                        Dictionary<int, int> DicTmp;
                        if (!dicVersiones.TryGetValue(Offset, out DicTmp))
                            dicVersiones[Offset] = new Dictionary<int, int>();
                        if (!dicVersiones[Offset].TryGetValue(IDVersion, out c1))
                            dicVersiones[Offset][IDVersion] = 1;
                        else
                            dicVersiones[Offset][IDVersion]++;

                        // The maximum is tracked while counting. Because the test is strictly
                        // greater, the pair that first reached the top count keeps it on a tie,
                        // and only one version per second is reported.
                        if (dicVersiones[Offset][IDVersion] > Max)
                        {
                            SegundoMax = Offset;
                            Max = dicVersiones[Offset][IDVersion];
                            Version = IDVersion;
                        }
                    }
                    // The winning (Diff, version) pair needs more than 10 votes; a winner with
                    // exactly 10 is dropped. The vote count is stored as Confidence.
                    if (Max > 10)
                    {
                        // Converts the offset difference to seconds: SegundoMax 100 gives
                        // 100/44100*4096*0.5 ≈ 4.64399 after rounding to five decimals.
                        double PosSec = Math.Round((Convert.ToDouble(SegundoMax) / SampleRate) * PointsPerFFT * HashesPerSecond, 5);
                        // The recording's start time and channel are reread from IDRegistro for
                        // each winning second.
                        clsGrabacion G = clsGrabacion.GetFromIDRegistro(Convert.ToUInt64(dr["IDRegistro"]));                        
                        // FechaHora is the recording start plus Segundo minus PosSec, which is
                        // when the spot would have started, to the second.
                        strSql = string.Format("Insert Into tbl_matcher (IDPais, IDRegistro, FechaHora,Segundo, IDMedio, IDVersion, Confidence, Offset, Posicion) Values" +
                                                    "({0},{1},'{2}',{3},{4},{5},{6},{7},{8})",IDPais, G.IDRegistro, G.HoraInicio.AddSeconds(Segundo).AddSeconds(PosSec * -1).ToString("yyyy-MM-dd HH:mm:ss"),Segundo, G.Canal, Version, Max, SegundoMax, PosSec);
                        // A -1 result from the insert on strConnNube is only logged; the row is
                        // still marked reviewed below.
                        int ires = clsUtilidades.ExecuteSQLConn(strSql, strConnNube);
                        if (ires == -1)
                            clsLogRadio.WriteLog(cEstado.MARCAS_RADIO, "Error en el ingreso de monitoreo " + dr[0].ToString());
                        else
                            Console.WriteLine("Respuesta de comparacion para la version {3}:  Confidence {0},  Offset {1}, Offset-Seg {2}" , Max, SegundoMax, PosSec,Version);                        
                    }
                    Idle += Watch2.Elapsed.TotalSeconds; lstMsg.Add(string.Format(Ix+" Matcher B: {0:N2}", Watch2.Elapsed.TotalSeconds)); Watch2.Restart();
                }
                Idle += Watch2.Elapsed.TotalSeconds; lstMsg.Add(string.Format(Ix + " Matcher B: {0:N2}", Watch2.Elapsed.TotalSeconds)); Watch2.Restart();

                //Se ha revisado ya este registro
                strSql = "Update tbl_programacion Set Revision=1 Where ID="+dr["ID"].ToString();
                // Marks only this row by ID, so an interrupted call leaves the later seconds
                // unreviewed.
                clsUtilidades.ExecuteSQLConn(strSql, strConnLocal);
                Idle += Watch2.Elapsed.TotalSeconds; lstMsg.Add(string.Format(Ix + " Matcher E: {0:N2}", Watch2.Elapsed.TotalSeconds)); Watch2.Restart();
                // The dump holds the stage messages, the match query and the total. Its file name
                // is built from IDRegistro and Segundo, so a later slow run of the same pair
                // overwrites it.
                if (Idle > 20)
                {
                    Console.WriteLine("Tiempo demorado arriba de esperado {0}",Idle);
                    StringBuilder sb = new StringBuilder();
                    foreach (string st in lstMsg)
                    {
                        sb.AppendLine(st);
                        Console.WriteLine(st);

                    }
                    sb.AppendLine(strSql2);
                    sb.AppendLine("Tiempo: "+ Idle);
                    File.WriteAllText(Path.Combine(clsVariables.strDirLogs,"Log5130_"+ IDRegistro + "_" + Segundo+".txt"), sb.ToString());
                }
            } // Acabe el segundo
            Console.WriteLine("Todo realizado en {0}",Watch.Elapsed.TotalSeconds);
        }
        /// <summary>
        /// Set-based matcher used by Start. One batch of SQL builds the Diff votes for all seconds
        /// of the recording at once; C# then keeps the single highest-confidence row per second and
        /// inserts them all in one statement. It does not touch Revision; Start does the marking
        /// afterwards.
        /// </summary>
        public void ProcesarIDRegistroDB(ulong IDRegistro)
        {
            // The recording supplies the join's country, the centre of the time window, and the
            // start time and channel written into each row.
            clsGrabacion Grabacion = clsGrabacion.GetFromIDRegistro(IDRegistro);
            
            List<string> lstMsg = new List<string>();
            Stopwatch Watch = new Stopwatch();
            Watch.Start();
            double Idle = 0;
            int SampleRate = 44100;
            int PointsPerFFT = 4096;
            double HashesPerSecond = 0.5;
            int MinimunConfidence = 20;
            // Table names include IDRegistro so runs on different recordings never share a name.
            // The DROP IF EXISTS statements at the head of the batch keep the CREATE statements
            // from failing on leftovers in the same session.
            string tmp1 = "tmp1_" + IDRegistro, tmp2 = "tmp2_" + IDRegistro, tmp3 = "tmp3_" + IDRegistro;
            string sqlStr = string.Empty;
            // With MinConfidence 12, a (second, Diff, version) group needs at least 13 matching
            // hashes to reach tmp3.
            int MinConfidence = 12;

            Console.WriteLine("Revisando {0} por favor espere..",IDRegistro);
            // Limits the join to rows whose FechaHora falls within one hour on either side of the
            // recording start; a start of 10:30:00 gives 09:30:00 to 11:30:00.
            string WhereCampos = string.Format(" FechaHora Between '{0}' and '{1}'", Grabacion.HoraInicio.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"), Grabacion.HoraInicio.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"));
            sqlStr += "DROP TABLE IF EXISTS `" + tmp1 + "`;"+
                      "DROP TABLE IF EXISTS `" + tmp2 + "`;"+
                      "DROP TABLE IF EXISTS `" + tmp3 + "`;";

            // tmp1 pairs each version hash with each recording hash of equal value and keeps the
            // recording second and Diff = version offset minus recording offset.
            sqlStr += "Create Temporary table "+tmp1+" Select IDVersion,Hex(V.hash), P.Segundo, (V.Offset - P.offset) as Diff From tbl_hash_versiones as V " +
                        "inner join tbl_hash_programacion as P on V.hash = P.hash  " +
                        "Where V.IDPais=" + Grabacion.IDPais + " and P.IDRegistro =" + IDRegistro + " and "+ WhereCampos + ";";

            // tmp2 counts hashes per (IDVersion, Diff, Segundo); a high Cuenta means many hashes
            // of one version line up at the same offset within that second.
            sqlStr += "Create Temporary table "+tmp2+" Select IDVersion, Diff, Segundo, Count(*) as Cuenta From " + tmp1 + " Group By IDVersion, Diff, Segundo " +
                        "Order By Segundo, Count(*) DESC;";

            // tmp2 already has one row per group, so Max(Cuenta) here equals Cuenta and the HAVING
            // only applies the threshold. The final SELECT is the only statement that returns
            // rows, and the drops after it remove the three tables.
            sqlStr += "create temporary table "+tmp3+" Select Segundo, Diff as Offset, IDVersion, Max(Cuenta) as Confidence From " + tmp2 + " Group By Segundo, Diff, IDVersion Having Max(Cuenta)>" + MinConfidence + " Order By Segundo;" +
                      "Select Segundo, Offset, IDVersion, Max(Confidence) as Confidence from "+tmp3+" Group By Segundo, Offset, IDVersion Order By Segundo;" +
                      "Drop Table "+tmp1+"; Drop Table "+tmp2+";Drop Table "+tmp3+";";


            // The whole batch is sent as one command string, so the temporary tables built by the
            // earlier statements are still there for the SELECT.
            DataTable dtblMatches = clsUtilidades.get_DataTableSQLConn(sqlStr, strConnLocal);

            Console.WriteLine("{0} datos recopilados en {1} segundos, procedemos a filtrar", dtblMatches.Rows.Count, Watch.Elapsed.TotalSeconds);
            // Several (Diff, version) rows can pass the threshold for the same second, so
            // candidates are grouped by second.
            var qry = from r in dtblMatches.AsEnumerable()
                      group r by r.Field<int>("Segundo");
            int Registros = 0;
            //IDPais, IDRegistro, FechaHora,Segundo, IDMedio, IDVersion, Confidence, Offset, Posicion
            string strSql = "Insert Into tbl_matcher (IDPais, IDRegistro, FechaHora,Segundo, IDMedio, IDVersion, Confidence, Offset, Posicion) Values";
            List<string> lstSql = new List<string>();
            foreach (var x in qry)
            {
                // Sorting by Confidence descending and breaking after the first row keeps the
                // strongest candidate per second; OrderByDescending is stable, so ties keep the
                // SELECT's order. Confidence and Offset are read as long and Segundo and IDVersion
                // as int; Field<T> throws if the column types differ.
                foreach (DataRow dr in x.OrderByDescending(o=>o.Field<long>("Confidence")))
                {
                    Registros++;
                    // Same conversion as above; offset -50 gives -2.32200, which moves FechaHora
                    // 2.322 s later than start plus Segundo.
                    double PosSec = Math.Round((Convert.ToDouble(dr.Field<long>("offset")) / SampleRate) * PointsPerFFT * HashesPerSecond, 5);
                    // Each row becomes one VALUES tuple. Its date is start plus Segundo minus
                    // PosSec, and the format cuts it to whole seconds.
                    string strSql2 = string.Format("({0},{1},'{2}',{3},{4},{5},{6},{7},{8})", IDPais,
                                                                                            Grabacion.IDRegistro,
                                                                                            Grabacion.HoraInicio.AddSeconds(dr.Field<int>("Segundo")).AddSeconds(PosSec * -1).ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                            dr.Field<int>("Segundo"),
                                                                                            Grabacion.Canal,
                                                                                            dr.Field<int>("IDVersion"),
                                                                                            dr.Field<long>("Confidence"),
                                                                                            dr.Field<long>("Offset"),
                                                                                            PosSec);
                    lstSql.Add(strSql2);
                                                        
                    Console.WriteLine("Respuesta de comparacion para la version {3}:  Confidence {0},  Offset {1}, Offset-Seg {2}", dr.Field<long>("Confidence"), dr.Field<long>("Offset"), PosSec, dr.Field<int>("IDVersion"));
                    break;
                }
            }
            // All tuples are joined into one INSERT statement, so a single bad row fails the whole
            // batch.
            strSql += string.Join(",", lstSql);
            // With no candidates the insert is skipped and ires stays 0, which prints as zero rows
            // entered instead of logging an error.
            int ires = lstSql.Count > 0 ? clsUtilidades.ExecuteSQLConn(strSql, strConnNube) : 0;
            if (ires == -1)
                clsLogRadio.WriteLog(cEstado.MARCAS_RADIO, "Error en el ingreso de monitoreo " + IDRegistro.ToString());
            else
                Console.WriteLine("{0} registros ingresados", ires);
            
            // Registros counts the tuples built, at most one per second.
            Console.WriteLine("\n\n\n\n\n{0} registros ingresados . Todo el proceso realizado en {1} segundos\n\n\n\n\n",Registros,Watch.Elapsed.TotalSeconds);
                        
        }

        /// <summary>
        /// Runs one pass of Start's selection with the older per-second matcher and then calls
        /// Start. That means only the first recording goes through ProcesarIDRegistro_Old; the rest
        /// use ProcesarIDRegistroDB in Start's loop.
        /// </summary>
        [Obsolete]
        public void Start_Old()
        {
            int SampleRate = 44100, PointsPerFFT = 4096;
            double HashesPerSecond = 0.5;
            int MinimunConfidence = 20;
            clsLogRadio.WriteLog(5130, "Inicio Matcher 5130 ");
            string strSql = " Select IDRegistro, Sum(Revision) from tbl_programacion " +
                            "Where IDPais="+IDPais+" and Stamp>'"+ DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd")+"' " +
                            "Group By IDRegistro Having Sum(Revision)=0 Order By IDRegistro Limit 10";
            DataTable dtbl = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
            
            if (dtbl.Rows.Count == 0)
            {
                clsLogRadio.WriteLog(5130, string.Format("Finalizado Matcher: {0} IDRegistrosProcesados", RegistrosProcesados));
                Console.WriteLine("Terminado!!!");return;
            }
            int Aleatorio = new Random().Next(dtbl.Rows.Count);
            RegistrosProcesados++;
            ulong IDRegistro = Convert.ToUInt64(dtbl.Rows[Aleatorio][0]);
            Console.Write("Vamos a procesar el registro {0}",IDRegistro);
            clsLogRadio.WriteLog(5132,IDRegistro.ToString());
            ProcesarIDRegistro_Old(IDRegistro);
            clsLogRadio.WriteLog(5132,IDRegistro.ToString());
            // Start marks the recordings it takes itself; this method sets no Revision for the
            // recording it processed here.
            Start();
        }

        /// <summary>
        /// Older per-second matcher. It votes separately for each distinct version in a second, so
        /// one second can produce several inserts, and it writes FechaHora only to the minute.
        /// Timing messages gather across all rows and are written once at the end.
        /// </summary>
        [Obsolete]
        public void ProcesarIDRegistro_Old(ulong IDRegistro)
        {
            List<string> lstMsg = new List<string>();
            Stopwatch Watch = new Stopwatch();
            Watch.Start();
            int SampleRate = 44100, PointsPerFFT = 4096;
            double HashesPerSecond = 0.5;
            int MinimunConfidence = 20;
            
            double Idle = 0;
            string strSql = "Select IDRegistro,Segundo, ID From tbl_programacion Where IDPais=" + IDPais + " and IDRegistro=" + IDRegistro + " Order By IDRegistro, Segundo";
            DataTable dtbl = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
            Console.WriteLine(" son {0}", dtbl.Rows.Count);
            lstMsg.Add(string.Format("Recoleccion de registros a revisar {0:N2}", Watch.Elapsed.TotalSeconds)); Watch.Restart();
            clsLogRadio.WriteLog(5130,"Vamos a procesar " + IDRegistro + "que tiene " + dtbl.Rows.Count + " registros con segundos");
            int Ix = 0;
            foreach (DataRow dr in dtbl.Rows)
            {
                ulong IDRegistro2 = Convert.ToUInt64(dr[0]);
                int Segundo = Convert.ToInt32(dr[1]);
                // Only the row with Segundo 1690 goes on; every other row is skipped and left
                // unreviewed.
                if (Segundo != 1690) continue;
                if (!clsUtilidades.HayInternet()) continue;
                int Segundo2 = Convert.ToInt32(dr[1]);
                Ix++;
                Console.Write("\rProcesando IDRegistro {0}, Segundo {1}...", dr[0], dr[1]);

                strSql = string.Format(" Select IDVersion, Hex(hash), offset From db_sarv_radio.tbl_hash_versiones where IDPais={0}  and Vigente=1 and hash In (Select hash from tbl_hash_programacion Where IDRegistro={1} and Segundo={2})", IDPais,dr[0],dr[1]);
                DataTable dtMatches = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);

                Idle += Watch.Elapsed.TotalSeconds; lstMsg.Add(string.Format(Ix + " Matcher A: {0:N2}", Watch.Elapsed.TotalSeconds)); Watch.Restart();

                //Barro todas las versiones
                if (dtMatches.Rows.Count > 0)
                {

                    strSql = string.Format("Select Hex(hash), offset from tbl_hash_programacion Where IDRegistro={0} and Segundo={1}", dr[0], dr[1]);
                    DataTable dtbl2 = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
                    Dictionary<string, int> Dic = new Dictionary<string, int>();
                    foreach (DataRow dr2 in dtbl2.Rows)
                    {
                        try { Dic.Add(dr2[0].ToString().ToUpper(), Convert.ToInt32(dr2[1])); } catch (Exception) { }
                    }
                    Idle += Watch.Elapsed.TotalSeconds; lstMsg.Add(string.Format(Ix + " Matcher B: {0:N2}", Watch.Elapsed.TotalSeconds)); Watch.Restart();
                    //Organizar lo primero, creando diferencias entre los hashes de la bd con los hashes sacados de a programacion
                    //Recojo Versiones Distintas
                    List<int> lstVersionesDistintas = dtMatches.AsEnumerable().Select(
                                                                                     o => o.Field<int>("IDVersion"))
                                                                                     .Distinct()
                                                                                     .ToList();
                    // Watch is restarted after each stage here, so it times single stages rather
                    // than the whole call.
                    Idle += Watch.Elapsed.TotalSeconds; lstMsg.Add(string.Format(Ix + " Matcher C: {0:N2}  -- Numero de Versiones {1}", Watch.Elapsed.TotalSeconds,lstVersionesDistintas.Count)); Watch.Restart();
                    //Recorro cada version para saber cual es la que mas coincidencias tienen.
                    foreach (int IDVersion in lstVersionesDistintas)
                    {
                        List<int> ltmp = new List<int>();
                        // dtMatches is filtered once per version, so the work grows with the
                        // number of versions times the number of matches.
                        foreach (DataRow drs in dtMatches.AsEnumerable().Where(o => o.Field<int>("IDVersion") == IDVersion))
                        {

                            ltmp.Add(Convert.ToInt32(drs[2]) - Dic[drs[1].ToString().ToUpper()]);

                        }
                        //Agrupo en orden descendente las diferencias mas repetidas
                        Dictionary<int, int> dc1 = new Dictionary<int, int>();
                        // Each version has its own counter, so each gets its own winning Diff and
                        // Max.
                        int c1 = 0; int Max = 0; int SegundoMax = 0;
                        foreach (int i in ltmp)
                        {
                            if (dc1.TryGetValue(i, out c1))
                                dc1[i]++;
                            else
                                dc1.Add(i, 1);

                            if (dc1[i] > Max)
                            {
                                SegundoMax = i;
                                Max = dc1[i];
                            }
                        }

                        // Every version above 10 votes gets its own insert, whereas
                        // ProcesarIDRegistro keeps one per second.
                        if (Max > 10)
                        {
                            double PosSec = Math.Round((Convert.ToDouble(SegundoMax) / SampleRate) * PointsPerFFT * HashesPerSecond, 5);
                            clsGrabacion G = clsGrabacion.GetFromIDRegistro(Convert.ToUInt64(dr["IDRegistro"]));                           
                            // The HH:mm format drops seconds, so the stored time is to the minute.
                            strSql = string.Format("Insert Into tbl_matcher (IDPais, IDRegistro, FechaHora,Segundo, IDMedio, IDVersion, Confidence, Offset, Posicion) Values" +
                                                        "({0},{1},'{2}',{3},{4},{5},{6},{7},{8})", IDPais, G.IDRegistro, G.HoraInicio.AddSeconds(Segundo2).AddSeconds(PosSec * -1).ToString("yyyy-MM-dd HH:mm"), Segundo2, G.Canal, IDVersion, Max, SegundoMax, PosSec);
                            int ires = clsUtilidades.ExecuteSQLConn(strSql, strConnNube);
                            if (ires == -1)
                                clsLogRadio.WriteLog(cEstado.MARCAS_RADIO,"Error en el ingreso de monitoreo " + dr[0].ToString());
                            else
                                Console.WriteLine("Respuesta de comparacion para la version {3}:  Confidence {0},  Offset {1}, Offset-Seg {2}", Max, SegundoMax, PosSec, IDVersion);
                        }
                    }
                    Idle += Watch.Elapsed.TotalSeconds; lstMsg.Add(string.Format(Ix + " Matcher D: {0:N2}", Watch.Elapsed.TotalSeconds)); Watch.Restart();
                }
                //Se ha revisado ya este registro
                strSql = "Update tbl_programacion Set Revision=1 Where ID=" + dr["ID"].ToString();
                clsUtilidades.ExecuteSQLConn(strSql, strConnLocal);
                Idle += Watch.Elapsed.TotalSeconds; lstMsg.Add(string.Format(Ix + " Matcher E: {0:N2}", Watch.Elapsed.TotalSeconds)); Watch.Restart();
            } // Acabe el segundo
            StringBuilder sb = new StringBuilder();
            foreach (string st in lstMsg)
                sb.AppendLine(st);
            sb.AppendLine("Tiempo: " + Idle);
            // Always writes to the same fixed path, so each call overwrites the previous timings.
            File.WriteAllText("/home/quasario/Documents/Log2.txt", sb.ToString());
        }
        /// <summary>
        /// Runs the vote for one given version over the seconds of a recording and returns one
        /// tbl_hash_versiones per second from 550 to 900 inclusive, without writing to the
        /// database. No threshold is applied: a second with no shared hashes yields Confidence 0,
        /// Offset 0 and Posicion 0.
        /// </summary>
        public List<tbl_hash_versiones> Compare(int IDVersion, ulong IDRegistro)
        {
            List<tbl_hash_versiones> lsTbl = new List<tbl_hash_versiones>();
            int SampleRate = 44100, PointsPerFFT = 4096;
            double HashesPerSecond = 0.5;
            int MinimunConfidence = 20;
            clsGrabacion Grabacion = clsGrabacion.GetFromIDRegistro(IDRegistro);
            Console.Write("Recuperando IDRegistros a procesar....");
            // This selection reads only IDRegistro; the country filter is applied in the version
            // query below.
            string strSql = "Select IDRegistro,Segundo From tbl_programacion Where IDRegistro=" + IDRegistro+ " Order By Segundo";
            DataTable dtbl = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
            Console.WriteLine(" son {0}", dtbl.Rows.Count);
            foreach (DataRow dr in dtbl.Rows)
            {
                // Seconds outside 550–900 are skipped; both bounds are kept.
                if (Convert.ToInt32(dr[1]) < 550) continue;
                if (Convert.ToInt32(dr[1]) > 900) continue;
                Console.WriteLine("\rProcesando IDRegistro {0}, Segundo {1}...{2}", dr[0], dr[1], Grabacion.HoraInicio.AddSeconds(Convert.ToInt32(dr[1])));
                strSql = string.Format("Select Hex(hash), offset from tbl_hash_programacion Where IDRegistro={0} and Segundo={1}", dr[0], dr[1]);
                DataTable dtbl2 = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
                Dictionary<string, int> Dic = new Dictionary<string, int>();
                foreach (DataRow dr2 in dtbl2.Rows)
                {
                    try { Dic.Add(dr2[0].ToString().ToUpper(), Convert.ToInt32(dr2[1])); } catch (Exception) { }
                }
                // IDVersion is joined into the format string itself, so only that version's hashes
                // are matched.
                strSql = string.Format(" Select IDVersion, Hex(hash), offset From db_sarv_radio.tbl_hash_versiones where IDPais={0}  and Vigente=1 and IDVersion=" + IDVersion + " and hash In (Select hash from tbl_hash_programacion Where IDRegistro={1} and Segundo={2})", IDPais, dr[0], dr[1]);
                DataTable dtVersionesDifusion = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
                List<int> ltmp = new List<int>();
                foreach (DataRow drs in dtVersionesDifusion.Rows)
                {
                    ltmp.Add(Convert.ToInt32(drs[2]) - Dic[drs[1].ToString().ToUpper()]);
                }
                Console.WriteLine("Ya tengo las diferencias son {0}", ltmp.Count);
                Dictionary<int, int> dc1 = new Dictionary<int, int>();
                int c1 = 0; int Max = 0; int SegundoMax = 0;
                foreach (int i in ltmp)
                {
                    if (dc1.TryGetValue(i, out c1))
                        dc1[i]++;
                    else
                        dc1.Add(i, 1);

                    if (dc1[i] > Max)
                    {
                        SegundoMax = i;
                        Max = dc1[i];
                    }
                }

                // Same conversion as in the matchers; Posicion is informational here.
                double PosSec = Math.Round((Convert.ToDouble(SegundoMax) / SampleRate) * PointsPerFFT * HashesPerSecond, 5);

                tbl_hash_versiones tbl = new tbl_hash_versiones();
                tbl.IDMedio = Grabacion.Canal;
                tbl.Confidence = Max;
                // Unlike in the matchers, FechaHora is the start plus Segundo, without subtracting
                // Posicion.
                tbl.FechaHora = Grabacion.HoraInicio.AddSeconds(Convert.ToInt32(dr[1]));
                tbl.IDPais = IDPais;
                tbl.IDVersion = IDVersion;
                tbl.Offset = SegundoMax;
                tbl.Posicion = PosSec;
                tbl.Segundo = Convert.ToInt32(dr[1]);
                Console.WriteLine("Respuesta de comparacion para la version {3} en el segundo {4}:  Confidence {0},  Offset {1}, Offset-Seg {2}", Max, SegundoMax, PosSec, IDVersion,tbl.Segundo);
                lsTbl.Add(tbl);
            }
            return lsTbl;
        }
        /// <summary>
        /// Same computation as the instance Compare, but it builds its own local connection from
        /// ServerDB and takes the country from the recording, so no instance is needed.
        /// </summary>
        public static List<tbl_hash_versiones> Compare(int IDVersion, ulong IDRegistro,string ServerDB)
        {
            // Uses the same local credentials as the constructor; no cloud connection is built
            // because nothing is written.
            string strConnLocal = "server=" + ServerDB + ";uid=quasario;pwd=DB_PASSWORD;database=db_sarv_radio;";
            List<tbl_hash_versiones> lsTbl = new List<tbl_hash_versiones>();
            int SampleRate = 44100, PointsPerFFT = 4096;
            double HashesPerSecond = 0.5;
            int MinimunConfidence = 20;
            clsGrabacion Grabacion = clsGrabacion.GetFromIDRegistro(IDRegistro);
            Console.Write("Recuperando IDRegistros a procesar....");
            string strSql = "Select IDRegistro,Segundo From tbl_programacion Where IDRegistro=" + IDRegistro + " Order By Segundo";
            DataTable dtbl = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
            Console.WriteLine(" son {0}", dtbl.Rows.Count);
            foreach (DataRow dr in dtbl.Rows)
            {
                if (Convert.ToInt32(dr[1]) < 550) continue;
                if (Convert.ToInt32(dr[1]) > 900) continue;
                Console.WriteLine("\rProcesando IDRegistro {0}, Segundo {1}...{2}", dr[0], dr[1], Grabacion.HoraInicio.AddSeconds(Convert.ToInt32(dr[1])));
                strSql = string.Format("Select Hex(hash), offset from tbl_hash_programacion Where IDRegistro={0} and Segundo={1}", dr[0], dr[1]);
                DataTable dtbl2 = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
                Dictionary<string, int> Dic = new Dictionary<string, int>();
                foreach (DataRow dr2 in dtbl2.Rows)
                {
                    try { Dic.Add(dr2[0].ToString().ToUpper(), Convert.ToInt32(dr2[1])); } catch (Exception) { }
                }
                // The recording's IDPais takes the place of the instance field in the version
                // filter.
                strSql = string.Format(" Select IDVersion, Hex(hash), offset From db_sarv_radio.tbl_hash_versiones where IDPais={0}  and Vigente=1 and IDVersion=" + IDVersion + " and hash In (Select hash from tbl_hash_programacion Where IDRegistro={1} and Segundo={2})", Grabacion.IDPais, dr[0], dr[1]);
                DataTable dtVersionesDifusion = clsUtilidades.get_DataTableSQLConn(strSql, strConnLocal);
                List<int> ltmp = new List<int>();
                foreach (DataRow drs in dtVersionesDifusion.Rows)
                {
                    ltmp.Add(Convert.ToInt32(drs[2]) - Dic[drs[1].ToString().ToUpper()]);
                }
                Console.WriteLine("Ya tengo las diferencias son {0}", ltmp.Count);
                Dictionary<int, int> dc1 = new Dictionary<int, int>();
                int c1 = 0; int Max = 0; int SegundoMax = 0;
                foreach (int i in ltmp)
                {
                    if (dc1.TryGetValue(i, out c1))
                        dc1[i]++;
                    else
                        dc1.Add(i, 1);

                    if (dc1[i] > Max)
                    {
                        SegundoMax = i;
                        Max = dc1[i];
                    }
                }

                double PosSec = Math.Round((Convert.ToDouble(SegundoMax) / SampleRate) * PointsPerFFT * HashesPerSecond, 5);

                tbl_hash_versiones tbl = new tbl_hash_versiones();
                tbl.IDMedio = Grabacion.Canal;
                tbl.Confidence = Max;
                tbl.FechaHora = Grabacion.HoraInicio.AddSeconds(Convert.ToInt32(dr[1]));
                // The country comes from the recording, matching the filter used above.
                tbl.IDPais = Grabacion.IDPais;
                tbl.IDVersion = IDVersion;
                tbl.Offset = SegundoMax;
                tbl.Posicion = PosSec;
                tbl.Segundo = Convert.ToInt32(dr[1]);
                Console.WriteLine("Respuesta de comparacion para la version {3} en el segundo {4}:  Confidence {0},  Offset {1}, Offset-Seg {2}", Max, SegundoMax, PosSec, IDVersion, tbl.Segundo);
                lsTbl.Add(tbl);
            }
            return lsTbl;
        }
    }
}
#pragma warning restore 219
#pragma warning restore 168
#pragma warning restore 0642
