/*
 * Selects recorded programme files over 10 MiB from one country's date folder in S3 and queues
 * each for download by a server of that country. Start keeps files whose recording began between
 * 06:00 and 22:59 and at least six hours ago, then deals them round-robin over the servers.
 * AsignarServer adds one pending row per IDRegistro to tbl_distribuidor, which paso_6560 later
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using libsarvmono;
using MySql.Data.MySqlClient;

namespace caldatec
{
    public class paso_6550
    {

        private int IDPais;
        private DateTime Fecha;
        private string strConnNube = string.Empty;

        public paso_6550(int _IDPais, DateTime _Fecha)
        {
            this.IDPais = _IDPais;
            this.Fecha = _Fecha;
            this.strConnNube = "server=db.example;uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_sarv_radio;";
        }
        public void Start()
        {

            ulong tmpIDRegistro = 0;
            //1. Recuperar todos los archivos mayores de 10MB que estan aun sin descargar
            tmpIDRegistro = clsGrabacion.ConstruirIDRegistro(IDPais, Fecha, 0, 0, 0);
            // The ID built with zero hour, minute and second is cut to its first 8 digits to name
            // the folder, so it must have at least 8 digits.
            string strCarpeta = tmpIDRegistro.ToString().Substring(0, 8);
            string Key = "radio/programacion/revisados/";
            strCarpeta = Key + strCarpeta;

            var lstObjets = clsUtilidades.get_S3Files("sarv", strCarpeta, clsVariables.strDirGeneral);
            List<clsS3Item> lst = new List<clsS3Item>();
            // 10485760 is 10 × 1024 × 1024, so only objects strictly over 10 MiB pass; Item1,
            // Item2 and Item3 are key, last-modified time and size.
            foreach (var obj in lstObjets.Where(o=> o.Item3 > 10485760))
            {
                clsS3Item item = new clsS3Item();
                item.Key = obj.Item1;
                item.LastModified = obj.Item2;
                item.Size = obj.Item3;
                item.FileName = item.Key.Replace(Key, string.Empty);
                item.Url = "http://s3.amazonaws.com/" + "sarv" + "/" + item.Key;

                // The key without its prefix and ".mp3" must parse as an unsigned ID; otherwise
                // Convert.ToUInt64 throws and, with no catch here, Start stops.
                tmpIDRegistro = Convert.ToUInt64(item.FileName.Replace(".mp3", string.Empty));
                clsGrabacion G =clsGrabacion.GetFromIDRegistro(tmpIDRegistro);
                // Hours 6 through 22 pass, so a 22:59 start is kept while 23:00 or 05:59 is
                // skipped.
                if(G.HoraInicio.Hour < 6 || G.HoraInicio.Hour > 22)
                    continue;
                // Skips recordings that started within the last six hours.
                if(G.HoraInicio.ToUniversalTime() > DateTime.Now.ToUniversalTime().AddHours(-6))
                    continue;

                item.IDRegistro = tmpIDRegistro;
                lst.Add(item);
            }
            Console.WriteLine("Hay {0} archivos que se pueden descargar, procedemos a asignarlos", lst.Count);

            var lstServers = clsServerProceso.get_Servers(IDPais).Where(o=> o.IDPais == IDPais).ToList();

            //2.Por cada archivo, se le asigna un server.
            int idx = 0;
            int i = 0;
            foreach (var item in lst)
            {
                // With 3 servers and 5 files the indexes used are 0, 1, 2, 0, 1; an empty server
                // list makes lstServers[0] throw.
                if (idx >= lstServers.Count)
                    idx = 0;

                this.AsignarServer(item, lstServers[idx].IP);
                idx++;
                i++;
                Console.Write("\rAsignando {0} de {1}", i, lst.Count);
            }
            Console.WriteLine("Finalizado");

        }

        private void AsignarServer(clsS3Item item, string server)
        {
            // A failed count or insert is printed, and only this file goes unassigned.
            try
            {
                //1.Saber si a un no se ha hecho la asignacion
                string strQry = "Select Count(*) from tbl_distribuidor Where IDRegistro= " + item.IDRegistro;
                double Registros = clsUtilidades.ExecuteSQL_ScalarConn(strQry, strConnNube);
                // An existing row for this IDRegistro is left as it is, so reruns neither reassign
                // nor duplicate a file.
                if (Registros == 0)
                {
                    //procedemos con la asignación
                    strQry = string.Format("Insert into tbl_distribuidor(IDRegistro, URL, Server, " +
                                            "Status, IDPais, Fecha) " +
                                            "Values ({0},'{1}','{2}',{3},{4},'{5}')",
                                            item.IDRegistro, MySqlHelper.EscapeString(item.Url ?? string.Empty),
                                            MySqlHelper.EscapeString(server ?? string.Empty),
                                            0, this.IDPais, this.Fecha.ToString("yyyy-MM-dd HH:mm"));

                    // The row starts at Status 0, the pending state that paso_6560 selects by
                    // server IP.
                    clsUtilidades.ExecuteSQLConn(strQry, strConnNube);
                        
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error para determinar si se puede descargar:\n" + ex.Message);
            }
        }
    }
}
