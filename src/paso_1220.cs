/*
 * Writes one fingerprint text file per frame folder and then deletes that folder. paso_1220 walks
 * every folder under the compressed directory and resolves its numeric name to a recording. It
 * builds an output path from the registro ID and the fingerprint version and hands it, with the
 * folder, to clsPaso220. clsPaso220 computes color hashes for the folder's files, writes them as
 * CSV, records their count and removes the folder. It rethrows any failure, so paso_1220 logs a
 * negative status for that folder and continues with the next.
 */
using System;
using System.IO;
using System.Net;
using libsarvmono;
using System.Collections.Generic;
using System.Diagnostics;

namespace caldatec
{
	public class paso_1220
	{
		public paso_1220()
		{
		}

		public void Start()
		{
			// Process the list of files found in the directory.
			String[] _dirs = Directory.GetDirectories(clsVariables.strDirComprimidos);

			Int32 cuenta = 0;
			foreach (String _dirq in _dirs)
			{
				// Starting from an empty record lets the catch block read IDPais and IDRegistro
				// even when the lookup itself failed.
				clsGrabacion _rec = new clsGrabacion();
				try
				{
					Stopwatch _sw = new Stopwatch();
					_sw.Start();

					DirectoryInfo _diqq = new DirectoryInfo(_dirq);

					// A null lookup is turned into an exception so it takes the same error path as
					// a non-numeric folder name.
					_rec = clsGrabacion.GetFromIDRegistro(Convert.ToUInt64(_diqq.Name)) ?? throw new FormatException("IDRegistro no valido: " + _diqq.Name);
					Console.WriteLine(_rec.IDRegistro);


					String strDestinoHuellas = Path.Combine(clsVariables.strDirHuellas, _rec.IDRegistro + 
					                                        "_all" + clsVariables.strVersionHuellas + ".txt");


					Console.WriteLine("Procesando directorio {0} en el archivo {1}", _dirq, strDestinoHuellas);
					clsPaso220 _p220 = new clsPaso220(_dirq, strDestinoHuellas, _rec.IDRegistro);
					_p220.IDRegistro = _rec.IDRegistro;
					_p220.Start();
					cuenta++;


					String strZIP = Path.Combine(clsVariables.strDirUploads, _rec.IDRegistro + 
					                             "_all" + clsVariables.strVersionHuellas + ".zip");

					clsUtilidades.UpdateStatus("terminado paso 1220 mono", _rec.IDPais,
					                           "paso_1220", _sw.Elapsed.TotalSeconds, 1220, _rec.IDRegistro,clsVariables.NombrePrograma);
				}
				catch (Exception ex)
				{
					Console.WriteLine("Este directorio no es valido para ser procesado:" + ex.Message);
					// Errors are reported with code -1220, the negative of the success code, and
					// the loop goes on to the next folder.
					clsUtilidades.UpdateStatus("Error 1220:" + ex.Message, _rec.IDPais,
												   "paso_1220", 0, -1220, _rec.IDRegistro,clsVariables.NombrePrograma);
				}
			}
		}
	}

	public class clsPaso220
	{
		// resulta en un archivo de texto por cada mpg grabado
		public ulong IDRegistro;
		public String strDirComprimidos;
		public String ArchivoDestino;

		public Int32 NumeroHuellas { get; set; }

		public clsPaso220(String _dir, String _arch, ulong _IDRegistro)
		{
			strDirComprimidos = _dir;
			ArchivoDestino = _arch;
			IDRegistro = _IDRegistro;
		}

		public void Start()
		{
			Console.WriteLine("Iniciando proceso...");

			String strError = "OK";
			Double _elapsed = 0;

			try
			{
				Stopwatch _sw = new Stopwatch();
				_sw.Start();

				Int32 files = Directory.GetFiles(strDirComprimidos).Length;

				// strError is passed by reference and carries the outcome text, starting as "OK".
				List<clsHashColor> lista = clsHashColorOperations.GetHashesFromDir(strDirComprimidos, ref strError);

				Console.WriteLine("Respuesta : " + strError);

				String strFileContents = clsHashColorOperations.ListToCSV(lista);
				File.WriteAllText(ArchivoDestino, strFileContents);

				_elapsed = _sw.Elapsed.TotalSeconds;
				Console.WriteLine(strError);
				Console.WriteLine("Todo procesado en " + _sw.Elapsed.TotalSeconds + " segundos");

				this.NumeroHuellas = lista.Count;

				// The folder is deleted only after the CSV has been written; an exception before
				// this point leaves the folder on disk.
				DeleteDirectory();

			}
			catch (Exception ex1)
			{
				strError = ex1.Message;
				Console.WriteLine(strError);
				throw;
			}

		}

		//Borra el Directorio Luego de creado el archivo de Huellas
		private void DeleteDirectory()
		{
			// An IO error on deletion is both printed and reported remotely, while other errors
			// are only printed. Neither one makes Start fail.
			try
			{
				Directory.Delete(this.strDirComprimidos, true);
			}
			catch (IOException ex)
			{
				Console.WriteLine("Hay un error de IO para el directorio {0}:{1}", this.strDirComprimidos, ex.Message);

                EnviarMensajeError(String.Format("Hay un error de IO para el directorio {0}:{1}", 
                this.strDirComprimidos, ex.Message), this.IDRegistro);

            }
			catch (Exception ex1)
			{
				String strError = ex1.Message;
				Console.WriteLine(strError);
			}

		}

		private static void EnviarMensajeError(String Mensaje, UInt64 IDRegistro)
		{
			// Any failure while sending the report is swallowed, so this method never throws.
			try
			{
				String _origen = "paso_1220parajava.exe";
				// The message is encoded because it travels as a query parameter of a GET request.
				Mensaje = UrlHelper.Encode(Mensaje);

				String strURL = "http://health.status.example/updatestatus/reporterror?Mensaje=" + Mensaje + "&IDRegistro=" + IDRegistro + "&Origen=" + _origen;

				using (WebClient _wc = new WebClient())
				{
					_wc.DownloadString(strURL);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
