/*
 * Takes .mp3 recordings whose file names are numeric record IDs and cuts each into short clips
 * across its first hour. It runs an external Python fingerprint script on every clip and writes
 * the resulting hashes to MySQL, then deletes the working files. Start picks up to
 * NumeroProcesadores files that pass SePuedeProcesar, runs ProcesarItem on them in parallel tasks
 * and calls itself again for the next batch. ArchivosIntentados is the state that stops a file
 * being picked twice in one run. Start_Old and Start_OneThread walk the whole directory without
 * the status check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace caldatec
{
	public class paso_5110
	{
		private string DirArchivosMP3;
		private string ServerDB;
		private string strConnLocal=string.Empty;
		/// <summary>
		/// Batch size and the number of tasks started per round; the constructor sets it to 2.
		/// </summary>
		private int NumeroProcesadores=1;
		/// <summary>
		/// Counts accepted files across the recursive Start calls; it is only read for the final
		/// log line.
		/// </summary>
		private int ArchivosProcesados=0;
		private string strConnNube;
		private List<string> ArchivosIntentados = new List<string>();

		public paso_5110(string _DirArchivos, string _Server)
		{
			ServerDB=_Server;
			DirArchivosMP3 = _DirArchivos;
			// Connection used by InsertHuellasSQL for the hash and programacion tables.
			strConnLocal="server="+ServerDB+ ";uid=sarv;pwd=" + clsVariables.PwdSarv + ";database=db_sarv_radio;";
			NumeroProcesadores=2;
			
			// Second connection, used only by SePuedeProcesar to read the status table.
			strConnNube="server=dbmysql4.radiodata.example;uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_sarv_radio;";
			Console.WriteLine("Clase creada");
		}

		public void Start()
		{
			Stopwatch cronometro = new Stopwatch();
			cronometro.Start();

			// The directory is listed again on each call, so files deleted by ProcesarItem or by
			// the rejection branch drop out of the next listing.
			var archivos_mp3 = Directory.GetFiles(DirArchivosMP3).ToList();
			List<string> archivos_total=new List<string>();

			//Vamos a limpiar la lista de los archivos que no necesitamos
			foreach(var archivo in archivos_mp3)
			{
				// A file already handed to ProcesarItem in this run is not taken again.
				if(ArchivosIntentados.Contains(archivo))
				{
					continue;
				}
				var fi= new FileInfo(archivo);
				// The name minus ".mp3" must parse as a number, e.g. "12345.mp3" gives 12345.
				var IDRegistroDB = Convert.ToUInt64( fi.Name.Replace(".mp3", string.Empty));
				var sePuede = SePuedeProcesar(IDRegistroDB);
				if(sePuede==false)
				{
					// A file that fails the status check is deleted from disk, not just skipped.
					File.Delete(archivo);
					Console.WriteLine("El archivo {0} no se procesa porque ya esta en la base de datos", archivo);
				}
				else
				{
					ArchivosProcesados++;
					archivos_total.Add(archivo);
				}
				// Rejected files don't count toward the batch, so the scan goes on past them until
				// NumeroProcesadores files are accepted or the listing ends.
				if(archivos_total.Count>=NumeroProcesadores)
				{
					break;
				}
			}

			// An empty batch ends the chain of recursive calls after logging the running total.
			if(archivos_total.Count==0)
			{
				clsLogRadio.WriteLog(51103, string.Format("Terminado {1} archivos en {0} minutos", cronometro.Elapsed.TotalMinutes, ArchivosProcesados));
				return;
			}

			clsLogRadio.WriteLog(51101, "Vamos a Procesar "+archivos_total.Count+" archivos. Procesadores = "+NumeroProcesadores);
			// Recorded before processing, so a file that ProcesarItem leaves on disk after an
			// error is not picked again in this run.
			ArchivosIntentados.AddRange(archivos_total);

			// archivos_total never holds more than NumeroProcesadores entries here, so this loop
			// makes a single pass.
			for(int x=0; x < archivos_total.Count; x+=NumeroProcesadores)
			{
				Task[] tasks = new Task[NumeroProcesadores ];
				Console.WriteLine("Valor x="+x);
				for(int k=0; k <NumeroProcesadores; k++)
				{
					// Copied into a fresh local on each iteration so each lambda captures its own
					// index instead of the changing k.
					int index = x + k;

					if(index < archivos_total.Count)
					{
						tasks[k] = Task.Factory.StartNew( () => { 
						var fi= new FileInfo(archivos_total[index]);
						var IDRegistroDB = Convert.ToUInt64( fi.Name.Replace(".mp3", string.Empty));
						Console.WriteLine("Procesando Archivo {0} de {1}", IDRegistroDB, archivos_total.Count);
						ProcesarItem(archivos_total[index]);
						});
					}
					else
					{
						// Unused slots get a no-op task so the array has no null entries, which
						// Task.WaitAll rejects.
						tasks[k] = Task.Factory.StartNew( () => {
							Console.WriteLine("Archivo no necesario "+ index);
						});
					}
				}

				Console.WriteLine("Esperando que todos terminen...");
				// The whole batch finishes before the recursive call lists the directory again.
				Task.WaitAll(tasks);			
			}
			
			// Recurses for the next batch; this ends when every file has been removed, rejected by
			// the status check or tried once in this run.
			Start();
		}

		/// <summary>
		/// Processes the full listing in batches of NumeroProcesadores without the status check or
		/// the attempted-file list.
		/// </summary>
		public void Start_Old()
		{
			Stopwatch cronometro = new Stopwatch();
			cronometro.Start();

			var archivos_mp3 = Directory.GetFiles(DirArchivosMP3).ToList();
			clsLogRadio.WriteLog(51101, "Vamos a Procesar "+archivos_mp3.Count+" archivos. Procesadores = "+NumeroProcesadores);

			for(int x=0; x < archivos_mp3.Count; x+=NumeroProcesadores)
			{
				Task[] tasks = new Task[NumeroProcesadores ];
				Console.WriteLine("Valor x="+x);
				for(int k=0; k <NumeroProcesadores; k++)
				{
					int index = x + k;

					if(index < archivos_mp3.Count)
					{
						tasks[k] = Task.Factory.StartNew( () => { 
						Console.WriteLine("Procesando Archivo {0} de {1}", index, archivos_mp3.Count);
						clsLogRadio.WriteLog(51102, string.Format("Procesando archivo de programacion {0} de {1}", x, archivos_mp3.Count));
						ProcesarItem(archivos_mp3[index]);
						});
					}
					else
					{
						tasks[k] = Task.Factory.StartNew( () => {
							Console.WriteLine("Archivo no necesario "+ index);
						});
					}
				}

				Console.WriteLine("Esperando que todos terminen...");
				Task.WaitAll(tasks);			
			}

			Console.WriteLine("Terminado en {0} minutos", cronometro.Elapsed.TotalMinutes);
			clsLogRadio.WriteLog(51103, string.Format("Terminado {1} archivos en {0} minutos", cronometro.Elapsed.TotalMinutes, archivos_mp3.Count));
		}

		/// <summary>
		/// Processes files one at a time, writing status step 5110 before and 5111 after, with
		/// elapsed minutes and the file count.
		/// </summary>
		public void Start_OneThread()
		{
			Stopwatch cronometro = new Stopwatch();
			cronometro.Start();
			libsarvmono.clsUtilidades.UpdateStatus("Iniciando", 0, clsVariables.param.IDComputadora, 0, 5110, 0, clsVariables.NombrePrograma);

			var archivos_mp3 = Directory.GetFiles(DirArchivosMP3).ToList();
			clsLogRadio.WriteLog(51101, "Vamos a Procesar "+archivos_mp3.Count+" archivos");

			int x=0;
			foreach(var archivo in archivos_mp3)
			{
				x++;
				Console.WriteLine("Procesando version {0} de {1}", x, archivos_mp3.Count);
				clsLogRadio.WriteLog(51102, string.Format("Procesando archivo de programacion {0} de {1}", x, archivos_mp3.Count));
				ProcesarItem(archivo);
			}
			
                        libsarvmono.clsUtilidades.UpdateStatus("Iniciando", 0, clsVariables.param.IDComputadora, cronometro.Elapsed.TotalMinutes, 5111, Convert.ToUInt64(archivos_mp3.Count), clsVariables.NombrePrograma);
			Console.WriteLine("Terminado en {0} minutos", cronometro.Elapsed.TotalMinutes);
			clsLogRadio.WriteLog(51103, string.Format("Terminado {1} archivos en {0} minutos", cronometro.Elapsed.TotalMinutes, archivos_mp3.Count));
		}

		public void ProcesarItem(string Archivo)
		{
			Console.WriteLine("Procesando archivo {0}", Archivo);
			Stopwatch cronometro = new Stopwatch();
			cronometro.Start();
			try
			{	
				FileInfo fi = new FileInfo(Archivo);
				ulong IDRegistroDB = Convert.ToUInt64( fi.Name.Replace(".mp3", string.Empty));


				// Status written with 0 at the start and again at the end with elapsed seconds and
				// 1.
				clsLogRadio.WriteStatus(5110, IDRegistroDB,0,0, string.Empty, null);
				//Segundos a cortar
				int LargoClip=5;
				int TiempoEntreFrames=5;
				
				libsarvmono.clsGrabacion grabacion =libsarvmono.clsGrabacion.GetFromIDRegistro(IDRegistroDB);
				
				var DirGenerarHuellas= Path.Combine(clsVariables.strDirHuellasProgramacion, "RA_"+ IDRegistroDB);
				libsarvmono.clsUtilidades.CreateDirectory(DirGenerarHuellas);
				int reg_insert=0;

				// Offsets step by LargoClip+TiempoEntreFrames = 10, so clips start at 0, 10, …,
				// 3590: 360 five-second clips.
				for(int i=0; i < 3600 ; i+=LargoClip+TiempoEntreFrames)
				{
					reg_insert++;
				
					// A failed clip is only printed, and the loop moves on to the next offset.
					try
					{
						List<string> text = new List<string>();
						Stopwatch cronometroloop = new Stopwatch();
						cronometroloop.Start();

						// Clip named ID_offset.mp3, e.g. 12345_120.mp3; its hash output takes the
						// same name with .txt.
						var archivo_final_mp3 = Path.Combine(DirGenerarHuellas, IDRegistroDB.ToString()+"_"+i +".mp3");
						//iba desde 0 hasta 3600, dando saltos...
						libsarvmono.clsFFMPEG.ClipFile(Archivo,archivo_final_mp3,i,LargoClip, "ffmpeg" ,string.Empty);
						text.Add(string.Format("Clip en {0:N2}", cronometroloop.Elapsed.TotalSeconds));
						
						var archivo_mp3_temp_huellas=  archivo_final_mp3.Replace(".mp3",".txt");
						var param_radio_fp = clsVariables.archivo_radio_fp + " " + archivo_final_mp3 + " " + archivo_mp3_temp_huellas;

						// The script gets the clip path and the output text path as its two
						// arguments.
						libsarvmono.clsUtilidades.ExecuteShellCommand(param_radio_fp, "python");
						text.Add(string.Format("Huellas en {0:N2}", cronometroloop.Elapsed.TotalSeconds));
						
						InsertHuellasSQL(archivo_mp3_temp_huellas, grabacion, i);
						text.Add(string.Format("Ingreso a DB en {0:N2}", cronometroloop.Elapsed.TotalSeconds));

						Console.WriteLine("\n\n\n\n\n\n\n\n\n");
						foreach(var muestra in text)
						{
							Console.WriteLine(muestra);
						}
						Console.WriteLine("\n\n\n\n\n\n\n\n\n");
					}
					catch(Exception ex)
					{
						Console.WriteLine("Error A en el loop de procesar huellas {0} --> {1}", Archivo, ex.Message);
					}
				}
				// Runs after all offsets, even if some clips failed; on an exception before this
				// point the outer catch only logs and the source file stays on disk.
				Directory.Delete(DirGenerarHuellas,true);
				File.Delete(Archivo);
				clsLogRadio.WriteStatus(5110, IDRegistroDB,cronometro.Elapsed.TotalSeconds,1, string.Empty, null);
			}
			catch(Exception ex)
			{
				clsLogRadio.WriteLog( -5110 ,"Error: " + ex.Message + ". Archivo: "+ Archivo );
			}
		}

		/// <summary>
		/// Sends a delete of existing rows for this record and second, then one multi-row insert,
		/// as a single batch; paso records the stage reached for the error log.
		/// </summary>
		public void InsertHuellasSQL(string archivo_huellas, libsarvmono.clsGrabacion g, int Segundo)
		{
			string paso="1:";
			try
			{
				// DELETE First
				Console.WriteLine("Procedemos a ingresar huellas a la base de datos");
				string sqlinsert= "Delete From db_sarv_radio.tbl_hash_programacion Where IDRegistro="+g.IDRegistro +" and Segundo="+ Segundo+ ";";
				sqlinsert+=" Insert into db_sarv_radio.tbl_hash_programacion(IDRegistro,Offset,hash,IDPais, FechaHora, IDMedio,Segundo) Values";
				
				List<string> valores = new List<string>();
				var lines = File.ReadAllLines(archivo_huellas).ToList();
				paso="1.5:"+valores.Count;

				foreach(var line in lines)
				{
					// Each line is read as "hash,offset"; a line whose second field is not a whole
					// number is skipped, but a line with no comma throws and aborts the whole
					// file.
					var listline = line.Split(new char[]{ ',' });
					long offset;
					if(!long.TryParse(listline[1].Trim(), out offset))
					{
						continue;
					}
					// Backslashes and single quotes are doubled so the hash stays inside the SQL
					// literal; UNHEX turns the hex text into binary.
					var hash = listline[0].Replace("\\", "\\\\").Replace("'", "''");
					valores.Add(string.Format("({0},{1},UNHEX('{2}'),{3}, '{4}',{5},{6})",g.IDRegistro, offset, hash,g.IDPais, g.HoraInicio.ToString("yyyy-MM-dd HH:mm"), g.Canal,Segundo));
				}
				
				paso="2:"+valores.Count;
				// With no hash lines only the delete runs; the programacion row is still written.
				if(valores.Count>0) sqlinsert+=  string.Join(",", valores);
				else sqlinsert= sqlinsert.Remove(sqlinsert.IndexOf(" Insert into"));
				
				var errordata = libsarvmono.clsUtilidades.ExecuteSQLConn(sqlinsert, strConnLocal);
				
				paso="3:"+valores.Count;
				// A result above -1 is taken as success; only then is the programacion row written
				// with the number of hashes.
				if(errordata>-1)
				{
					//insertamos en la programacion local para no volver a generar las huellas
					sqlinsert= string.Format("Insert into db_sarv_radio.tbl_programacion(IDRegistro, IDPais, Huellas, FechaHora, IDMedio, Segundo) Values({0},{1},{2}, '{3}',{4}, {5})",g.IDRegistro, g.IDPais, valores.Count, g.HoraInicio.ToString("yyyy-MM-dd HH:mm"), g.Canal, Segundo);
					paso="4:"+valores.Count;
					libsarvmono.clsUtilidades.ExecuteSQLConn(sqlinsert, strConnLocal);
					paso="5:"+valores.Count;
				}
				
			}
			catch(Exception ex)
			{ 
				Console.WriteLine("No pude ingresar las huellas {0}--->{1}: {2}",ex.Message, paso, archivo_huellas);
				clsLogRadio.WriteLog( -5110 ,"Error: " + ex.Message + ". Archivo: "+ g.IDRegistro+" Seg: "+Segundo+";Paso:"+ paso );
			}
		}
		
		/// <summary>
		/// Replaces the directory, server and local connection, then runs Start; the status
		/// connection set by the constructor is left as it was.
		/// </summary>
		public void Test()
		{
			var dir = "/home/sarv/Music/Tests";
			var _server="dbmysql4.radiodata.example";
			
			DirArchivosMP3 = dir;
			ServerDB=_server;
			strConnLocal="server="+ _server+ ";uid=sarv;pwd=" + clsVariables.PwdSarv + ";database=db_sarv_radio;";
			
			Start();
		}
		
		/// <summary>
		/// Reads the newest (highest ID) status row for step 5110 with Tipo 0. The file can be
		/// processed if there is no such row or its stamp is more than 4 days away: 5 days ago
		/// gives true, 2 days ago gives false.
		/// </summary>
		public bool SePuedeProcesar(ulong IDRegistro)
		{
			string strqry = "Select Stamp From tbl_status Where IDRegistro="+IDRegistro+" and Paso=5110 and Tipo=0 Order By ID Desc ";
			DataTable dt = libsarvmono.clsUtilidades.get_DataTableSQLConn(strqry, strConnNube );
			if (dt.Rows.Count==0)
			{
				return true;
			}
			
			DateTime dt_1= Convert.ToDateTime(dt.Rows[0][0]);
			var dias = Math.Abs( (DateTime.Now - dt_1).TotalDays );
			if(dias > 4)
			{
				return true;
			}

			return false;
		}
		
		
	}
}
