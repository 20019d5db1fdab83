/*
 * Copies fingerprint versions for one country from a versions server into the local database,
 * resuming after the highest version ID already held locally. For each newer version the remote
 * side has that is current and has more than ten fingerprints, it reads the version row and its
 * hash rows, inserts all the hashes in one statement, and only then inserts the version row.
 * Because the version row is written last, the local maximum ID moves only past versions whose
 * hashes were stored. Any failure ends the run, so the next run resumes at the same place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using libsarvmono;

namespace caldatec
{
    public class paso_5135
    {
        /// <summary>
        /// The local connection is built in the constructor; the remote one is built only inside
        /// SyncVersiones, after the early return.
        /// </summary>
        string strConnLocal;
        string strConnNube;
        string ServerDB;
        int IDPais;
        string ServerHuellasVersiones;
        public paso_5135(int _IDPais, string _ServerDB,string _ServerHuellasVersiones)
        {
            ServerDB = _ServerDB;
            IDPais = _IDPais;
            strConnLocal = "server=" + ServerDB + ";uid=sarv;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
            ServerHuellasVersiones = _ServerHuellasVersiones;
        }

        public void Start()
        {
            SyncVersiones();
        }

        /// <summary>
        /// Same escaping as in clsLogRadio: backslashes and single quotes are doubled for use
        /// inside a single-quoted literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        public void SyncVersiones()
        {
            // Skipped when the local database server name equals the fixed default versions server
            // name.
            if (ServerDB == "dbversiones.example")
            {
                Console.WriteLine("NO es necesario sincronizar versiones....");
                return;
            }

            strConnNube = "server="+ ServerHuellasVersiones + ";uid=sa;pwd=<CLOUD_DB_PASSWORD>;database=db_sarv_radio;";

            string strSQL = "Select Max(ID) From tbl_versiones Where IDPais=" + IDPais;
            // Highest version ID already stored locally for this country; remote rows are fetched
            // only above it.
            int iMax = Convert.ToInt32(clsUtilidades.ExecuteSQL_ScalarConn(strSQL, strConnLocal));

            // Candidates are versions marked current with more than ten fingerprints.
            strSQL = "Select ID From tbl_versiones Where esVigente=1 and Huellas>10 and IDPais=" + IDPais + " and ID>" + iMax;
            DataTable dt = clsUtilidades.get_DataTableSQLConn(strSQL, strConnNube);
            if (iMax == -1)
            {
                strSQL = "Select Min(ID) From tbl_versiones";
                iMax = Convert.ToInt32(clsUtilidades.ExecuteSQL_ScalarConn(strSQL, strConnNube))-1;
            }


            int iActual = 0;
            foreach(DataRow row in dt.Rows)
            {
                iActual++;
                try
                {
                    int iID = Convert.ToInt32(row["ID"]);
                    // Prints a progress line with the time, version ID, position and total, for
                    // example "Sincronizando version 42. 3 de 10".
                    Console.WriteLine("{3} : Sincronizando version {0}. {1} de {2}", iID, iActual, dt.Rows.Count, DateTime.Now.ToLongTimeString());
                    strSQL = "Select * From tbl_versiones Where ID=" + iID;
                    DataTable dtenVersion = clsUtilidades.get_DataTableSQLConn(strSQL, strConnNube);

                    int iIDVersion =Convert.ToInt32(dtenVersion.Rows[0]["IDVersion"]);
                    // Hashes are read as hex text so they can travel inside SQL text and be turned
                    // back into bytes by UNHEX on insert.
                    strSQL = "Select IDVersion, IDPais, hex(hash) as hash, offset, Vigente From tbl_hash_versiones Where IDVersion=" + iIDVersion;

                    List<String> hashs = new List<string>();

                    DataTable dthash = clsUtilidades.get_DataTableSQLConn(strSQL, strConnNube);
                    // A version with no hash rows stops the run and no tbl_versiones row is
                    // written for it, so the resume point stays below it and a later run tries it again.
                    if (dthash.Rows.Count == 0)
                        break;

                    // All hashes of the version go into a single multi-row insert, for example
                    // (7,503,UNHEX('AB12'),40, 1),(7,503,UNHEX('CD34'),41, 1).
                    strSQL = "Insert into tbl_hash_versiones (IDVersion, IDPais, hash, offset, Vigente) Values";
                    foreach(DataRow rowHash in dthash.Rows)
                    {
                        String hashRow = String.Format("({0},{1},UNHEX('{2}'),{3}, {4})", 
                            Convert.ToInt64(rowHash["IDversion"]),
                            Convert.ToInt64(rowHash["IDPais"]),
                            EscapeSql(rowHash["hash"].ToString()),
                            Convert.ToInt64(rowHash["offset"]),
                            Convert.ToInt64(rowHash["Vigente"]));
                        hashs.Add(hashRow);
                    }
                    strSQL += String.Join(",", hashs);
                    // A -1 result from the hash insert ends the run before the version row is
                    // written.
                    if (clsUtilidades.ExecuteSQLConn(strSQL, strConnLocal) == -1)
                        break;

                    //Una vez hecho lo de hashs, ya podemos insertar en la tabla de verisones

                    foreach (DataRow rowVersion in dtenVersion.Rows)
                    {
                        // Written only after the hashes, so the local Max(ID) read at the start
                        // never counts a version stored without its hashes.
                        strSQL = string.Format("Insert into tbl_versiones (ID, IDVersion, IDPais, Huellas) Values ({0},{1},{2}, {3})",
                            Convert.ToInt64(rowVersion["ID"]),
                            Convert.ToInt64(rowVersion["IDVersion"]),
                            Convert.ToInt64(rowVersion["IDPais"]),
                            Convert.ToInt64(rowVersion["Huellas"])
                            );
                        clsUtilidades.ExecuteSQLConn(strSQL, strConnLocal);
                    }

                }
                catch (Exception exe)
                {
                    // A failing version is logged and stops the run, so the resume point does not pass it.
                    Console.WriteLine("No puedo sincronizar {0} debido a {1} ", row[0].ToString(), exe.Message);
                    break;
                }

            }
        }
    }
    
    /// <summary>
    /// Settable property bag: it only holds the values assigned to it and does no work of its own.
    /// </summary>
    public class tbl_hash_versiones
    {
        public tbl_hash_versiones()
        { }
        public Int32 IDPais { set; get; }
        public UInt64 IDRegistro { set; get; }
        public Int32 IDMedio { set; get; }
        public DateTime FechaHora { set; get; }
        public Int32 Segundo { set; get; }
        public Int32 IDVersion { set; get; }
        public Int32 Confidence { set; get; }
        public Int32 Offset { set; get; }
        public double Posicion { set; get; }


    }
}
