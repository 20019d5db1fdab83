/*
 * Matches radio recordings against known version fingerprints for one country and one day, and
 * stores the hits in tbl_matcher on the cloud server. Start lists the recordings (IDRegistro) that
 * have programming rows in the day's window and skips those whose newest cloud status stamp is
 * under four days old. For each remaining recording it writes a status before and after calling
 * ProcesarIDRegistroDB, which does the voting in MySQL temporary tables and keeps the best version
 * per second. ProcesarIDRegistro does the same per second in C# against a Memory copy of the
 * hashes and marks each row revised. Both read the local tbl_hash_versiones_m_ table for IDPais.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace caldatec
{
    /// <summary>
    /// Holds one country, one processing date and two connection strings; RegistrosProcesados
    /// counts the recordings that Start has handled.
    /// </summary>
    public class paso_5140
    {
        /// <summary>
        /// Local database: it holds the programming rows, the hash tables, the temporary tables and
        /// the Revision flag.
        /// </summary>
        string strConnLocal;
        private int IDPais;
        private string ServerDB;
        /// <summary>
        /// Cloud database given as _ServerHuellasVersiones; it receives the tbl_matcher inserts and
        /// holds the tbl_status stamps read by SePuedeProcesar.
        /// </summary>
        string strConnNube;
        int RegistrosProcesados;
        private DateTime FechaProcesar;

        public paso_5140(int _IDPais,string _ServerDB, string _ServerHuellasVersiones,DateTime _FechaProcesar)
        {
            ServerDB = _ServerDB;
            strConnLocal = "server=" + ServerDB + ";uid=quasario;pwd=YOUR_LOCAL_DB_PASSWORD;database=db_sarv_radio;";
            strConnNube = "server=" + _ServerHuellasVersiones + ";uid=sa;pwd=YOUR_CLOUD_DB_PASSWORD;database=db_sarv_radio;";            
            IDPais = _IDPais;
            // This sets a static on clsLogRadio, so later log calls write through the connection
            // of the most recently constructed instance.
            clsLogRadio.strConnLocal = strConnLocal;
            FechaProcesar = _FechaProcesar;
        }

        public void Start()
        {
            clsLogRadio.WriteLog(5130, "Inicio Matcher 5130 ");
            //Primero debemos determinar cuales son los IDRegistros pendientes de procesar.
            var SQL = $" Select IDRegistro from tbl_programacion Where IDPais={IDPais} and FechaHora Between '{FechaProcesar.Date.ToString("yyyy-MM-dd")}' and '{FechaProcesar.Date.AddDays(1).ToString("yyyy-MM-dd")}' Group By IDRegistro Order By IDRegistro";

            // The window runs from midnight of FechaProcesar to midnight of the next day, both
            // ends included by Between, so a row stamped exactly at the next midnight also counts
            // for this day; Group By yields one row per recording.
            var dt = clsUtilidades.get_DataTableSQLConn(SQL, strConnLocal);

            // When the window has no recordings, the log reports the count so far (zero on a fresh
            // instance) and nothing is processed.
            if (dt.Rows.Count == 0)
            {
                clsLogRadio.WriteLog(5130,$"Finalizado Matcher: {RegistrosProcesados} IDRegistrosProcesados");
                
                Console.WriteLine("Ya no hay archivos pendientes de revisar par {0}...Terminado!!!",FechaProcesar.ToString());
                return;
            }
            Console.WriteLine("Vamos a procesar {0} registros", dt.Rows.Count);

            //Paralel.ForEach no puede parsear a UInt64
            foreach (DataRow dr in dt.Rows)
            {
                // IDRegistro values are read as UInt64 to match the parameter type of every method
                // here.
                var IDRegistro = Convert.ToUInt64(dr[0]);
                
                //Buscamos si hay stamp en el servidor remoto
                if (!SePuedeProcesar(IDRegistro))
                {
                    Console.WriteLine("El IDRegistro {0} no se procesa porque ya se hizo ( hace poco!) ", IDRegistro);
                    continue;
                }
                // The recording is loaded here only for its HoraInicio in the console message;
                // ProcesarIDRegistroDB loads it again on its own.
                var gr = clsGrabacion.GetFromIDRegistro(IDRegistro);
                                    
                Console.WriteLine("Vamos a procesar el registro {0} de la Fecha {1}", IDRegistro, gr.HoraInicio.ToString());

                Stopwatch tt = new Stopwatch();
                tt.Start();
                // The two status writes bracket the run: the first carries zero elapsed time and 0
                // as its fourth argument, the second the elapsed seconds and 1; if
                // ProcesarIDRegistroDB throws, only the first is written and the loop ends.
                clsLogRadio.WriteStatus(5140, IDRegistro, 0, 0, string.Empty, null);
                ProcesarIDRegistroDB(IDRegistro);
                clsLogRadio.WriteStatus(5140, IDRegistro, tt.Elapsed.TotalSeconds, 1, string.Empty, null);
                RegistrosProcesados++;
            }
            
            clsLogRadio.WriteLog(5130, "Finalizado Matcher 5130 ");

        }


        /// <summary>
        /// Per-second variant. For every programming row of the recording it looks up matching
        /// hashes in the Memory version table and votes in C# on (offset difference, version)
        /// pairs. It inserts the winner into the cloud tbl_matcher when the winner has more than 10
        /// votes, and sets Revision=1 on the local row. Start does not call it.
        /// </summary>
        public void ProcesarIDRegistro(UInt64 IDRegistro)
        {
            var gr = clsGrabacion.GetFromIDRegistro(IDRegistro);
            List<string> lstMsg = new List<string>();
            Stopwatch tt = new Stopwatch();
            tt.Start();

            Stopwatch sw = new Stopwatch();
            sw.Start();
            double Tiempo2RevisionRow = 0;

            //Velocidades de Radio
            int VelocidadRadio = 44100;
            // Offsets convert to seconds as offset / 44100 * 4096 * 0.5, rounded to 5 places; for
            // offset 100 that is 204800 / 44100 = 4.64399 seconds.
            int VelocidadChunck = 4096;
            double FactorDesfase = 0.5;
            // Seconds a single row may take before its timing messages and first query are written
            // to a log file.
            int LimiteMatcher = 20;

            //Primero vamos a recolectar la data que vamos a analizar 
            var SQL = $"Select IDRegistro,Segundo, ID From tbl_programacion Where IDPais={IDPais} and IDRegistro={IDRegistro} Order By IDRegistro, Segundo";
            // One row per (second, ID) of the recording, ordered by Segundo; each row becomes one
            // matching pass below.
            var dt = clsUtilidades.get_DataTableSQLConn(SQL, strConnLocal);
            Console.WriteLine(" son {0}", dt.Rows.Count);

            lstMsg.Add(string.Format("Recoleccion de registros a revisar {0:N2}", sw.Elapsed.TotalSeconds));
            sw.Restart();
            clsLogRadio.WriteLog(5130, "Vamos a procesar " + IDRegistro +"que tiene "+ dt.Rows.Count+" registros con segundos");
                       
            //Creacion de TablaTemporal
            var TablaTmp = "tmp_" + IDRegistro + "_m";
            // Hashes are copied from a window that runs from one hour before to one hour after the
            // recording's HoraInicio.
            var StrWhere = string.Format(" FechaHora Between '{0}' and '{1}'",gr.HoraInicio.AddHours(-1).ToString("yyyy-MM-dd HH:mm"), gr.HoraInicio.AddHours(1).ToString("yyyy-MM-dd HH:mm") );
            SQL = "Drop Table if Exists `" + TablaTmp + "`;";
            // The Select filtered on IDRegistro=-5 gives the table the columns of
            // tbl_hash_programacion; the recording's rows are loaded by the following Insert after
            // the engine changes to Memory, and the index on Segundo serves the per-second
            // lookups.
            SQL += "Create Table " + TablaTmp + " Select * from tbl_hash_programacion Where IDRegistro=-5;";
            SQL += "Alter Table " + TablaTmp + " engine=Memory;";
            SQL += "Insert Into " + TablaTmp + " Select * from tbl_hash_programacion Where IDRegistro=" + IDRegistro + " and " + StrWhere + ";";
            SQL += "Alter Table " + TablaTmp + " Add Index `PK_H_"+ IDRegistro + "` (`Segundo` ASC)" ;
            // The five statements run as one batch; the table is dropped at the end of the method,
            // and Borrartmp in paso_5145 removes any that are left because the name starts with
            // tmp_.
            clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);
            int n = 0;

            foreach (DataRow dr in dt.Rows)
            {
                
                Tiempo2RevisionRow = 0;
                // lstMsg is recreated for each row, so a slow-row log holds only that row's
                // timings.
                lstMsg = new List<string>();
                // Without internet the row is skipped before Revision is set, so it stays
                // unrevised.
                if (!clsUtilidades.HayInternet())
                {
                                        continue;
                }

                var Segundo = Convert.ToInt32(dr[1]);
                n++;
                Console.Write("\rProcesando IDRegistro {0}, Segundo {1}...", dr[0], dr[1]);
                SQL = string.Format(" Select IDVersion, Hex(hash), offset From db_sarv_radio.tbl_hash_versiones_m_{0} where IDPais={0}  and Vigente=1 and hash In (Select hash from " + TablaTmp + " Where Segundo={1})", this.IDPais,dr[1]);
                string strSQLDebug = SQL;
                // Returns one row for each hash in the country's Vigente=1 version set that also
                // appears among this second's hashes, together with the version offset.
                var dtMatch = clsUtilidades.get_DataTableSQLConn(SQL, strConnLocal);

                Tiempo2RevisionRow += sw.Elapsed.TotalSeconds;
                lstMsg.Add(string.Format("{0} Matcher A: {1:N2} con {2} filas ",n,sw.Elapsed.TotalSeconds, dtMatch.Rows.Count));
                sw.Restart();

                //Vamos a determinar si hay algun seg
                if (dtMatch.Rows.Count > 0)
                {

                    SQL = string.Format("Select Hex(hash), offset from " + TablaTmp + " Where IDRegistro={0} and Segundo={1}", dr[0], dr[1]);
                    var dtWeb = clsUtilidades.get_DataTableSQLConn(SQL, strConnLocal);
                    // Maps each of this second's hash texts to its recording offset; a repeated
                    // hash makes Add throw, the exception is swallowed, and the first offset is
                    // kept.
                    Dictionary<string, int> dicWeb = new Dictionary<string, int>();
                    foreach (DataRow dro in dtWeb.Rows)
                    {
                        try
                        {
                            dicWeb.Add(dro[0].ToString().ToUpper(),Convert.ToInt32(dro[1]));
                        }
                        catch (Exception e)
                        {
                        }
                    }



                    //Primero hacemos un diccionario de las ofsets.
                    List<Tuple<int, int>> lstDiferencia = new List<Tuple<int, int>>();
                    foreach (DataRow dro in dtMatch.Rows)
                    {
                        // Each pair is (IDVersion, version offset minus recording offset); the
                        // hashes of a true match share the same difference.
                        lstDiferencia.Add(Tuple.Create(Convert.ToInt32(dro[0]), Convert.ToInt32(dro[2]) - dicWeb[dro[1].ToString().ToUpper()]));
                    }

                    // dic counts votes per difference and version, and confidence holds the
                    // highest count so far. A later pair replaces the leader only with a strictly
                    // higher count, so on a tie the first pair to reach that count wins. Example:
                    // 15 hashes of version 7 at difference 200 against 3 elsewhere give confidence
                    // 15, offset 200, version 7.
                    Dictionary<int, Dictionary<int, int>> dic = new Dictionary<int, Dictionary<int, int>>();
                    int valorTemp = 0;
                    int confidence = 0;
                    int final_offset = 0;
                    int final_IDVersion = 0;
                    foreach (Tuple<int, int> r in lstDiferencia)
                    {
                        int IDVersion = r.Item1;
                        int offset = r.Item2;
                        if (!dic.TryGetValue(offset, out var obj))
                        {
                            dic[offset] = new Dictionary<int, int>();
                        }
                        if (!dic[offset].TryGetValue(IDVersion, out valorTemp))
                        {
                            dic[offset][IDVersion] = 1;
                        }
                        else
                        {
                            dic[offset][IDVersion]++;
                        }

                        if (dic[offset][IDVersion] > confidence)
                        {
                            final_offset = offset;
                            confidence = dic[offset][IDVersion];
                            final_IDVersion = IDVersion;
                        }
                    }

                    // More than 10 votes are required; with exactly 10 nothing is inserted for
                    // this second.
                    if (confidence>10)
                    {
                        double offset_seg = Math.Round((Convert.ToDouble(final_offset)/ VelocidadRadio) * VelocidadChunck * FactorDesfase,5);
                        
                        // FechaHora is HoraInicio plus Segundo minus offset_seg, formatted to
                        // whole seconds; with Segundo 30 and offset_seg 4.64399 it is HoraInicio
                        // plus 25.35601 s.
                        SQL = string.Format("Insert Into tbl_matcher (IDPais, IDRegistro, FechaHora,Segundo, IDMedio, IDVersion, Confidence, Offset, Posicion) Values({0},{1},'{2}',{3},{4},{5},{6},{7},{8})", this.IDPais, gr.IDRegistro, gr.HoraInicio.AddSeconds(Segundo).AddSeconds(offset_seg*-1).ToString("yyyy-MM-dd HH:mm:ss"), Segundo, gr.Canal, final_IDVersion,confidence,final_offset,offset_seg);
                        int resultado = clsUtilidades.ExecuteSQLConn(SQL, strConnNube);
                        // The insert goes through the cloud connection; -1 from ExecuteSQLConn is
                        // taken as failure and logged under cEstado.MARCAS_RADIO, and the row is
                        // still marked revised.
                        if (resultado==-1)
                        {
                            clsLogRadio.WriteLog(cEstado.MARCAS_RADIO, "Error en el ingreso de monitoreo " + dr[0].ToString());

                        }
                        else
                        {
                            Console.WriteLine("Respuesta de comparacion para la version {3}:  Confidence {0},  Offset {1}, Offset-Seg {2}", confidence, final_offset, offset_seg,final_IDVersion);
                        }
                    }

                    Tiempo2RevisionRow += sw.Elapsed.TotalSeconds;
                    lstMsg.Add(string.Format("{0} Matcher B: {1:N2}", n,sw.Elapsed.TotalSeconds));
                    sw.Restart();
                }


                Tiempo2RevisionRow += sw.Elapsed.TotalSeconds;
                lstMsg.Add(string.Format("{0} Matcher B: {1:N2}", n, sw.Elapsed.TotalSeconds));
                sw.Restart();

                //Finalmente, hacemos la actualizacion del registro a procesado.
                SQL = "Update tbl_programacion Set Revision=1 Where ID=" + dr["ID"].ToString();
                // Revision=1 is set for every row that passed the internet check, whether or not a
                // match was stored.
                clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);

                Tiempo2RevisionRow += sw.Elapsed.TotalSeconds;
                lstMsg.Add(string.Format("{0} Matcher E: {1:N2}", n, sw.Elapsed.TotalSeconds));
                sw.Restart();

                //Ponemos un limitador para ver si estamos en una revision de mas de 20 segundos

                if (Tiempo2RevisionRow > LimiteMatcher)
                {
                    // Tiempo2RevisionRow sums the stopwatch laps of this row; past LimiteMatcher
                    // seconds, the laps, the hash query and the total go to a file in
                    // clsVariables.strDirLogs named by recording and second.
                    Console.WriteLine("Tiempo demorado arriba de esperado {0}", Tiempo2RevisionRow);
                    StringBuilder sb = new StringBuilder();
                    foreach (var s in lstMsg)
                    {
                        sb.AppendLine(s);
                        Console.WriteLine(s);
                    }
                    sb.AppendLine(strSQLDebug);
                    sb.AppendLine("Tiempo: " + Tiempo2RevisionRow);
                    File.WriteAllText(Path.Combine(clsVariables.strDirLogs, "Log5130_" + IDRegistro + "_" + Segundo + ".txt"), sb.ToString());
                }
            }
            Console.WriteLine("\n\n\n\n\nTodo realizado en {0}\n\n\n\n\n", tt.Elapsed.TotalSeconds);
            // The drop runs only when the loop finishes; an earlier exception leaves the table for
            // Borrartmp.
            SQL = "Drop Table " + TablaTmp;
            clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);
        }

        /// <summary>
        /// Does all the matching for the recording in one SQL batch. It then keeps, for each
        /// second, the row with the highest confidence and sends all kept rows to the cloud
        /// tbl_matcher in one multi-row insert. Unlike ProcesarIDRegistro it sets no Revision flag
        /// and requires more than 12 votes.
        /// </summary>
        public void ProcesarIDRegistroDB(UInt64 IDRegistro)
        {
            var gr = clsGrabacion.GetFromIDRegistro(IDRegistro);
            
            Stopwatch sw = new Stopwatch();
            sw.Start();


            //Velocidades de Radio
            int VelocidadRadio = 44100;
            int VelocidadChunck = 4096;
            double FactorDesfase = 0.5;

            // The IDRegistro in each name keeps the tables of different recordings apart; the
            // tables are temporary, and their names do not match the tmp_ prefix that Borrartmp
            // looks for.
            string tmp1 = "tmp1_" + IDRegistro;
            string tmp2 = "tmp2_" + IDRegistro;
            string tmp3 = "tmp3_" + IDRegistro;
            string tmp4 = "tmp4_" + IDRegistro;

            Console.WriteLine("Revisando {0} por favor espere..", IDRegistro);
            var StrWhere = string.Format(" FechaHora Between '{0}' and '{1}'",gr.HoraInicio.AddHours(-1).ToString("yyyy-MM-dd HH:mm"), gr.HoraInicio.AddHours(1).ToString("yyyy-MM-dd HH:mm"));

            var SQL = $"DROP TABLE IF EXISTS `{tmp1}`;DROP TABLE IF EXISTS `{tmp2}`;DROP TABLE IF EXISTS `{tmp3}`;";
            SQL += $"DROP TABLE IF EXISTS `{tmp4}`;";
            // tmp4 holds this recording's hashes from one hour before to one hour after
            // HoraInicio, indexed on hash for the join.
            SQL+= $"Create temporary table {tmp4} engine=Memory Select * from tbl_hash_programacion Where IDRegistro ={gr.IDRegistro} and {StrWhere}; ";
            SQL+= $"alter table {tmp4} add Index `PK_H` (hash asc);";

            // tmp1 pairs each recording hash with every equal Vigente=1 version hash and records
            // Diff as version offset minus recording offset.
            SQL +=  $" Create Temporary table {tmp1}  engine=Memory Select IDVersion,Hex(V.hash), P.Segundo, (V.Offset - P.offset) as Diff From tbl_hash_versiones_m_{ gr.IDPais} as V inner join {tmp4} as P on V.hash = P.hash  Where V.IDPais={gr.IDPais} and V.Vigente=1;";
            // tmp2 counts the pairs per version, difference and second; that count is the vote.
            SQL += $" Create Temporary table {tmp2} engine=Memory Select IDVersion, Diff, Segundo, Count(*) as Cuenta From {tmp1} Group By IDVersion, Diff, Segundo Order By Segundo, Count(*) DESC;";
            // tmp3 groups on the same keys as tmp2, so Max(Cuenta) is each group's own count, and
            // it keeps groups with more than 12 votes; the final Select regroups on those keys
            // again.
            SQL += $" create temporary table {tmp3} engine=Memory Select Segundo, Diff as Offset, IDVersion, Max(Cuenta) as Confidence From {tmp2} Group By Segundo, Diff, IDVersion Having Max(Cuenta)>12 Order By Segundo;";
            SQL += $" Select Segundo, Offset, IDVersion, Max(Confidence) as Confidence from {tmp3} Group By Segundo, Offset, IDVersion Order By Segundo;";
            SQL+= $" Drop Table {tmp1}; Drop Table {tmp2};Drop Table {tmp3};Drop Table {tmp4};";
            // Only the fourth statement returns rows, and the drops after it clear the tables
            // within the same batch.
            var dtMatch = clsUtilidades.get_DataTableSQLConn(SQL, strConnLocal);
                        
            Console.WriteLine("{0} datos recopilados en {1} segundos, procedemos a filtrar", dtMatch.Rows.Count, sw.Elapsed.TotalSeconds);

            // Rows are grouped by second; inside each group the highest Confidence comes first and
            // the break stops after it, so each second yields one row. With version 7 at 20 votes
            // and version 9 at 14 in second 30, only version 7 is kept.
            var segundos = dtMatch.AsEnumerable().GroupBy(o => o.Field<int>("Segundo"));

            int LLlevo = 0;
            string SQlFinal = "Insert Into tbl_matcher (IDPais, IDRegistro, FechaHora,Segundo, IDMedio, IDVersion, Confidence, Offset, Posicion) Values";
            List<string> Vals = new List<string>();
            foreach (var  segundo in segundos)
            {
                foreach (var dr in segundo.OrderByDescending(o=>o.Field<long>("Confidence")))
                {
                    LLlevo++;
                    // Same conversion as in ProcesarIDRegistro, offset / 44100 * 4096 * 0.5
                    // seconds, and FechaHora is HoraInicio plus Segundo minus that amount.
                    double offset_seg = Math.Round((Convert.ToDouble(dr.Field<long>("offset")) / VelocidadRadio) * VelocidadChunck * FactorDesfase, 5);
                    var Val = string.Format("({0},{1},'{2}',{3},{4},{5},{6},{7},{8})", IDPais, gr.IDRegistro, gr.HoraInicio.AddSeconds(dr.Field<int>("Segundo")).AddSeconds(offset_seg * -1).ToString("yyyy-MM-dd HH:mm:ss"), dr.Field<int>("Segundo"), gr.Canal, dr.Field<int>("IDVersion"), dr.Field<long>("Confidence"), dr.Field<long>("Offset"), offset_seg);
                    Vals.Add(Val);
                    Console.WriteLine("Respuesta de comparacion para la version {3}:  Confidence {0},  Offset {1}, Offset-Seg {2}", dr.Field<long>("Confidence"), dr.Field<long>("Offset"), offset_seg, dr.Field<int>("IDVersion"));

                    break;
                }
            }
            SQlFinal += string.Join(",", Vals);
            // With no kept rows the insert is skipped and 0 is reported; -1 from the cloud insert
            // is taken as failure and logged.
            int resultado = Vals.Count > 0 ? clsUtilidades.ExecuteSQLConn(SQlFinal, strConnNube) : 0;
            if (resultado == -1)
            {
                clsLogRadio.WriteLog(cEstado.MARCAS_RADIO, "Error en el ingreso de monitoreo " + IDRegistro.ToString());

            }
            else
            {
                Console.WriteLine("{0} registros ingresados",resultado);
            }
            // LLlevo grows by one per kept second, so it equals Vals.Count.
            Console.WriteLine("\n\n\n\n\n{0} registros ingresados . Todo el proceso realizado en {1} segundos\n\n\n\n\n",LLlevo, sw.Elapsed.TotalSeconds);

        }

        #region "funciones auxiliares"
        /// <summary>
        /// Función que indica si un registro puede o no se puede procesar. Este tipo de circunstancias se puede dar cuando tenemos varios matchers que se están ejecutando.
        /// </summary>
        public bool SePuedeProcesar(UInt64 IDRegistro)
        {
            // Reads the newest tbl_status stamp with Paso 5140 and Tipo 0 for this recording from
            // the cloud. Processing is allowed when there is no stamp, or when the stamp lies more
            // than four days from now in either direction; a stamp two days old returns false.
            var SQL = $"Select Stamp From tbl_status Where IDRegistro={IDRegistro} and Paso=5140 and Tipo=0 Order By ID Desc ";
            var dt = clsUtilidades.get_DataTableSQLConn(SQL, strConnNube);
            if (dt.Rows.Count==0)
            {
                return true;
            }
            var Stamp = Convert.ToDateTime(dt.Rows[0][0]);
            if (Math.Abs((DateTime.Now-Stamp).TotalDays)>4)
            {
                return true;
            }
            return false;

        }

        #endregion
    }
}
