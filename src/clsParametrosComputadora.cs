/*
 * Holds one machine's settings, saved as JSON in a text file under the user's profile, and runs a
 * console wizard that fills them. Get returns the saved settings, or runs Set when no file exists.
 * Set starts from any saved file and asks the common questions, then only those tied to the chosen
 * machine type. It then saves the JSON, stores the object in clsVariables.param, registers the
 * machine over HTTP and, for recording types, starts channel setup. An unparsable number or a
 * missing directory makes Set start over by calling itself, so nothing is saved until every answer
 * is accepted.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace caldatec
{
    /// <summary>
    /// Property bag serialized with Json.NET. Which properties get filled depends on
    /// TipoComputadora, so the rest stay at their defaults or keep values from an earlier saved
    /// file.
    /// </summary>
    public class clsParametrosComputadora
    {

        public clsParametrosComputadora()
        {

        }

        /// <summary>
        /// Set overwrites this with Environment.OSVersion on every run, and ConfigurarCrons picks
        /// the channel-setup step by checking whether it contains "Microsoft".
        /// </summary>
        public string OS { get; set; }

        public string IDComputadora { get; set; }

        /// <summary>
        /// Machine type code chosen in Set: 1 recording, 2 Huellas, 3 reprocess, 4 previous days, 5
        /// backup, 6 radio Huellas processing, 15 recording plus backup, and 40 and 50 for cloud
        /// conversions. Set accepts any integer, and codes without a branch get only the common
        /// answers.
        /// </summary>
        public int TipoComputadora { get; set; }


        public int IDPais { get; set; }

        /// <summary>
        /// Mantener por X dias los archivos MPG
        /// </summary>
        public int DiasMPG { get; set; }

        /// <summary>
        /// Mantener por X dias los archivos MP4
        /// </summary>
        public int DiasMP4 { get; set; }


        public string IPLocal { get; set; }


        /// <summary>
        /// Directorio donde se graban los archivos MPG
        /// </summary>
        public string DirGrabacion { get; set; }
        /// <summary>
        /// Los IDMedios que se van a grabar en esta maquina
        /// </summary>
        public List<int> lista_medios { get; set; }

        /// <summary>
        /// Filled by paso_3101 with one entry per capture card: IDMedio, channel OID, capture
        /// source OID and channel name. paso_3102 turns each entry into hourly scheduled
        /// recordings.
        /// </summary>
        public List<Tuple<int, int, int, string>> lista_medios_canales { get; set; }



        /// <summary>
        /// Solamente debe activarse si la computadora es de procesamiento MONO...
        /// </summary>
        public string ArchivoDBGrabacion { get; set; }


        /// <summary>
        /// Si este paramentro esta llenou - este SP reporta a la puntuacion de la hueall
        /// Un mismo server puede tener ligado solamente un server de produccion
        /// </summary>
        public string IDComputadora_Parent { get; set; }


        /// <summary>
        /// Cual es la IP del Servidor de Procesamiento de Huella, para validar si la huella vino de un duplicado ( en este caso no es una huella )
        /// </summary>
        public string IP_Parent { get; set; }


        /// <summary>
        /// Colocar la IPLocal si tenemos muchos discos externos
        /// QUE EL SERVICIO inicien lo que tenga q iniciar 
        /// </summary>
        public string IDComputadora_Reproceso { get; set; }


        /// <summary>
        /// Este es el computador " principal " que va a hacer el bloqueo - maestro para el reproceso
        /// </summary>
        public string IP_Reproceso { get; set; }



        /// <summary>
        /// Cuantos dias atras van a procesarse 
        /// </summary>
        public int DiasAnteriores { get; set; }



        /// <summary>
        /// Parte 1 del Directorio donde se guardan los MPG y MP4
        /// </summary>
        public string DirMPG_1 { get; set; }

        /// <summary>
        /// Parte 2 del Directorio donde se guardan los MPG y MP4
        /// </summary>
        public string DirMPG_2 { get; set; }

        /// <summary>
        /// MP4 backup directory, set only for types 5 and 15, which require it to exist already.
        /// </summary>
        public string DirMP4_1 { get; set; }

        /// <summary>
        /// Second MP4 backup directory; it falls back to DirMP4_1 when the answer is blank or is
        /// not an existing directory.
        /// </summary>
        public string DirMP4_2 { get; set; }

        /// <summary>
        /// Archivo que se guarda en el directorio personal del usuario...
        /// </summary>
        public static string ArchivoParamGenerales = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),  "param_generales_computadora1.txt");

        /// <summary>
        /// Interactive wizard. On success the returned object is also saved to
        /// ArchivoParamGenerales and placed in clsVariables.param.
        /// </summary>
        public static clsParametrosComputadora Set()
        {
            clsParametrosComputadora objparam = new clsParametrosComputadora();
            // This empty list is kept only when no saved file exists, because a loaded file
            // replaces the whole object, list included.
            objparam.lista_medios = new List<int>();
            if (File.Exists(ArchivoParamGenerales))
            {
                string jsont = File.ReadAllText(ArchivoParamGenerales);

                // Loading the previous file keeps fields the chosen type does not ask for, such as
                // ArchivoDBGrabacion or lista_medios_canales from an earlier channel setup.
                objparam = JsonConvert.DeserializeObject<clsParametrosComputadora>(jsont);
            }
            objparam.OS = Environment.OSVersion.ToString();

            Console.WriteLine("Vamos a establecer los parametros de esta computadora");
            Console.WriteLine("Que tipo de Maquina es:");
            Console.WriteLine("1 --> Grabacion ");
            Console.WriteLine("2 --> Huellas ");
            Console.WriteLine("3 --> Reproceso ");
            Console.WriteLine("4 --> Dias Anteriores ");
            Console.WriteLine("5 --> Backup ");
            Console.WriteLine("6 --> Procesamiento Huellas Radio ");
            Console.WriteLine("15 --> Grabacion y Backup ");
            Console.WriteLine("40 --> Proceso Versiones MPG a Huellas ( Cloud )");
            Console.WriteLine("50 --> Proceso Versiones MPG a Mp4 ( Cloud )");

            string res = Console.ReadLine();

            int idcomp = 0;


            // A non-numeric answer restarts the whole wizard through recursion. Each restart
            // rereads the saved file, so answers given in this pass are lost, and each retry adds
            // a stack frame.
            if (!int.TryParse(res, out idcomp))
            {
                Console.WriteLine("Su opcion no es permitida!!");
                return Set();
            }
            // Any integer is accepted here, including codes that match no branch below.
            objparam.TipoComputadora = idcomp;

            Console.WriteLine("Esta computadora se configura para " + Environment.OSVersion.ToString());


            Console.WriteLine("Cual es el Nombre ( IDComputadora ) que desea darle a esta maquina");
            // Used as typed, with no check for empty text or uniqueness.
            objparam.IDComputadora = Console.ReadLine();

            Console.WriteLine("Cual es el IDPais?");
            res = Console.ReadLine();


            int idpais = 0;

            if (!int.TryParse(res, out idpais))
            {
                Console.WriteLine("Su opcion no es permitida!!");
                return Set();
            }

            objparam.IDPais = idpais;

            Console.WriteLine("Cual es el IP de esta computadora?");
            // Not validated; CrearIDComputadora sends it as IPLocal.
            objparam.IPLocal = Console.ReadLine();

            // Recording branch, for types 1 and 15. The '|' operator evaluates both comparisons,
            // which gives the same result as '||' here.
            if (idcomp == 1 | idcomp == 15)
            {


                Console.WriteLine("Coloque la direccion del directorio donde se graban los archivos MPG ( El directorio debe existir ya )");
                res = Console.ReadLine();
                // The directory must already exist; the wizard never creates it.
                if (!Directory.Exists(res))
                {
                    Console.WriteLine("Su opcion no es permitida!!");
                    return Set();
                }
                objparam.DirGrabacion = res;

                Console.WriteLine("Coloque los IDMedios ( IDMedio de Lanrabex ) que se grabaran en esta computadora, la configuracion de las grabaciones es en otro paso.");
                Console.WriteLine("Coloque los IDMedios separados por comas ',' . Por ejemplo :  15,16,21");
                res = Console.ReadLine();
                // Example: "15,16,21" yields [15, 16, 21]. int.TryParse accepts spaces around each
                // number, but an empty entry, as in "15,,16" or a blank answer, fails and restarts
                // the wizard.
                string[] mids = res.Split(',');
                // Replaces any list loaded from the file, so the new answer becomes the full set
                // of media.
                objparam.lista_medios = new List<int>();
                foreach (var i_mid in mids)
                {
                    // idpais is reused as a scratch variable. objparam.IDPais was already
                    // assigned, so overwriting the local does not change it.
                    idpais = 0;
                    if (!int.TryParse(i_mid, out idpais))
                    {
                        Console.WriteLine("Su opcion no es permitida!!");
                        return Set();
                    }

                    objparam.lista_medios.Add(idpais);
                }






            }
            // Backup
            if (idcomp == 5 | idcomp == 15)
            {

                // Backup branch, for types 5 and 15, so type 15 answers both this and the
                // recording branch. Retention days are not range-checked, so zero or negative
                // values are stored; paso_3200 treats a stored 0 as 12.
                Console.WriteLine("Segun el tamano de su disco duro,cuantos dias debe guardar los MPG? (Ideal 12 )");
                res = Console.ReadLine();

                idpais = 0;

                if (!int.TryParse(res, out idpais))
                {
                    Console.WriteLine("Su opcion no es permitida!!");
                    return Set();
                }

                objparam.DiasMPG = idpais;

                Console.WriteLine("Segun el tamano de su disco duro,cuantos dias debe guardar los MP4? (Ideal 45 )");
                res = Console.ReadLine();

                idpais = 0;

                if (!int.TryParse(res, out idpais))
                {
                    Console.WriteLine("Su opcion no es permitida!!");
                    return Set();
                }
                objparam.DiasMP4 = idpais;

                Console.WriteLine("Coloque la direccion del directorio donde se guardan los archivos MPG despues de procesados ( Backup ) ( El directorio debe existir ya )");
                res = Console.ReadLine();
                if (!Directory.Exists(res))
                {
                    Console.WriteLine("Su opcion no es permitida!!");
                    return Set();
                }
                objparam.DirMPG_1 = res;

                Console.WriteLine("Si la computadora tiene 2 discos duros, coloque la direccion del segundo directorio MPG, si no lo tiene, puede dejarlo en blanco");
                res = Console.ReadLine();
                // A blank answer is not an existing directory, so the second MPG path then falls
                // back to the first.
                if (Directory.Exists(res))
                {
                    objparam.DirMPG_2 = res;
                }
                else
                {
                    objparam.DirMPG_2 = objparam.DirMPG_1;
                }


                Console.WriteLine("Coloque la direccion del directorio donde se guardan los archivos MP4 despues de procesados ( Backup ) ( El directorio debe existir ya )");
                res = Console.ReadLine();
                if (!Directory.Exists(res))
                {
                    Console.WriteLine("Su opcion no es permitida!!");
                    return Set();
                }
                objparam.DirMP4_1 = res;

                Console.WriteLine("Si la computadora tiene 2 discos duros, coloque la direccion del segundo directorio MP4, si no lo tiene, puede dejarlo en blanco");
                res = Console.ReadLine();
                if (Directory.Exists(res))
                {
                    objparam.DirMP4_2 = res;
                }
                else
                {
                    objparam.DirMP4_2 = objparam.DirMP4_1;
                }




            }

            // Huellas
            if (idcomp == 2 | idcomp == 3)
            {


                // Types 2 and 3 share this branch. They store a parent machine ID, shorter
                // retention and the reprocessing machine's ID, with no check that those IDs exist.
                Console.WriteLine("Cual es el IDComputadora de la computadora maestra ( Padre ) ?");
                objparam.IDComputadora_Parent = Console.ReadLine();


                Console.WriteLine("Segun el tamano de su disco duro,cuantos dias debe guardar los MPG? (Ideal 2 )");
                res = Console.ReadLine();

                idpais = 0;

                if (!int.TryParse(res, out idpais))
                {
                    Console.WriteLine("Su opcion no es permitida!!");
                    return Set();
                }

                objparam.DiasMPG = idpais;

                Console.WriteLine("Segun el tamano de su disco duro,cuantos dias debe guardar los MP4? (Ideal 5 )");
                res = Console.ReadLine();

                idpais = 0;

                if (!int.TryParse(res, out idpais))
                {
                    Console.WriteLine("Su opcion no es permitida!!");
                    return Set();
                }
                objparam.DiasMP4 = idpais;

                Console.WriteLine("Cual es el IDComputadora que hace el reproceso de dias anteriores?");
                objparam.IDComputadora_Reproceso = Console.ReadLine();

            }


            //DiasAnteriores   
            if (idcomp == 4)
            {


                Console.WriteLine("Cual es el IDComputadora de la computadora maestra ( Padre ) ?");
                objparam.IDComputadora_Parent = Console.ReadLine();


                Console.WriteLine("Cuantos dias atras debe la maquina buscar por publicidad?");
                // Type 4 stores how many days back to search; other types leave DiasAnteriores
                // unchanged.
                if (!int.TryParse(Console.ReadLine(), out int dias))
                {
                    Console.WriteLine("Su opcion no es permitida!!");
                    return Set();
                }
                objparam.DiasAnteriores = dias;


            }

            Console.WriteLine("Muy Bien, ya tengo los parametros!!!");

            // The file is written before registration and channel setup, so a network failure in
            // CrearIDComputadora still leaves the answers saved.
            string json = JsonConvert.SerializeObject(objparam);
            File.WriteAllText(ArchivoParamGenerales, json);


            // CrearIDComputadora and ConfigurarCrons read clsVariables.param rather than objparam,
            // so it must be assigned before they run.
            clsVariables.Start();
            clsVariables.param = objparam;

            CrearIDComputadora();
            ConfigurarCrons();

            
            return objparam;

        }

        /// <summary>
        /// Returns the saved settings without any prompt when the file exists; otherwise it runs
        /// the full wizard. A parse failure of the file is not caught here.
        /// </summary>
        public static clsParametrosComputadora Get()
        {
            if (File.Exists(ArchivoParamGenerales))
            {
                string jsont = File.ReadAllText(ArchivoParamGenerales);

                clsParametrosComputadora objparam = JsonConvert.DeserializeObject<clsParametrosComputadora>(jsont);
                return objparam;
            }
            else
            {
                return Set();
            }


        }

        /// <summary>
        /// Registers this machine with the dashboard service by query string; values are
        /// URL-encoded.
        /// </summary>
        public static void CrearIDComputadora()
        {
            // Registration is a single GET request, and the response text is only printed, never
            // checked.
            using (WebClient wc = new WebClient())
            {

                var url = "http://health.example/DashboardQuasarioMono/CrearComputadora?";
                // TipoServer and IDPais are integers and go in unencoded, and the json parameter
                // is always sent empty. For example, lista_medios [15, 16] becomes "15,16" before
                // encoding.
                url += string.Format("IDComputadora={0}&IPLocal={1}&TipoServer={2}&NombreVersion={3}&ListaMedios={4}&IDPais={5}&json={6}"
                                    , libsarvmono.UrlHelper.Encode(clsVariables.param.IDComputadora)
                                    , libsarvmono.UrlHelper.Encode(clsVariables.param.IPLocal)
                                    , clsVariables.param.TipoComputadora
                                    , libsarvmono.UrlHelper.Encode(clsVariables.NombrePrograma)
                                    , libsarvmono.UrlHelper.Encode(string.Join(",", clsVariables.param.lista_medios))
                                    , clsVariables.param.IDPais
                                    , string.Empty
                       );

                var content_resp = wc.DownloadString(url);

                Console.WriteLine("Respuesta de creacion de esta computadora:" + content_resp);
            }
        }


        public static void ConfigurarCrons()
        {
            // On Windows, Environment.OSVersion.ToString() begins with "Microsoft", so that branch
            // picks paso_3101 and any other platform gets paso_3105. In both branches only types 1
            // and 15 get a channel-setup step.
            if (clsVariables.param.OS.Contains("Microsoft"))
            {

                if (clsVariables.param.TipoComputadora == 1 || clsVariables.param.TipoComputadora == 15)
                {
                    // paso_3101 reads the recording database, asks which channel each card
                    // records, saves the choice and schedules the recordings.
                    var paso = new paso_3101();
                    paso.Start();

                }
            }
            else
            {

                if (clsVariables.param.TipoComputadora == 1 || clsVariables.param.TipoComputadora == 15)
                {
                    var paso = new paso_3105();
                    paso.Start();
                }



            }

        }

    }
}
