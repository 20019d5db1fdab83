/*
 * Prepares the local database for matching in one country. Start drops local tables whose names
 * begin with tmp_ and copies new fingerprinted versions from the cloud server into tbl_versiones
 * and tbl_hash_versiones. It then loads the hashes of each current version into the country's
 * Memory tables tbl_hash_versiones_m_ and tbl_versiones_m_. The Memory load reads only local
 * tables, so it sees the versions copied in the same run; paso_5140 queries the hash Memory table.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.Data;

namespace caldatec
{
    public class paso_5145
    {
        String strConnLocal;
        /// <summary>
        /// strConnNube is set only inside SyncVersiones, after its early return.
        /// </summary>
        string strConnNube;
        string ServerDB;
        int IDPais;
        string ServerHuellasVersiones;

        public paso_5145(int _IDPais, string _ServerDB, string _ServerHuellasVersiones)
        {
            ServerDB = _ServerDB;
            IDPais = _IDPais;
            strConnLocal = "server=" + ServerDB + ";uid=quasario;pwd=YOUR_LOCAL_DB_PASSWORD;database=db_sarv_radio;";
            ServerHuellasVersiones = _ServerHuellasVersiones;
        }


        public void Start()
        {
            // The order matters: the Memory load reads the local tbl_versiones, so copied versions
            // have to be there first.
            Borrartmp();
            SyncVersiones();
            SyncVersionesMemory();
        }


        /// <summary>
        /// Función que se encarga de sincronizar nuevas versiones y leerlas en la memoria.
        /// </summary>
        public void SyncVersiones()
        {
            // For one specific server name the whole version copy is skipped, and strConnNube
            // stays unset.
            if (ServerDB == "dbmysql4.example" )
            {
                Console.WriteLine("NO es necesario sincronizar versiones....");
                return;
            }
            strConnNube = "server=" + ServerHuellasVersiones + ";uid=sa;pwd=YOUR_CLOUD_DB_PASSWORD;database=db_sarv_radio;";
            // Adds the esVigente column that the filters below rely on.
            string SQL = "Alter Table tbl_versiones add esVigente int";
            clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);

            // Versions whose Stamp is more than 45 days old are marked as not current locally,
            // which keeps them out of SyncVersionesMemory.
            SQL = "Update tbl_versiones Set esVigente=0 Where Stamp<'"+ DateTime.Now.AddDays(-45).ToString("yyyy-MM-dd") + "'";
            clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);


            //Consultamos cual es la última versión
            SQL = "Select Max(ID) From tbl_versiones Where IDPais="+ IDPais;
            // The highest local ID for the country is the resume point: only cloud versions with
            // larger IDs, more than 10 fingerprints and esVigente=1 are fetched.
            var ultimaVersion =Convert.ToInt32( clsUtilidades.ExecuteSQL_ScalarConn(SQL, strConnLocal));
            SQL = "Select ID From tbl_versiones Where Huellas>10 and esVigente=1 and IDPais="+ IDPais+" and ID>" + ultimaVersion;
            var dt = clsUtilidades.get_DataTableSQLConn(SQL, strConnNube);
            if (ultimaVersion == -1)
            {
                SQL = "Select Min(ID) From tbl_versiones";
                ultimaVersion = Convert.ToInt32(clsUtilidades.ExecuteSQL_ScalarConn(SQL, strConnNube))-1;
            }
            Console.WriteLine("Cantidad de Versiones a Importar {0}", dt.Rows.Count);
            int t = 0;
            foreach (DataRow dr in dt.Rows)
            {


                t++;
                try
                {
                    int ID = Convert.ToInt32(dr["ID"]);

                    Console.WriteLine("{3} : Sincronizando version {0}. {1} de {2}", ID, t, dt.Rows.Count, DateTime.Now.ToLongTimeString());

                    //Recopilamos la información 
                    SQL = "Select * From tbl_versiones Where ID=" + ID;
                    var DT2 = clsUtilidades.get_DataTableSQLConn(SQL, strConnNube);
                    // The cloud row supplies the IDVersion whose hashes are copied next.
                    var IDVersion = Convert.ToInt32(DT2.Rows[0]["IDVersion"]);
                    Console.WriteLine("\t{0}Recopilando data del server...", DateTime.Now.ToLongTimeString());
                    SQL = "Select IDVersion, IDPais, hex(hash) as hash, offset, Vigente From tbl_hash_versiones Where IDVersion=" + IDVersion;
                    List<string> valores = new List<string>();

                    var dt3 = clsUtilidades.get_DataTableSQLConn(SQL, strConnNube);

                    // A version without fingerprints stops the run before its tbl_versiones row is
                    // written, so the local maximum stays below it and the next run asks again.
                    if (dt3.Rows.Count == 0) { break; }

                    SQL = "Insert into tbl_hash_versiones (IDVersion, IDPais, hash, offset, Vigente) Values";


                    foreach (DataRow d3 in dt3.Rows)
                    {
                        // Hashes travel as hex text, and UNHEX turns them back into binary in the
                        // local insert.
                        string valor = string.Format("({0},{1},UNHEX('{2}'),{3}, {4})", d3["IDversion"], d3["IDPais"], d3["hash"].ToString(), d3["offset"], d3["Vigente"]);
                        valores.Add(valor);
                    }
                    // All fingerprints of the version go in one multi-row insert.
                    SQL += string.Join(",", valores);
                    Console.WriteLine("\t{0}Ingresando data localmente...", DateTime.Now.ToLongTimeString());
                    // -1 from the local insert ends the whole run, not just this version.
                    if (clsUtilidades.ExecuteSQLConn(SQL, strConnLocal) == -1) { break; }

                    // The version row is written after its fingerprints, so a failed fingerprint
                    // insert leaves no version row, stops the run and the version is retried later.
                    foreach (DataRow d3 in DT2.Rows)
                    {
                        SQL = string.Format("Insert into tbl_versiones (ID, IDVersion, IDPais, Huellas, esVigente, Stamp) Values ({0},{1},{2}, {3}, {4}, '{5}')", d3["ID"].ToString(), d3["IDVersion"].ToString(), d3["IDPais"], d3["Huellas"], d3["esVigente"], Convert.ToDateTime(d3["Stamp"]).ToString("yyyy-MM-dd HH:mm:ss"));
                        clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);
                    }


                }
                catch (Exception e)
                {
                    // Any other exception for one version is printed, and the loop continues with
                    // the next version.
                    Console.WriteLine("No puedo sincronizar {0} debido a {1} ", dr[0].ToString(), e.Message);
                }
            }
        }

        /// <summary>
        /// Función que trae las últimas versiones a MEMORY.
        /// </summary>

        public void SyncVersionesMemory()
        {

            //Preparamos la tabla en memory
            var SQL = $" CREATE TABLE IF NOT EXISTS `tbl_hash_versiones_m_{IDPais}` ENGINE=MEMORY Select * From tbl_hash_versiones Where IDVersion =-4  ; ";
            // Create with a Select filtered on IDVersion=-4 gives the new MEMORY table the
            // source's columns; IF NOT EXISTS keeps any existing contents.
            clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);
            SQL = $" CREATE TABLE IF NOT EXISTS `tbl_versiones_m_{IDPais}` ENGINE=MEMORY Select * From tbl_versiones Where IDVersion =-4;";
            clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);
            SQL = $"ALTER TABLE `db_sarv_radio`.`tbl_hash_versiones_m_{IDPais}` ADD INDEX `PK_HASH` (`hash` ASC);";
            clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);


            //Vamos a consumir las actualizaciones
            SQL = "Select L.IDVersion, IFNull(M.IDVersion,0) From tbl_versiones as L left join tbl_versiones_m_"+ IDPais +" as M on L.IDVersion = M.IDVersion Where L.esVigente=1 and L.IDPais="+ IDPais;
            // The left join lists the country's local current versions; IFNull turns a version
            // absent from tbl_versiones_m_ into 0.
            var dt = clsUtilidades.get_DataTableSQLConn(SQL, strConnLocal);

            int i = 0;

            foreach (DataRow dr in dt.Rows)
            {
                i++;
                Console.Write("\rSincronizando huellas en tbl_versiones_m_"+ IDPais+".. {0} de {1}", i, dt.Rows.Count);
                // Only versions missing from the Memory version table get their hashes and version
                // row copied.
                if (Convert.ToInt32(dr[1]) == 0)
                {
                    SQL = "Insert into tbl_hash_versiones_m_"+ IDPais+" Select * From tbl_hash_versiones Where IDVersion=" + Convert.ToInt32(dr[0]);
                    clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);
                    SQL = "Insert into tbl_versiones_m_"+ IDPais+" Select * From tbl_versiones Where IDVersion =" + Convert.ToInt32(dr[0]);
                    clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);
                }
            }

            Console.WriteLine("\nSincronzacion finalizada");

        }


        /// <summary>
        /// Función para borrar las tablas temporales
        /// </summary>
        public void Borrartmp()
        {
            // Lists the local database's tables and drops each one whose name starts with tmp_,
            // such as those left by paso_5140.ProcesarIDRegistro.
            String SQL = "Show Tables";
            var dt = clsUtilidades.get_DataTableSQLConn(SQL, strConnLocal);
            foreach (DataRow dr in dt.Rows)
            {
                var tabla = dr[0].ToString();
                Console.WriteLine("Tabla {0}", dr[0]);
                if (tabla.StartsWith("tmp_"))
                {
                    SQL = "Drop Table " + tabla;
                    Console.WriteLine("\tBorrando.. {0}", tabla);
                    clsUtilidades.ExecuteSQLConn(SQL, strConnLocal);
                }
            }
        }
    }
}
