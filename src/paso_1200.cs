/*
 * Turns at most one recorded video per run into a folder of extracted frames. Recordings whose
 * start time, parsed from the file name, is at least 4400 seconds old are queued. The first queued
 * one has its images extracted into a folder named by its registro ID under the compressed
 * directory, which steps 1210 and 1220 read later. It is then moved to the processed directory.
 */
using System;
using System.Linq;
using System.IO;
using libsarvmono;
using System.Collections.Generic;
using System.Diagnostics;

namespace caldatec
{
	public class paso_1200
	{

		Int32 IDPais;
		Int32 Procesadores;
		public List<ulong> lista_IDRegistros;

		public paso_1200(Int32 _IDPais)
		{
			this.IDPais = _IDPais;
			lista_IDRegistros = new List<ulong>();


		}

		public void Start()
		{
			Stopwatch _sw = new Stopwatch();
			_sw.Start();

			clsUtilidades.UpdateStatus("INICIO PASO 1200", this.IDPais, 0, "start", 0, DateTime.Now, 200, 0,clsVariables.NombrePrograma);

			List<FileInfo> _listarchivos = new List<FileInfo>();
			List<String> _files = Directory.GetFiles(clsVariables.strDirGrabacion).ToList();
            clsLog.WriteLog("PASO 1200 : Hay " + _files.Count.ToString() + " archivos por revisar");
			foreach (String _file in _files)
			{

				FileInfo _f = new FileInfo(_file);

				try
				{
					clsGrabacion _rec = clsGrabacion.GetFromFileName(_f.Name, IDPais);
					// A zero ID marks a name that did not parse into a recording, so the file is
					// ignored.
					if (_rec.IDRegistro == 0)
					{
						continue;
					}

					TimeSpan _tsdiff = DateTime.Now - _rec.HoraInicio;

					// Both sides of this non-short-circuit OR are evaluated. The file is skipped
					// if its start is in the future or less than 4400 seconds from now: a start
					// 3000 s ago waits, one 5000 s ago is queued.
					if (_rec.HoraInicio > DateTime.Now | Math.Abs(_tsdiff.TotalSeconds) < 4400)
					{
						Console.WriteLine("No hay pasado suficiente tiempo para procesar este archivo. HoraActual {0} , HoraArchivo {1}, Segundos {2}", DateTime.Now, _rec.HoraInicio, _tsdiff.TotalSeconds.ToString("N0"));
						continue;
					}


					_listarchivos.Add(_f);
				}
				catch (Exception ex)
				{
                    clsLog.WriteLog("No se puede revisar el archivo " + _f.Name + " debido a " + ex.Message);
				}

			}

			clsLog.WriteLog("PASO 1200 : Hay " + _listarchivos.Count + " archivos por procesar");

			clsUtilidades.UpdateStatus("ARCHIVOS MPG PENDIENTES DE PROCESAR", this.IDPais, 0, _listarchivos.Count.ToString(), 0, DateTime.Now, 1208, 0,clsVariables.NombrePrograma);
			if (_listarchivos.Count == 0)
			{
				Console.WriteLine("NO hay archivos que procesar");
				return;
			}

			// Only the first queued file is handled; the rest wait for later runs.
			Console.WriteLine("Solo se procesa 1 archivo por loop...{0}", _listarchivos.Count);
			FileInfo _file1 = _listarchivos[0];
			clsGrabacion _rec1 = clsGrabacion.GetFromFileName(_file1.Name, IDPais);

			String strDirDestino = clsVariables.strDirComprimidos + "/" + _rec1.IDRegistro;
			clsFFMPEG.ExtraerImagenes(_file1.FullName, strDirDestino, "img", clsVariables.strArchivoFFMPEG);

			try
			{
				String strNewName = Path.Combine(clsVariables.strDirProcesados, _file1.Name);
				File.Move(_file1.FullName, strNewName);
			}
			catch (Exception)
			{
				// If the move fails the file stays in the recordings directory and qualifies again
				// on the next run.
				Console.WriteLine("No puedo mover el archivo que se ha procesado");
			}
			clsUtilidades.UpdateStatus("PASO 1200 FINALIZADO Con 1 archivos procesados", this.IDPais, 0, "start", _sw.Elapsed.TotalSeconds, DateTime.Now, 1205, _rec1.IDRegistro,clsVariables.NombrePrograma);

		}



	}
}
