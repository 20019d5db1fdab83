/*
 * Mirrors a country's radio version fingerprints from S3 into a local folder with the AWS CLI and
 * logs how many files arrived. It then records in the database which version IDs this computer
 * holds for the day. Start and the static ReportarVersionesPresentes share only the folder layout
 * under strDirHuellasVersiones.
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
    public class paso_6105
    {
        int IDPais;

        public paso_6105(int _IDPais)
        {
            this.IDPais = _IDPais;
        }

        public void Start()
        {
            clsLogRadio.WriteStatus(6105, 0, 0, 0);
            Stopwatch sw = new Stopwatch();
            sw.Start();
            Console.WriteLine("Sincronizando las huellas de versiones para {0}", this.IDPais);
            clsLog.Start("316105");

            // This is the prefix paso_6100 uploads to, so fingerprints made there land here.
            string hl_versiones = "s3://sarv/radio2/huellas-versiones/" + IDPais.ToString() + "/";
            string dirHuellas = clsVariables.strDirHuellasVersiones + "/" + IDPais.ToString();


            clsUtilidades.CreateDirectory(dirHuellas);


            // File counts taken before and after the sync give the number of new files reported in
            // the state 3 record.
            var lista = Directory.GetFiles(dirHuellas).ToList();
            int inicio = lista.Count;
            clsLogRadio.WriteStatus(6105, 0, lista.Count, 2, "Numero de Archivos en directorio de Huellas " + lista.Count);

            string cliAWS = "s3 sync " + hl_versiones + " " + dirHuellas;
            using Process p = Process.Start(new ProcessStartInfo() { FileName = "aws", Arguments = cliAWS, WindowStyle = ProcessWindowStyle.Normal, UseShellExecute = true });
            // The aws process is started through the shell and waited on, so the report below sees
            // the synced files; a failed sync is not detected here.
            p.WaitForExit();

            lista = Directory.GetFiles(dirHuellas).ToList();
            int final = lista.Count;

            // The report reads the folder for clsVariables.param.IDPais, not this.IDPais, so with
            // several countries it always reports the configured one.
            ReportarVersionesPresentes();
            Console.WriteLine("Finalizando Sincronizando las huellas de versiones para {0}", this.IDPais);
            clsLogRadio.WriteStatus(6105, 0, final - inicio, 3, "Numero de Archivos en directorio de Huellas " + lista.Count);
            clsLogRadio.WriteStatus(6105, 0, sw.Elapsed.TotalSeconds, 1);


        }


        public static void ReportarVersionesPresentes()
        {
            string strConn = "server=dbmysql4.example;uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_sarv_radio;";
            // Only the 1400 highest version IDs are reported.
            int limite1 = 1400;

            List<Tuple<int, FileInfo>> listaHuellasVersiones = new List<Tuple<int, FileInfo>>();
            string diridpais = Path.Combine(clsVariables.strDirHuellasVersiones, clsVariables.param.IDPais.ToString());
            foreach (var file in Directory.GetFiles(diridpais))
            {
                FileInfo info = new FileInfo(file);
                int IDVersion = 0;
                // Names are parsed after removing .txt: 250.txt and 100.txt give 250 and 100,
                // sorted below to [250,100], while a name like notes.log is skipped.
                if (int.TryParse(info.Name.Replace(".txt", string.Empty), out IDVersion))
                {
                    listaHuellasVersiones.Add(Tuple.Create(IDVersion, info));

                }
            }

            int keycounter = 0;
            var lista = listaHuellasVersiones.OrderByDescending(o => o.Item1).Take(limite1).Select(o => o.Item1).ToList();

            //borrar huellas anteriores
            string sql = "Delete From tbl_versiones_presentes Where Fecha='" + DateTime.Now.ToString("yyyy-MM-dd") + "' and IDComputadora='" + clsVariables.param.IDComputadora + "'";

            // Today's row for this computer is deleted before the insert, so a rerun on the same
            // day replaces it; Fecha is the local date, not the shifted one.
            int rows = clsUtilidades.ExecuteSQLConn(sql, strConn);
            // Newtonsoft.Json turns the IDs into a JSON array of integers, which is stored in
            // ListaVersiones.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(lista);
            sql = string.Format("Insert into tbl_versiones_presentes(IDComputadora,Fecha,IDPais,ListaVersiones) Values('{0}','{1}',{2},'{3}')", clsVariables.param.IDComputadora, DateTime.Now.ToString("yyyy-MM-dd"), clsVariables.param.IDPais, json);
            rows = clsUtilidades.ExecuteSQLConn(sql, strConn);
            Console.WriteLine("Cambiados {0}", rows);



        }







    }
}
