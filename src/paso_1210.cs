/*
 * For each numbered frame folder left by step 1200, keeps the frames whose hash ID is a multiple
 * of 90 and shrinks them to 150 by 100. It then zips the shrunken images that pass the same test
 * and removes the temporary folder. Folders are handled one after another, and the resizing within
 * a folder runs in parallel. The frame folder itself is left in place for step 1220.
 */
using System;
using libsarvmono;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;

namespace caldatec
{
	public class paso_1210
	{
		public paso_1210()
		{
		}

		public void Start()
		{
			Console.WriteLine("1210: Iniciando proceso");
			get_ResizedImagesForAllDirectories();
			Console.WriteLine("1210: Finalizado proceso");
		}

        public void get_ResizedImagesForAllDirectories()
        {
            string[] subdirectorios = Directory.GetDirectories(clsVariables.strDirComprimidos);
            foreach(string _dir in subdirectorios)
            {
                Console.WriteLine("Generando Imagenes para el directorio " + _dir);
                get_ResizedImagesFromDir(Path.Combine(clsVariables.strDirComprimidos, _dir), 150, 100);
            }
        }

		private void get_ResizedImagesFromDir(String directorio, Int32 Ancho, Int32 Alto)
		{
			Stopwatch _sw = new Stopwatch();
			_sw.Start();

			DirectoryInfo _dir = new DirectoryInfo(directorio);
			string _nombredir = _dir.Name;
			// The folder name must be a numeric registro ID, since Convert throws on any other
			// name; an ID with no recording returns null and the folder is skipped.
			clsGrabacion _re = clsGrabacion.GetFromIDRegistro(Convert.ToUInt64(_nombredir));

			if (_re == null) {
				return;
			}

			List<String> lista = new List<string>();

			String dirDestinoImagenesReducidas = Path.Combine(clsVariables.strDirParaZIP, _re.IDRegistro.ToString());
			DirectoryInfo _dirDestZip = new DirectoryInfo(dirDestinoImagenesReducidas);
			if (!_dirDestZip.Exists)
			{
				_dirDestZip.Create();
			}

			// An existing _img_30 zip for this ID marks the folder as already done, and nothing is
			// created or resized.
			FileInfo _fiZip = new FileInfo(Path.Combine(clsVariables.strDirImagenesP30, _re.IDRegistro + "_img_30.zip"));
			Boolean _Existe = _fiZip.Exists;
			if (_Existe) {
				Console.WriteLine("El archivo ZIP 30 para el IDRegistro " + _re.IDRegistro + " ya existe. No se procesa de nuevo");
				return;
			}

			//Primero llenamos una lista con los archivos que son vlidos para el reporducidas 30
			String[] files = Directory.GetFiles(directorio);

			foreach (String _name in files)
			{
				if (File.Exists(_name))
				{
					Int32 _hashid = clsHashColor.GetID(_name);

					// Keeps about one frame in ninety by hash ID: IDs 0, 90 and 180 pass, while 45
					// and 91 do not.
					if (_hashid % 90 == 0)
					{
						lista.Add(_name);
					}

				}

			}

			Console.WriteLine("Pasamos al resizing de {0} archivos, por favor espere...", lista.Count);

			Parallel.ForEach(lista, archivo =>
			{
				Int32 idhash = clsHashColor.GetID(archivo);

				// Each output is named with the registro ID, an underscore and the frame's hash
				// ID, inside the per-registro staging folder under the ZIP directory.
				String _fileconreg = Path.Combine(dirDestinoImagenesReducidas, _re.IDRegistro.ToString() + "_" +
				idhash + ".jpg");

				clsOperacionesImagenes.ResizeImage(archivo, _fileconreg, Ancho, Alto);

			});

			DirectoryInfo _dirRed = new DirectoryInfo(dirDestinoImagenesReducidas);
			String strZipImgred = Path.Combine(clsVariables.strDirImagenesP30,_dirRed.Name + "_img_30.zip");


			lista = new List<string>();

			foreach (String _name in Directory.GetFiles (dirDestinoImagenesReducidas))
            {
				Int32 _hashid = clsHashColor.GetID(_name);

				// The shrunken files are filtered again with the same multiple-of-90 test before
				// zipping.
				if (_hashid % 90 == 0)
                {
					lista.Add(_name);
				}
			}

			String strZipImgCompleto = Path.Combine(clsVariables.strDirImagenesP90, _dirRed.Name + "_img.zip");

			clsUtilidades.ZipFiles(lista, strZipImgCompleto);

			clsUtilidades.UpdateStatus("PASO 1210 FINALIZADO Con  archivos procesados", _re.IDPais, 0, "start", _sw.Elapsed.TotalSeconds, 
			                           DateTime.Now, 1215, _re.IDRegistro, clsVariables.NombrePrograma);
			// The staging folder is deleted recursively once the zip has been written, so it
			// exists only while this method runs.
			Directory.Delete(_dirRed.FullName, true);
		}
	}
}
