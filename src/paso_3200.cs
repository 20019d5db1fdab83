/*
 * Sends finished recordings to the processing machines and trims the MPG backup. First each file
 * in DirGrabacion is renamed to "IDMedio_yyyyMMddHHmm.mpg" and moved into a temp folder under
 * DirMPG_1. Next each temp file is uploaded by FTP to the machine registered for its IDMedio and,
 * once uploaded, moved into DirMPG_1. Finally, files in DirMPG_1 older than DiasMPG days are
 * deleted. A file that fails a step stays where it is and is tried again on the next run.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace caldatec
{
    public class paso_3200
    {
        public paso_3200()
        {
        }

        public void Start()
        {
            clsLog.Start("3200");
            clsVariables.Start();

            clsParametrosComputadora objparam = clsParametrosComputadora.Get();


            clsVariables.param = objparam;

            // Only files directly inside DirGrabacion are listed; subfolders are ignored.
            var lista = Directory.GetFiles(clsVariables.param.DirGrabacion).ToList();

            Console.WriteLine("Tenemos {0} archivos que revisar....", lista.Count);

            var tmpDir = Path.Combine(clsVariables.param.DirMPG_1, "temp");

            if (!Directory.Exists(tmpDir))
            {
                Directory.CreateDirectory(tmpDir);
            }

            // Loaded once before the upload pass; an empty table leaves every file in temp.
            var tablaMaquinas = this.get_TablaComputadoras();

            foreach (var archivo in lista)
            {
                FileInfo fInfo = new FileInfo(archivo);

                Console.WriteLine("Revisando {0}", fInfo.Name);

                try
                {
                    // Expects at least four underscore-separated parts: the second is the IDMedio,
                    // the third starts with yyyyMMdd and the fourth with HHmm. For
                    // "a_15_YYYYMMDD_HHMM" the new name is "15_YYYYMMDDHHMM.mpg". Shorter names
                    // throw, are logged and stay in place.
                    var partes = fInfo.Name.Split('_');
                    var idprograma = partes[1];
                    var fecha = partes[2];
                    
                    var anho = fecha.Substring(0, 4);
                    var mes = fecha.Substring(4, 2);
                    var dia = fecha.Substring(6, 2);

                    var hora = partes[3].Substring(0, 2);
                    var minuto = partes[3].Substring(2, 2);

                    var newfilename = idprograma + "_" + anho + mes + dia + hora + minuto + ".mpg";

                    newfilename = Path.Combine(tmpDir, newfilename);

                    // File.Move throws if the target already exists, so that file stays in the
                    // recording directory while a temp file of the same name is present.
                    File.Move(archivo, newfilename);

                }
                catch (Exception ex)
                {
                    clsLog.WriteLog("No podemos procesar el archivo " + fInfo.Name + " :" + ex.Message);
                }

            }

            lista = Directory.GetFiles(tmpDir).ToList();

            foreach (var archivo in lista)
            {
                try
                {
                    FileInfo fi = new FileInfo(archivo);
                    var partes = fi.Name.Split('_');

                    Console.Write("Procedemos a mover el archivo a la maquina virtual correspodiente...");

                    // The part before the first underscore is the IDMedio. A non-numeric part
                    // throws inside the lambda and is caught below, and if several machines list
                    // the medium, the first one found is used.
                    var tcomp = tablaMaquinas.Where(o => o.Item1 == Convert.ToInt32(partes[0])).FirstOrDefault();

                    if (tcomp != null)
                    {
                        Console.WriteLine("A la maquina {0}", tcomp.Item2);

                        // Uploads to the machine's IP, into the directory named by
                        // clsVariables.strDirGrabacion.
                        var carg = clsUtilidades.UploadFTP(archivo, tcomp.Item2, clsVariables.strDirGrabacion,
                             "FTP_USER", "FTP_PASSWORD");

                        if (carg)
                        {
                            FileInfo fInfo = new FileInfo(archivo);

                            clsLog.WriteLog("El archivo " + fi.Name + " se ha cargado exitosamente a la VM");
                            var newfilename = Path.Combine(clsVariables.param.DirMPG_1, fInfo.Name);

                            // An existing backup with the same name is replaced.
                            if (File.Exists(newfilename))
                            {
                                File.Delete(newfilename);
                            }

                            File.Move(archivo, newfilename);
                        }
                        else
                        {
                            // A failed upload leaves the file in temp for the next run.
                            clsLog.WriteLog("El archivo " + fi.Name + " No se pudo cargar a la VM");
                        }

                    }
                    else
                    {
                        Console.WriteLine("No hay ninguna maquina registrada para procesar el IDMEdio {0}", partes[0]);
                    }




                }
                catch (Exception)
                {
                    Console.WriteLine("No podemos mover el archivo {0}", archivo);
                }
            }

            
            // GetFiles returns files only, so the temp folder itself is not examined here.
            lista = Directory.GetFiles(clsVariables.param.DirMPG_1).ToList();

            foreach (var archivo in lista)
            {
                FileInfo fInfo = new FileInfo(archivo);


                try
                {

                    // The recording time comes from the file name through
                    // clsGrabacion.GetFromFileName. Names it cannot handle are logged and the
                    // files are kept.
                    clsGrabacion grab = clsGrabacion.GetFromFileName(fInfo.Name, clsVariables.param.IDPais);

                    // Me Voy a Guiar es por los dias que estan establecidos en el Backup de archivos MPG
                    //que sera seguramente mayor a los que estan cuando se copia el archivo 

                    var diasdif = (DateTime.Now.ToUniversalTime() - grab.HoraInicio).TotalDays;

                    // Zero is treated as unset and becomes 12 days. The change is made in memory
                    // only and is not saved to the file.
                    if (clsVariables.param.DiasMPG == 0)
                    {
                        clsVariables.param.DiasMPG = 12;

                    }


                    // Example: with DiasMPG at 12, a file whose start was 12.5 days before now
                    // (UTC) is deleted, while one at exactly 12 days is kept.
                    if (diasdif > clsVariables.param.DiasMPG)
                    {
                        clsLog.WriteLog("Borrando " + fInfo.Name);
                        File.Delete(fInfo.FullName);
                    }




                }
                catch (Exception ex)
                {
                    clsLog.WriteLog("NO puedo revisar si debo borrar " + fInfo.Name + " debido a " + ex.Message);
                }
            }


        }

        /// <summary>
        /// Returns (IDMedio, IP_Local, first column) for each medium listed by TipoServer 2
        /// machines of this country in the MySQL table. On any error it prints the message and
        /// returns an empty list.
        /// </summary>
        public List<Tuple<int, string, string>> get_TablaComputadoras()
        {

            Console.WriteLine("Vamos a revisar a donde va cada archivo de medios por pais...");
            var lista = new List<Tuple<int, string, string>>();
            try
            {
                var comando = "SELECT * FROM dbphash.tbl_computadoras_mono Where TipoServer=2 and IDPais=@IDPais";

                // Connection values come from param_llaves.txt: its third, fourth and fifth lines
                // are the server, user and password.
                var llave_de_acceso = Path.Combine(clsVariables.strDirGeneral, "param_llaves.txt");
                var llaves = File.ReadLines(llave_de_acceso).ToList();

                var conx = "server=" + llaves[2] + ";uid=" + llaves[3] + ";pwd=" + llaves[4] + ";database=dbphash;";

                DataTable dt = new DataTable();

                using (MySql.Data.MySqlClient.MySqlConnection conexion = new MySql.Data.MySqlClient.MySqlConnection(conx))
                {

                    MySql.Data.MySqlClient.MySqlDataAdapter adaptador = new MySql.Data.MySqlClient.MySqlDataAdapter(comando, conexion);
                    adaptador.SelectCommand.Parameters.AddWithValue("@IDPais", clsVariables.param.IDPais);
                    adaptador.Fill(dt);
                }
                foreach (DataRow _r in dt.Rows)
                {
                    if (_r.IsNull("ListaMedios"))
                    {
                        // A null ListaMedios becomes "O", which fails int.TryParse below, so such
                        // a machine adds no entries.
                        _r["ListaMedios"] = "O";
                    }

                }

                foreach (DataRow _r in dt.Rows)
                {

                    // A value such as "15,16" yields two entries with the same IP; entries that
                    // are not integers are skipped.
                    var mediosgraba = _r["ListaMedios"].ToString().Split(',');

                    foreach (var lID in mediosgraba)
                    {
                        int IDMedio = 0;
                        if (int.TryParse(lID, out IDMedio))
                        {
                            lista.Add(new Tuple<int, string, string>(IDMedio, _r["IP_Local"].ToString(), _r[0].ToString()));
                            Console.WriteLine("El IDMedio {0} va en {1}", _r[0].ToString(), _r["IP_Local"].ToString());

                        }
                    }

                }

                return lista;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR RECUPERANDO MAQUINAS" + ex.Message);
                return new List<Tuple<int, string, string>>();
            }


        }
   

    }
}
