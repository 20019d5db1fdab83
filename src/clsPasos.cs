/*
 * Runs numbered processing steps against the fingerprint databases. paso_3105 is an interactive
 * setup that copies a recording template once per medium of this computer and writes a crontab
 * file for those copies. paso_5010 fingerprints the radio versions of one country: it lists
 * unreviewed versions logged in the last 120 days, downloads each mp3, runs an external python
 * fingerprint script, loads the hashes into db_sarv_radio and marks the log row reviewed.
 * paso_5500 runs paso_5010 for five country ids in turn, and paso_5030 matches a program
 * fingerprint file against stored fingerprints by voting on offset differences. The steps read
 * paths from clsVariables, so clsVariables.Start must run first.
 */
using libsarvmono;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using System.Text;
using System.Diagnostics;
using System.Data;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Threading;

namespace caldatec
{
    public class paso_3105
    {
        public paso_3105()
        { }
        /// <summary>
        /// Needs clsVariables.strDirGeneral and clsVariables.param already set, since the script
        /// copy, the key file and the computer lookup all depend on them.
        /// </summary>
        public void Start()
        {
            var file_external = "/home/sarv/server-sarv-deploy/clsGrabacion.py";
            var file_internal= Path.Combine(clsVariables.strDirGeneral,"clsGrabacion.py");


            if (!File.Exists(file_internal))
            {
                // The Exists check keeps an existing local copy; File.Copy without the overwrite
                // flag would throw if the target were present.
                File.Copy(file_external, file_internal);
            }


            Console.WriteLine("Configurando tarjetas para Grabacion...");


            //Buscamos el parametro
            var archivoLlaves = Path.Combine(clsVariables.strDirGeneral, "param_llaves.txt");
           
            var StrSqlTomas = "Select * From dbphash.tbl_computadoras_mono Where IDComputadora='" + clsVariables.param.IDComputadora + "'";

            var dtParam = clsUtilidades.get_DataTableSQL(StrSqlTomas, archivoLlaves);

            // Only the first returned row is read, and its ListaMedios column is a comma-separated
            // list of medium ids that drives one loop pass each.
            var medios = dtParam.Rows[0]["ListaMedios"].ToString().Split(',');

            var template_general_path = "/home/sarv/server-sarv-deploy/paso_100_TARJETA_CANAL_G.py";

            if (!File.Exists(template_general_path))
            {
                Console.WriteLine("NO existe el template para configurar las grabaciones");
                Thread.Sleep(3000);
                return;
            }

            int i =0;
            var tarjetas = string.Empty;
            Console.WriteLine("En esta maquina se deben grabar {0} canales. Por favor coloque la lista de tarjetas ( numeros ) que estan configuradas en esta maquina separadas por comas . Ejemplo 0,1,2,3 . Estos numeros los puede revisar en VLC", medios.Length);
            tarjetas = Console.ReadLine();
            var template_cron = new StringBuilder();
            foreach (var m in medios)
            {
                // Cards pair with media by position, so the operator must enter at least as many
                // card numbers as there are media; with media "12,34" and cards "0,1", medium 12
                // uses card 0 and medium 34 uses card 1.
                var tarjeta = tarjetas.Split(',')[i];
                Console.WriteLine("El IDMedio {0} en que frecuencia se encuentra en esta senal de cable?", m);
                var frecuencia = Console.ReadLine();
                // For card 0, frequency 45 and medium 12 the copy is paso_100_0_45_12_G.py in the
                // general folder; rerunning with the same answers makes File.Copy throw because
                // the target exists.
                var file_new = Path.Combine(clsVariables.strDirGeneral, "paso_100_" + tarjeta + "_" + frecuencia + "_" + m + "_G.py");
                Console.WriteLine("El nuevo nombre es {0}", file_new);
                File.Copy(template_general_path, file_new);
                // Standard cron fields: minute 5 of every hour from 0 to 23, every day.
                template_cron.AppendLine("5 0-23 * * * python " + file_new);
                i += 1;
            }

            Console.WriteLine("Los archivos estan copiados, ahora escribimos el crontab...");
            var archivo_cron = "/home/sarv/Documents/crontab.txt";
            // The file is overwritten with only these lines, and loading it with the printed
            // crontab command replaces the user's whole crontab.
            File.WriteAllText(archivo_cron, template_cron.ToString());
            Console.WriteLine("Finalizado, ahora debe escribir el comando de Ingreso a Cron:");
            Console.WriteLine("crontab {0}", archivo_cron);
        }
	}
    public class paso_5010
    {
	
		#region "Variables Globales"
		/// <summary>
		/// Connection to db_sarv_radio on the server passed to the constructor; used for the hash
		/// and version inserts, while the review flag goes through a different connection.
		/// </summary>
		string strConn = string.Empty;
        string folder_trabajo = string.Empty;
        int IDPais;
		#endregion
		#region "Constructor"
        /// <summary>
        /// The working folder is RA_&lt;IDPais&gt; under strDirTrabajoVersiones; if
        /// clsVariables.Start has not run, that path is empty and the folder is created relative to
        /// the current directory.
        /// </summary>
        public paso_5010(int _IDPais,string ServerDBRadio)
		{
			//El IDPais nos indicaria que se debe procesar en este software
			IDPais = _IDPais;
			folder_trabajo = Path.Combine(clsVariables.strDirTrabajoVersiones, "RA_" + IDPais);
			if (!Directory.Exists(folder_trabajo))
			{
				Directory.CreateDirectory(folder_trabajo);
			}
			strConn = "server=" + ServerDBRadio + ";uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_sarv_radio;";
		}
		#endregion
		
		#region "Metodos Publicos"
		/// <summary>
		/// Processes the versions one at a time and brackets the run with two status reports, the
		/// second carrying elapsed minutes and the number of versions listed.
		/// </summary>
		public void Start()
		{
			Stopwatch mySW = new Stopwatch();
			mySW.Start();
			clsUtilidades.UpdateStatus("Iniciando", IDPais, "Start", 0, 5010, 0, clsVariables.NombrePrograma);
			var lista = get_IDVersionesCreadasEnLog();
			var contador_version = 0;
			foreach (var item in lista)
			{
				contador_version ++;
				Console.WriteLine("Procesando version {0} de {1}", contador_version, lista.Count);
				ProcesarItem(item);
			}
			clsUtilidades.UpdateStatus("Iniciando", IDPais, "Fin en minutos", mySW.Elapsed.TotalMinutes, 5011, Convert.ToUInt64(lista.Count), clsVariables.NombrePrograma);
			Console.WriteLine("Terminado"); 
		}
		/// <summary>
		/// Runs the whole step for IDPais 503 against a database on localhost.
		/// </summary>
		public static void test_dejavu()
		{
			paso_5010 myPaso = new paso_5010(503, "localhost");
			myPaso.Start();
		}
        /// <summary>
        /// Returns one item per unreviewed version: the key is the IDVersion, the file name is
        /// &lt;IDVersion&gt;.mp3 and the URL sits under Audioteca/&lt;country short name in upper
        /// case&gt;. Any error is printed and the list built so far is returned, so Start may
        /// simply process nothing.
        /// </summary>
        public List<clsS3Item> get_IDVersionesCreadasEnLog()
		{
			List<clsS3Item> mylista = new List<clsS3Item>();
			try
			{
                // TipoMedio=3 and a null isRevisadoSARV select the pending versions; Stamp is
                // compared as a yyyy-MM-dd string 120 days back from today.
                var StrSql = "SELECT IDVersion FROM dbphash.tbl_logcreacionversiones Where IDPais=" + IDPais + " and Stamp>'" + DateTime.Now.AddDays(-120).ToString("yyyy-MM-dd") + "' and TipoMedio=3 and isRevisadoSARV is null ";
                var StrConn = clsConexiones.Conexion1(string.Empty);
                var dtVersiones = clsUtilidades.get_DataTableSQLConn(StrSql, StrConn);

				// A country id absent from ListaPaises leaves mypais null, the next line throws,
				// and the catch below returns an empty list.
				var mypais = clsPais.ListaPaises().Where(o => o.IDPais == IDPais).FirstOrDefault();
				//Buscamos en S3 si hay huellas para esta versiones
				string prefix = "Audioteca/" + mypais.NameSmall.ToUpper();
				foreach (DataRow drv in dtVersiones.Rows)
				{
					clsS3Item myS3 = new clsS3Item();
					myS3.Key = drv[0].ToString();
					myS3.IDVersion = Convert.ToInt32(drv[0].ToString());
					myS3.FileName = drv[0].ToString() + ".mp3";
					myS3.Url = "http://s3.amazonaws.com/media.example/" + prefix + "/" + myS3.FileName;
					mylista.Add(myS3);
					Console.WriteLine("{0} -{1} ", myS3.Url, myS3.FileName);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("error recuperando las versiones " + ex.Message);
			}
			Console.WriteLine("Tenemos {0} archivos que procesar", mylista.Count);
			return mylista;
		}
		#endregion

		#region "Metodos Privados"
		/// <summary>
		/// Exceptions are printed and swallowed here, so one failing version does not stop the loop
		/// in Start.
		/// </summary>
		private void ProcesarItem(clsS3Item item)
		{
			try
			{
				//Primero Descargamos OK						
				//Archivo a descargar desde S3
				var file_descargar = Path.Combine(folder_trabajo, item.FileName);
				clsUtilidades.DownloadFile(item.Url, file_descargar,false);
				var IDVersion = item.IDVersion;
				var archivo_huellas = Path.Combine(folder_trabajo, IDVersion + ".txt");
				if (File.Exists(file_descargar))
				{
					// The python script receives the downloaded mp3 path and the path of the text
					// file it must write, one "hash,offset" pair per line.
					var strExe2 = clsVariables.archivo_radio_fp + " " + file_descargar + " " + archivo_huellas;
					clsUtilidades.ExecuteShellCommand(strExe2, "python");
					// When the python step wrote no usable fingerprint file, InsertHuellasSQL
					// throws and the version is not marked reviewed.
					InsertHuellasSQL(archivo_huellas, IDVersion.ToString());
					// Marking happens last, so a failure in the python step or the insert leaves
					// isRevisadoSARV null and the version is selected again on the next run.
					UpdateProcesoVersion(IDVersion);
				}
				else
				{
					Console.WriteLine("NO se pude descargar {0}", item.Url);
					// A failed download records Huellas=-1 in tbl_versiones but does not mark the
					// log row, so the version is still listed next run.
					InsertNoPuedoHuella(IDVersion);
				}
			}
			catch (Exception ex)
			{

				Console.WriteLine("No pude " + ex.Message);
			}
		}
		/// <summary>
		/// Same download, fingerprint and insert sequence as ProcesarItem for a single IDVersion,
		/// building the URL itself instead of taking it from get_IDVersionesCreadasEnLog.
		/// </summary>
		public void ProcesarIDVersion(int IDVersion)
		{
			try
			{
				//Primero Descargamos OK						
				//Archivo a descargar desde S3
				var FileName = IDVersion + ".mp3";
				//S3 Key
				var mypais = clsPais.ListaPaises().Where(o => o.IDPais == IDPais).FirstOrDefault();
				string prefix = "Audioteca/" + mypais.NameSmall.ToUpper();

				var myS3 = "http://s3.amazonaws.com/media.example/" + prefix + "/" + FileName;
				var file_descargar = Path.Combine(folder_trabajo, FileName);
				clsUtilidades.DownloadFile(myS3, file_descargar,false);
				var archivo_huellas = Path.Combine(folder_trabajo, IDVersion + ".txt");
				if (File.Exists(file_descargar))
				{
					var strExe2 = clsVariables.archivo_radio_fp + " " + file_descargar + " " + archivo_huellas;
					clsUtilidades.ExecuteShellCommand(strExe2, "python");
					InsertHuellasSQL(archivo_huellas, IDVersion.ToString());
					UpdateProcesoVersion(IDVersion);
				}
				else
				{
					Console.WriteLine("NO se pude descargar {0}", IDVersion);
					InsertNoPuedoHuella(IDVersion);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("No puedo descargar la version {0}",ex.Message);
			}
		}
        /// <summary>
        /// Replaces the stored hashes of one version: deletes its old rows, sends every line of the
        /// file as one multi-row insert, then adds a tbl_versiones row. Errors are printed and
        /// rethrown so callers skip UpdateProcesoVersion.
        /// </summary>
        public void InsertHuellasSQL(string archivo_huellas, string IDVersion)
        {
            try
            {
                var idVersion = int.Parse(IDVersion);
                var strsql = "Delete From db_sarv_radio.tbl_hash_versiones Where IDVersion=" + idVersion;
				clsUtilidades.ExecuteSQLConn(strsql, strConn);
                //Ingresamos en HashVersiones
                strsql = "Insert into db_sarv_radio.tbl_hash_versiones(IDVersion,Offset,hash,IDPais) Values";
                List<string> lista = new List<string>();
                var lineas = File.ReadAllLines(archivo_huellas).ToList();
                foreach (string linea in lineas)
                {
                    string[] partes = linea.Split(',');
                    // The hash is spliced into the SQL text, so only hex digits are accepted; an
                    // empty hash passes because the pattern allows zero digits.
                    if (!Regex.IsMatch(partes[0], "^[0-9A-Fa-f]*$"))
                    {
                        throw new FormatException("Huella no valida: " + partes[0]);
                    }
                    // The line "A1B2,37" for version 7781 in country 502 becomes
                    // (7781,37,UNHEX('A1B2'),502); a line without a comma throws on partes[1].
                    lista.Add(string.Format("({0},{1},UNHEX('{2}'),{3})", idVersion, Convert.ToInt64(partes[1]), partes[0], IDPais));
                }
                strsql += string.Join(",", lista);
                if (clsUtilidades.ExecuteSQLConn(strsql, strConn) == -1) throw new FormatException("Huellas no ingresadas: " + idVersion);
                //Ingresamos en versiones
                strsql = string.Format("Insert into db_sarv_radio.tbl_versiones(IDVersion, IDPais, Huellas) Values({0},{1},{2})", idVersion, IDPais, lineas.Count);
                clsUtilidades.ExecuteSQLConn(strsql, strConn);
            }
            catch (Exception ex)
            {
                Console.WriteLine("No pude ingresar las huellas {0}",ex.Message);
                throw;
            }
			
        }
        /// <summary>
        /// Huellas=-1 flags a version whose audio could not be downloaded; failures are printed,
        /// not rethrown.
        /// </summary>
        public void InsertNoPuedoHuella(int IDVersion)
        {
            try
            {
                var strsql = string.Format("Insert into db_sarv_radio.tbl_versiones(IDVersion, IDPais, Huellas) Values({0},{1},{2})", IDVersion, IDPais, -1);
                clsUtilidades.ExecuteSQLConn(strsql, strConn);
            }
            catch (Exception ex)
            {
                Console.WriteLine("No pude ingresar las huellas {0}", ex.Message);
            }
        }
        /// <summary>
        /// Uses the Conexion1 connection for the dbphash log table, not the db_sarv_radio field,
        /// and has no catch, so errors reach the caller's handler.
        /// </summary>
        private void UpdateProcesoVersion(int IDVersion)
		{
			var strConn = clsConexiones.Conexion1(string.Empty);
			var strSQL = "Update dbphash.tbl_logcreacionversiones set isRevisadoSARV=1 Where IDVersion="+IDVersion;
			clsUtilidades.ExecuteSQLConn(strSQL, strConn);
		}
		

		#endregion

	}
	public class paso_5030
	{
		#region " Variables Globales "

        /// <summary>
        /// Static and reassigned on every Matcher call.
        /// </summary>
        private static string strConn = string.Empty;
        #endregion

        public paso_5030()
        { }

        #region " Methodos Publicos "
        /// <summary>
        /// Reads a program fingerprint file of "hash,offset" lines, fetches the stored fingerprints
        /// of that country sharing any of those hashes, and for each version prints the most
        /// frequent offset difference, its vote count and that offset in seconds. It ends by
        /// waiting for Enter.
        /// </summary>
        public static void Matcher(string archivo_huellas_programacion,int IDPais)
        {
            strConn = "server=dbmysql3.example;uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_sarv_radio;";
			
			//Hay Ciertos parametros que debieramos parametizar. Por ejemplo la Frecuencia
 			//Frecuencia de la señal
			var mySampleRate = 44100;
			//Window in Matcher
			var myWindowSize = 4096;
			var myWindowsOverlapFactor = 0.5;
            var myTolerance = 20;
            Console.WriteLine("Vamos a comparar las huellas...");
			//Hash Contra la que tenemos que comparar. Contiene Huellas Y Offsets
			var mysample = File.ReadAllLines(archivo_huellas_programacion);
			var hashprog = new Dictionary<string, int>();

			var lista_hashes = new List<string>();
			foreach (var s in mysample)
			{
			    try
			    {
			        var partes=s.Split(',');
			        if (!Regex.IsMatch(partes[0], "^[0-9A-Fa-f]*$"))
			        {
			            continue;
			        }
			        // A repeated hash makes Add throw before its UNHEX entry is added, so only its
			        // first offset is kept and the IN list has no duplicates; lines with a bad
			        // offset are skipped the same way.
			        hashprog.Add(partes[0].ToUpper(),Convert.ToInt32(partes[1]));
			        lista_hashes.Add("UNHEX('" + partes[0] + "')");
			    }
			    catch (Exception ex)
			    {
			    }	
			}
			//Tenemos que Identificar de que Paises giran los hash unicos
			var strsql = @" Select IDVersion, Hex(hash), offset From db_sarv_radio.tbl_fingerprints where IDPais=" + IDPais + " and Vigente=1 and hash In ("+ string.Join(",",lista_hashes)+")";
			var dt=clsUtilidades.get_DataTableSQLConn(strsql,strConn);
			//Tengo todas las huellas
			Console.WriteLine("Tengo {0} huellas",dt.Rows.Count);
			// Field<int> requires the IDVersion column to come back as a 32-bit integer.
			var listaID = dt.AsEnumerable().Select(o => o.Field<int>("IDVersion")).Distinct().ToList();
			foreach (var IDVersion in listaID)
			{
				//Conpute the Match
				//Revisamos la diferencia de offsets que se han encontrado
				var lista_offsets = new List<int>();
				foreach (var row in dt.AsEnumerable().Where(o => o.Field<int>("IDVersion") == IDVersion))
				{
					// HEX() returns upper-case digits and the keys were upper-cased, so lookups
					// match; a stored offset of 540 against a program offset of 40 gives a
					// difference of 500.
					lista_offsets.Add((Convert.ToInt32(row[2])-hashprog[row[1].ToString().ToUpper()]));
				}
				Console.WriteLine("Ya tengo las diferencias son {0}", lista_offsets.Count);
				Console.WriteLine("Vamos con el calculo final....");
				//Necesitamos encontrar el OFFSET en común
				Dictionary<int, int> counterMatches = new Dictionary<int, int>();
				//la cantidad de veces que aparece
				int myCounterMatches = 0;
				// la mayor cantidad de coincidencias
				int countMatches = 0;
				//offset representa la diferencia más frecuente
				int offset = 0;
				//aquí nos aseguramos de quedarnos con el máximo
				foreach (int x in lista_offsets)
				{
					// The TryGetValue result is not used; the lookup only decides between
					// increment and first insert.
					if (counterMatches.TryGetValue(x, out myCounterMatches))
					{
						counterMatches[x]++;
					}
					else
					{
						counterMatches.Add(x, 1);
					}
					// Strict greater-than keeps the earliest difference on ties; for differences
					// 500, 500, 12, 500 the result is offset 500 with count 3.
					if (counterMatches[x] > countMatches)
					{
						offset = x;
						countMatches = counterMatches[x];
					}
				}
				//Lo coloco en segundos los offset
				double OffsetSeg = Math.Round(Convert.ToDouble(offset) / mySampleRate * myWindowSize * myWindowsOverlapFactor, 5);
				Console.WriteLine("Respuesta de comparacion para la version {3}:  Confidence {0},  Offset {1}, Offset-Seg {2}", countMatches, offset, OffsetSeg,IDVersion);
			}
			Console.ReadLine();
		}
		#endregion 
	}
    public class paso_5500
    {
        
        public paso_5500()
        { }

        /// <summary>
        /// Builds a new paso_5010 for each of the five country ids against one database server, one
        /// after another, between start and end status reports sent with country 0.
        /// </summary>
        public void Start()
        {
            var param = Path.Combine(clsVariables.strDirGeneral, "param_radio");
            //Vamos generar las Huellas de las versiones para radio
            //Argentina 502
            //Chile 503
            //Colombia 504
            //Mexico 505
            //Peru 506
            var ServerDB = "dbmysql4.example";
            var paises = "502,503,504,505,506";
            clsUtilidades.UpdateStatus("Iniciando", 0, "Start", 0, 5500, 0, clsVariables.NombrePrograma);
            foreach(var p in paises.Split(','))
            {
                paso_5010 myPaso = new paso_5010(Convert.ToInt32(p), ServerDB);
                myPaso.Start();
            }
            clsUtilidades.UpdateStatus("Finalizado", 0, "End", 0, 5501, 0, clsVariables.NombrePrograma);
        }
    }
}
