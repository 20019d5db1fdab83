/*
 * Downloads the files that tbl_distribuidor assigns to this machine's IP and marks them done.
 * Start fetches pending rows (Status 0) as ID and URL pairs and saves each to
 * strDirHuellasProgramacion as the ID plus ".mp3". It sets Status to 1 only when the local file
 * exists after the download.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;

namespace caldatec
{
    public class paso_6560
    {
        private string LocalIP;

        public paso_6560(string _LocalIP)
        {
            this.LocalIP = _LocalIP;
        }

        public void Start()
        {
            List<Tuple<ulong, string>> lst = get_ListaArchivosPorDescargar();
            int i = 1;
            foreach (var fileinfo in lst)
            {
                Console.Write("\rDescargando archivo {0}, {1} de {2}", fileinfo.Item1, i, lst.Count);
                string strLocFile = Path.Combine(clsVariables.strDirHuellasProgramacion, fileinfo.Item1 + ".mp3");

                clsUtilidades.DownloadFile(fileinfo.Item2, strLocFile, false);
                i++;

                // A download that leaves no file keeps Status 0, so the row is picked up again on
                // the next run; a file already there from earlier also counts as done.
                if(File.Exists(strLocFile))
                    ActualizarStatus(fileinfo.Item1);
            }
        }

        private List<Tuple<ulong, string>> get_ListaArchivosPorDescargar()
        {
            string strConn = "server=db.example;uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_sarv_radio;";
            string strQry = @"Select IDRegistro, URL from tbl_distribuidor Where Server='"+ MySqlHelper.EscapeString(this.LocalIP ?? string.Empty) + "' and Status=0";
            DataTable dt = clsUtilidades.get_DataTableSQLConn(strQry, strConn);
            List<Tuple<ulong, string>> lstRst = new List<Tuple<ulong, string>>();
            foreach (DataRow dr in dt.Rows)
            {
                // Column 0 is the ID, read through its text form as unsigned, and column 1 is the
                // URL.
                lstRst.Add(Tuple.Create<ulong, string>(Convert.ToUInt64(dr[0].ToString()), dr[1].ToString()));
            }
            
            return lstRst;
            
        }
        private void ActualizarStatus(ulong IDRegistro)
        {
            //0.Actualizar status de la base de datos.
            string strConnNube = "server=db.example;uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_sarv_radio;";
            string strQry = "Update tbl_distribuidor Set Status=1 Where IDRegistro=" + IDRegistro;
            clsUtilidades.ExecuteSQLConn(strQry, strConnNube);
        }
    }
}
