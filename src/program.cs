/*
 * Entry point that sets up shared configuration and then runs the numbered processing steps chosen
 * by the first command-line argument, or by a typed command when there is none. Main loads or
 * creates the machine parameters into clsVariables.param, stores the local IP, reports status and
 * repairs names before dispatching. Each step check is a separate if, so every block whose test
 * matches runs in the order written. EjecutarServer2000 chains the video pipeline in a fixed
 * order, and EjecutarServer2100 runs fingerprint processing for five country IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using libsarvmono;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net;
using System.Diagnostics;
using System.Threading;

namespace caldatec
{
	class MainClass
	{
		public MainClass()
		{
		}

		public static void Main(string[] args)
		{
            // Shared settings are initialized before anything else reads clsVariables.
            clsVariables.Start();
            clsVariables.param = clsParametrosComputadora.Get();
			// When no stored parameters are found, Set creates them and its result becomes the
			// shared parameters.
			if (clsVariables.param == null)
			{
				clsVariables.param = clsParametrosComputadora.Set();
			}
			String IP = clsUtilidades.GetLocalIPAddress();
			Console.WriteLine("Local IP: " + IP);
            clsVariables.param.IPLocal = IP;
            // A blank or whitespace-only IP is stored as "ND", so the field is not left empty.
            if (string.IsNullOrWhiteSpace(clsVariables.param.IPLocal)) {
                clsVariables.param.IPLocal = "ND";
            }
			if (clsVariables.param == null)
			{
				Console.WriteLine("Sin parametros no se puede continuar!!!");
				MainClass.Main(null);
			}
			Console.WriteLine("Current IP " + clsUtilidades.GetLocalIPAddress());
            clsLogRadio.ReportStatusGeneral();
            Console.WriteLine("Reportando Archivos locales ...");
			clsLogRadio.ReportArchivosPendientes();
			// These reports and the name repair run on every start, before the mode is known.
			paso_6110.RepararNombres();

			// With no arguments the interactive menu runs and Main returns as soon as it finishes.
			if (args.Length == 0)
			{
				Console.WriteLine("No hay parametros via command line, ejecutamos manual");
				EjecutarManual();
				return;

			}

			// The stopwatch covers every step from here to the total-time line.
			Stopwatch _sw = new Stopwatch();
			_sw.Start();
			// CONF0 returns before the arguments are echoed and before any step runs. It creates a
			// database user with full privileges through a root connection built from
			// clsVariables.PwdRoot, then pauses three seconds.
			if (args[0] == "CONF0")
			{
				Console.WriteLine("Haciendo algunas configuraciones locales");
				String strDatabaseConfig = "server=localhost;uid=root;pwd=" + clsVariables.PwdRoot + ";";
				clsUtilidades.ExecuteSQLConn("CREATE USER 'sarv'@'%' IDENTIFIED BY '<DB_PASSWORD>';", strDatabaseConfig);
				clsUtilidades.ExecuteSQLConn("GRANT ALL PRIVILEGES ON * . * TO 'sarv'@'%';", strDatabaseConfig);
				Console.WriteLine("Variables de directorio creadas!!");
				Thread.Sleep(3000);
				return;
			}

			foreach (String s in args)
			{
				Console.WriteLine("Argumento {0}", s);
			}

			// -version is compared case-insensitively and only prints the program name; the checks
			// below still run.
			if (args[0].ToLower() == "-version")
			{
				Console.WriteLine(clsVariables.NombrePrograma);
			}

			if (args[0] == "0")
			{
				clsParametrosComputadora.Set();
			}

			if (args[0] == "6510")
			{
				new paso_6510(clsVariables.param.IDPais, DateTime.Now).Start();
			}

			// Unlike the other checks this is a substring match, so any first argument containing
			// 2100, such as 12100, starts the 2100 server.
			if (args[0].Contains("2100"))
			{
				EjecutarServer2100();
			}

			if (args[0] == "2000")
			{
				EjecutarServer2000();
			}

			//COMANDOS PARA PROCESAMIENTO AUTOMATICO
			if (args[0] == "2200")
			{
				paso_2200 _p2200 = new paso_2200();
				_p2200.Start(15);
			}

            // Parameters are loaded again here, and the steps below take their country ID from
            // this result.
            clsParametrosComputadora _datosComputadora = clsParametrosComputadora.Get();
            clsVariables.param = _datosComputadora;
            if (args[0] == "1240")
			{
				Console.WriteLine("Paso 1240");

				paso_1240 _p = new paso_1240();
				_p.Start();
				Console.WriteLine("---------------Finalizado paso 1240 --------------");


			}

			if (args[0] == "1290")
			{

				Console.WriteLine("Paso 1290");

				paso_1290 _p = new paso_1290();
				_p.Start(_datosComputadora.IDPais, 12, 45);
				Console.WriteLine("---------------Finalizado paso 1290 --------------");


			}

			if (args[0] == "1225")
			{
				Console.WriteLine("Paso 1225: Sincronizador de Huellas");
				paso_1225 _p1225 = new paso_1225();
				_p1225.Start(_datosComputadora.IDPais);
				Console.WriteLine("---------------Finalizado paso 1225 --------------");


			}

			if (args[0] == "1240")
			{
				Console.WriteLine("Paso 1240: Upload de Archivos");
				paso_1240 _p1240 = new paso_1240();
				_p1240.Start();
				Console.WriteLine("---------------Finalizado paso 1240 --------------");


			}

			if (args[0] == "3101")
			{
				paso_3101 _p3101 = new paso_3101();
				_p3101.Start();
			}

			if (args[0] == "3102")
			{
				paso_3102 _p3102 = new paso_3102();
				_p3102.Start();
			}

            if (args[0] == "3200")
            {
                paso_3200 _pasoVolantilla = new paso_3200();
                _pasoVolantilla.Start();
            }

            if (args[0] == "1265")
            {
                paso_1265 _paso1265 = new paso_1265();
                _paso1265.Start(clsVariables.strDirNoticiasVideos);
            }

            if (args[0] == "5500")
            {
                paso_5500 _paso_5500 = new paso_5500();
                _paso_5500.Start();
            }

            // The arguments 5560, 5561 and 5562 all run the same paso_5560 step.
            if (args[0] == "5560")
            {
                paso_5560 _paso_5560 = new paso_5560();
                _paso_5560.Start();
            }

            if (args[0] == "5561")
            {
                paso_5560 _paso_5560 = new paso_5560();
				_paso_5560.Start();
            }

            if (args[0] == "5562")
            {
                paso_5560 _paso_5560 = new paso_5560();
                _paso_5560.Start();
            }

            if (args[0] == "5550")
			{
				// paso_5550 is built with true here and with false under the argument 55500.
				paso_5550 _paso_5550 = new paso_5550(true);
				_paso_5550.Start();
			}

			if (args[0] == "4100")
			{
				// Runs step 4100 once for each country ID from 502 to 506, five runs in all, each
				// with a new instance.
				for (int IDPais = 502; IDPais < 507; IDPais++)
				{
					paso_4100 _paso_4100 = new paso_4100(IDPais);
					_paso_4100.Start();
				}
			}

			if (args[0] == "55500")
			{
				paso_5550 _paso_5550x = new paso_5550(false);
				_paso_5550x.Start();
			}

			if (args[0] == "55551")
			{
				paso_55551 _p55551 = new paso_55551();
				_p55551.Start();
			}

			if (args[0] == "5551")
			{
				paso_5551 _paso_5551 = new paso_5551();
				_paso_5551.Start();
			}

			if (args[0] == "5555")
			{
				paso_5555 _paso_5555 = new paso_5555();
				_paso_5555.Start();
			}

			if (args[0] == "5540")
			{
				paso_5540 _paso_5540 = new paso_5540();
				_paso_5540.Start();
			}

			if (args[0] == "5545")
			{
				paso_5545 _paso_5545 = new paso_5545();
				_paso_5545.Start();
			}

			// 6100 returns at once, so no later check runs and the total time is not printed.
			if (args[0] == "6100")
            {
                paso_6100 _paso_6100 = new paso_6100(_datosComputadora.IDPais);
                _paso_6100.Start();
                return;
            }

			if (args[0] == "6110")
			{
				paso_6110 _paso_6110 = new paso_6110();
				_paso_6110.Start();
			}

            if (args[0] == "316100")
            {
                paso_316100 _paso_316100 = new paso_316100();
                _paso_316100.Start();
            }

            // 6120 runs the same step as 316100.
            if (args[0] == "6120")
			{
				paso_316100 _paso_316100 = new paso_316100();
				_paso_316100.Start();
			}

            if (args[0] == "316105")
            {
                paso_316105 _paso_316105 = new paso_316105();
                _paso_316105.Start();
            }

            if (args[0] == "316115")
            {
                paso_316115 _paso_316115 = new paso_316115();
                _paso_316115.Start();
            }

            if (args[0] == "316120")
            {
                paso_316120 _paso_316120 = new paso_316120();
                _paso_316120.Start();
            }

			if (args[0] == "316300")
			{
				paso_316300 _paso_316300 = new paso_316300();
				_paso_316300.Start();
			}

			if (args[0] == "316500")
			{
				paso_316500 _paso_316500 = new paso_316500();
				_paso_316500.Start();
			}
            
            if (args[0] == "29")
			{
				// Argument 29 prints the configuration text returned by CrearProfileAWS.
				String strConfigFilesAWS = clsUtilidades.CrearProfileAWS();
				Console.WriteLine(strConfigFilesAWS);

			}


            // The total is printed before RA_COMPARE, so that comparison's time is not included.
            Console.WriteLine("\t\tTiempo Total del Ciclo: {0} segundos", _sw.Elapsed.TotalSeconds);

            // RA_COMPARE reads three more arguments: a version ID, a registro ID and a database
            // server, and with fewer the indexing throws. Matches are printed ordered by second,
            // and the program waits for Enter before returning.
            if (args[0] == "RA_COMPARE")
            {
                int IDVersion = Convert.ToInt32(args[1]);
                ulong IDRegistro = Convert.ToUInt64(args[2]);
                string ServerDB = args[3];

                List<tbl_hash_versiones> _tag = paso_5130.Compare(IDVersion, IDRegistro, ServerDB);

                foreach(tbl_hash_versiones _v  in _tag.OrderBy(o => o.Segundo)) {
                    Console.WriteLine("{0}, {1}, {2}, {3}, {4}",_v.FechaHora, _v.Segundo,_v.Confidence, _v.Offset, _v.Posicion);
                }

                Console.ReadLine();
            }
        }

		/// <summary>
		/// Interactive counterpart of Main's dispatch. It reloads the parameters, reports a
		/// manual-run status, reads one command line, runs every block whose test equals it and
		/// then returns.
		/// </summary>
		private static void EjecutarManual()
		{
			clsParametrosComputadora param = clsParametrosComputadora.Get();
            clsVariables.Start();
			clsVariables.param = param ;
			PropertyInfo[] info = typeof(clsParametrosComputadora).GetProperties();
			foreach (PropertyInfo _prop in info)
			{
			}

			clsUtilidades.UpdateStatusComputadoraMono("Ejecucion Manual de Comando", clsVariables.param.IDComputadora, clsVariables.NombrePrograma);
			Console.WriteLine("Coloque la opcion que desea ejecutar:");
			Console.WriteLine("\t\tEscriba el Numero de Paso ( No todos se ejecutan )");
			String strComando = Console.ReadLine();
			if (strComando == "CONF0")
			{
				Console.WriteLine("Variables de directorio creadas!!");
				// The helper upload script is downloaded only when the local file does not exist
				// yet.
				if (!File.Exists(clsVariables.strArchivoUploadOVH))
				{
					using (WebClient client = new WebClient())
					{
						client.DownloadFile("https://s3.amazonaws.com/sarv/upload_ovh.py", clsVariables.strArchivoUploadOVH);
					}
				}
				Console.WriteLine("Haciendo algunas configuraciones locales");
				String strDatabaseConfig = "server=localhost;uid=root;pwd=" + clsVariables.PwdRoot + ";";
				// Unlike CONF0 on the command line, this creates the user sarv2 rather than sarv.
				clsUtilidades.ExecuteSQLConn("CREATE USER 'sarv2'@'%' IDENTIFIED BY '<DB_PASSWORD>';", strDatabaseConfig);
				clsUtilidades.ExecuteSQLConn("GRANT ALL PRIVILEGES ON * . * TO 'sarv2'@'%';", strDatabaseConfig);
				Console.WriteLine("Variables de directorio creadas!!");
				Thread.Sleep(3000);
				return;
			}
			if (strComando == "0")
			{
				clsParametrosComputadora.Set();
			}

			if (strComando == "2100")
			{
				EjecutarServer2100();
			}

			// 2100500 asks for a country ID, which replaces the default 502, and lists the pending
			// versions by IDVersion. They are processed only on an exact uppercase Y, and a
			// non-numeric country makes Convert throw.
			if (strComando == "2100500")
			{
				Int32 _iPais = 502;
				Console.WriteLine("Que pais desea procesar huellas de las versiones?");
				_iPais = Convert.ToInt32(Console.ReadLine());
				paso_2100 _p = new paso_2100();
				List<clsItemVersionS3> _iv = _p.get_PendingVideos(_iPais);

				foreach (clsItemVersionS3 _vv in _iv.OrderBy(o => o.IDVersion))
				{
					Console.WriteLine(_vv.IDVersion);
				}

				Console.WriteLine("Hay {0} versiones pendientes de procesar", _iv.Count);
				Console.WriteLine("Desea procesarlas (Y/N)?");
				String _respuesta = Console.ReadLine();
				if (_respuesta == "Y")
				{
					_p.Start(_iPais);
				}
			}

			if (strComando == "2000")
			{
				EjecutarServer2000();
			}

			if (strComando == "2200")
			{
				paso_2200 _p2200 = new paso_2200();
				Console.WriteLine("Cuantos dias atras?");
				// The number of days back is read from the console, and a non-numeric entry makes
				// Convert throw.
				Int32 _diasparaatras = Convert.ToInt32(Console.ReadLine());
				_p2200.Start(_diasparaatras);
			}

			if (strComando == "1225")
			{
				Console.WriteLine("Sincronizar las versiones...");
				Console.WriteLine("Paso 1225");
				paso_1225 _p1225 = new paso_1225();
				_p1225.Start(param.IDPais);
				Console.WriteLine("---------------Finalizado paso 1225 --------------");

			}

			if (strComando == "1240")
			{
				Console.WriteLine("Paso 1240: Upload de Archivos");
				paso_1240 _p1240 = new paso_1240();
				_p1240.Start();
				Console.WriteLine("---------------Finalizado paso 1240 --------------");

			}

			if (strComando == "1230")
			{

				Console.WriteLine("Paso 1230: Ejecutar matcher");
				paso_1230 _p1230 = new paso_1230();
				_p1230.Start();
				Console.WriteLine("---------------Finalizado paso 1230 --------------");

			}

			if (strComando == "1235")
			{

				Console.WriteLine("Paso 1235: Insert Monitoreo a DB");
				paso_1235 _p1235 = new paso_1235();
				_p1235.Start();
				Console.WriteLine("---------------Finalizado paso 1235 --------------");

			}

			// Only step 3101 is wrapped here, so its error is printed instead of ending the
			// program.
			if (strComando == "3101")
			{
				try
				{
					paso_3101 _p3101 = new paso_3101();
					_p3101.Start();
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}

			}

			if (strComando == "3102")
			{
				paso_3102 _p3102 = new paso_3102();
				_p3102.Start();

			}

			if (strComando == "3200")
			{
				paso_3200 _p3200 = new paso_3200();
				_p3200.Start();

            }

            if (strComando == "1265")
            {
                paso_1265 _paso1265 = new paso_1265();
                _paso1265.Start(clsVariables.strDirNoticiasVideos);
            }

            if (strComando == "5500")
            {
                paso_5500 _paso_5500 = new paso_5500();
                _paso_5500.Start();
            }

            if (strComando == "5510")
            {
                paso_5510 _paso_5510 = new paso_5510();
                _paso_5510.Start();
            }

            if (strComando == "5551")
            {
                paso_5551 _p5551 = new paso_5551();
                _p5551.Start();
            }

            if (strComando == "5555")
            {
                paso_5555 _p5555 = new paso_5555();
                _p5555.Start();
            }

            if (strComando == "316100")
            {
                paso_316100 _paso_316100 = new paso_316100();
                _paso_316100.Start();
            }
        }

		/// <summary>
		/// Runs the video pipeline in a fixed order. 1200 extracts frames into per-registro
		/// folders, 1210 zips a sample of them, and 1220 writes fingerprints and deletes the
		/// folders, so 1210 has to come before 1220. Steps 1225, 1230, 1235, 1250 and 1240 follow.
		/// No exception is caught here, so a failing step stops the ones after it.
		/// </summary>
		private static void EjecutarServer2000()
		{
            clsVariables.Start();
            clsLog.Start("2000");
			clsLog.WriteLog("Version de Programa " + clsVariables.NombrePrograma);

			List<Tuple<String, Double>> _tiempos = new List<Tuple<string, double>>();
			clsParametrosComputadora parametros = clsParametrosComputadora.Get();

			Stopwatch _sw = new Stopwatch();
			clsLog.WriteLog("Este es el server de procesamiento...");
			clsLog.WriteLog("Revisaremos la carpeta de Videos y extraeremos las huelas y haremos el matcher");
			clsLog.WriteLog("Iniciamos con paso 1200");
			// Restart zeroes the stopwatch before each step, so each tuple holds only that step's
			// seconds.
			_sw.Restart();
			paso_1200 _p1200 = new paso_1200(parametros.IDPais);
			_p1200.Start();
			_tiempos.Add(Tuple.Create<String, double>("Paso 1200", _sw.Elapsed.TotalSeconds));
			clsLog.WriteLog("---------------Finalizado paso 1200 --------------");
			clsLog.WriteLog(String.Format("\t\tTiempo: {0} segundos", _sw.Elapsed.TotalSeconds));

			_sw.Restart();
			clsLog.WriteLog("Paso 1210");
			paso_1210 _p1210 = new paso_1210();
			_p1210.Start();
			_tiempos.Add(Tuple.Create<String, double>("Paso 1210", _sw.Elapsed.TotalSeconds));
			clsLog.WriteLog("---------------Finalizado paso 1210 --------------");
			clsLog.WriteLog(String.Format("\t\tTiempo: {0} segundos", _sw.Elapsed.TotalSeconds));

			_sw.Restart();
			clsLog.WriteLog("Paso 1220");
			paso_1220 _p1220 = new paso_1220();
			_p1220.Start();
			_tiempos.Add(Tuple.Create<String, double>("Paso 1220", _sw.Elapsed.TotalSeconds));
			clsLog.WriteLog("---------------Finalizado paso 1220 --------------");
			clsLog.WriteLog(String.Format("\t\tTiempo: {0} segundos", _sw.Elapsed.TotalSeconds));

			_sw.Restart();
			clsLog.WriteLog("Paso 1225");
			paso_1225 _p1225 = new paso_1225();
			_p1225.Start(parametros.IDPais);
			_tiempos.Add(Tuple.Create<String, double>("Paso 1225", _sw.Elapsed.TotalSeconds));
			clsLog.WriteLog("---------------Finalizado paso 1225 --------------");
			clsLog.WriteLog(String.Format("\t\tTiempo: {0} segundos", _sw.Elapsed.TotalSeconds));

			_sw.Restart();
			clsLog.WriteLog("Paso 1230");
			paso_1230 _p1230 = new paso_1230();
			_p1230.Start();
			_tiempos.Add(Tuple.Create<String, double>("Paso 1230", _sw.Elapsed.TotalSeconds));
			clsLog.WriteLog("---------------Finalizado paso 1230 --------------");
			clsLog.WriteLog(String.Format("\t\tTiempo: {0} segundos", _sw.Elapsed.TotalSeconds));

			_sw.Restart();
			clsLog.WriteLog("Paso 1235");
			paso_1235 _p1235 = new paso_1235();
			_p1235.Start();
			_tiempos.Add(Tuple.Create<String, double>("Paso 1235", _sw.Elapsed.TotalSeconds));
			clsLog.WriteLog("---------------Finalizado paso 1235 --------------");
			clsLog.WriteLog(String.Format("\t\tTiempo: {0} segundos", _sw.Elapsed.TotalSeconds));

			_sw.Restart();
			clsLog.WriteLog("Paso 1250");
			paso_1250 _p1250 = new paso_1250();
			_p1250.Start(parametros.IDPais);
			_tiempos.Add(Tuple.Create<String, double>("Paso 1250", _sw.Elapsed.TotalSeconds));
			clsLog.WriteLog("---------------Finalizado paso 1250 --------------");
			clsLog.WriteLog(String.Format("\t\tTiempo: {0} segundos", _sw.Elapsed.TotalSeconds));

			_sw.Restart();
			clsLog.WriteLog("Paso 1240");
			paso_1240 _p1240 = new paso_1240();
			_p1240.Start();
			_tiempos.Add(Tuple.Create<String, double>("Paso 1240", _sw.Elapsed.TotalSeconds));
			clsLog.WriteLog("---------------Finalizado paso 1240 --------------");
			clsLog.WriteLog(String.Format("\t\tTiempo: {0} segundos", _sw.Elapsed.TotalSeconds));

			clsLog.WriteLog("Finalizado todo el proceso del server del SARV");
			foreach (Tuple<String, Double> _tt in _tiempos)
			{
				clsLog.WriteLog(String.Format("{0}:{1:N2}", _tt.Item1, _tt.Item2));
			}

			// The total is the sum of the recorded step times, not a separate measurement.
			clsLog.WriteLog("Tiempo Total:  " + _tiempos.Sum(o => o.Item2).ToString("N2"));

		}

		/// <summary>
		/// Runs paso_2100 for countries 502 through 506 in turn on one instance, logging after
		/// each.
		/// </summary>
		private static void EjecutarServer2100()
		{
            clsVariables.Start();
            clsLog.Start("2100");
			clsLog.WriteLog("La version es " + clsVariables.NombrePrograma);
			List<Tuple<String, Double>> _tiempos = new List<Tuple<string, double>>();
			clsLog.WriteLog("Este es el server que procesa las huellas");
			paso_2100 _p2100 = new paso_2100();
			_p2100.Start(502);
			clsLog.WriteLog("Finalizado 502");
			_p2100.Start(503);
			clsLog.WriteLog("Finalizado 503");
			_p2100.Start(504);
			clsLog.WriteLog("Finalizado 504");
			_p2100.Start(505);
			clsLog.WriteLog("Finalizado 505");
			_p2100.Start(506);
			clsLog.WriteLog("Finalizado 506");
		}

		/// <summary>
		/// Runs step 1265's ProcesarArchivo on one fixed video path with the value 1, then waits
		/// for Enter.
		/// </summary>
		private static void TestNoticias()
		{
			paso_1265 _paso_1265 = new paso_1265();
			String strComprimido = "/home/sarv/Videos/16_20161124070007.mp4";
			_paso_1265.ProcesarArchivo(strComprimido, 1);
			Console.WriteLine("Terminado");
			Console.ReadLine();
		}

		/// <summary>
		/// Uploads one fixed local file under a fixed container and name through the upload script
		/// path held in clsVariables, passing true as the last argument.
		/// </summary>
		private static void TestUploadOVH()
		{
			Console.WriteLine("Este script busca verificar si se puede cargar archivos a la Nube OVH...");

			clsUtilidades.UploadOVH("/home/sarv/Videos/3047281.mpg", "publis_downloads", "test_sarv", clsVariables.strArchivoUploadOVH, true);

            Console.WriteLine("Terminado");
        }

        

	}
}
