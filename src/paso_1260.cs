using System;
using System.IO;
using System.Linq;

namespace caldatec
{
	/// <summary>
	/// Stores a commercial-break analysis for each video in the "Final" backup folder, one time per
	/// registro.
	/// </summary>
	public class paso_1260
	{
		int IDPais;
		private string dir_final ;
		
		public paso_1260 ()
		{
		}
		
		public void Start( int _IDPais)
		{
			IDPais=_IDPais;
			dir_final = Path.Combine(clsVariables.strDirBackUpMP4, "Final");

			var lst_files  = Directory.GetFiles(dir_final ).ToList();
			
			foreach(var archivo in lst_files)
			{
				
				ProcesarArchivoMP4(archivo);
			}
			

		}
		
		private void ProcesarArchivoMP4(string Archivo)
		{
			var key_file = Path.Combine(clsVariables.strDirGeneral, "param_llaves.txt");
			
			
			FileInfo fi = new FileInfo( Archivo );
			
			// The file name without its extension must be the numeric registro ID.
			var GrabacionActual = libsarvmono.clsGrabacion.GetFromIDRegistro(Convert.ToUInt64( fi.Name.Replace(fi.Extension, string.Empty) ));

			// Any existing tbl_comskip row for this registro means it is already done.
			var sqlqry="Select Count(*) From dbphash.tbl_comskip Where IDRegistro="+ GrabacionActual.IDRegistro;
			var cuantosregistros = libsarvmono.clsUtilidades.ExecuteSQL_Scalar(sqlqry, key_file );

			if(cuantosregistros > 0)
			{
				//ya existe este registro
				return ;
			}

			//Ahora hacemos un check para ver si el archivo todavia no ha segido movido a la cola de analisis
			FileInfo fi2 = new FileInfo( Path.Combine(clsVariables.strDirBackUpMP4, fi.Name ));
			// A copy of the same name still in the parent backup folder means it is still waiting
			// for analysis, so it is left for a later run.
			if(File.Exists(fi2.FullName))
			{
				//Estamos en la cola para ser analizados, no podemos hacerlo ahora. Pongamonos para la siguiente.
				return ;
			}
			
			//Ahora hagamos el analisis y ingreso.
			var Duration = 0d;
			var analisis =libsarvmono.clsComSkip.get_Analisis(Archivo, GrabacionActual.IDRegistro);

			libsarvmono.clsComSkip.InsertAnalisisDB(analisis, key_file );

			Console.WriteLine("Finalizado Paso 1260 para "+GrabacionActual.IDRegistro);
			// Duration is never updated from 0 before this status call.
			libsarvmono.clsUtilidades.UpdateStatus("PASO 1260 FINALIZADO",GrabacionActual.IDPais,0, "start", Duration, DateTime.Now, 1260, GrabacionActual.IDRegistro, clsVariables.NombrePrograma);
		}
	}
}
