/*
 * Reads the data server address from the first line of a parameter file, points the log connection
 * at it and runs paso_5110 over the fingerprint directory. Without the file, it asks on the
 * console, saves the answer (empty if none), and returns so the program must be restarted.
 */
using System;
using System.IO;
using System.Linq;

namespace caldatec
{
	public class paso_5510
	{
		
		public paso_5510()
		{
			
		}
		
		public void Start()
		{
			
			var dirprog = clsVariables.strDirHuellasProgramacion;
			string serversql=string.Empty;

			string archivoParametros= Path.Combine(clsVariables.strDirGeneral, "param_radio_programacionp.txt");
			if(File.Exists(archivoParametros))
			{
				var lines = File.ReadLines(archivoParametros).ToList();
				serversql=lines.FirstOrDefault() ?? string.Empty;
			}
			else
			{
				Console.WriteLine("Coloque la direccion donde esta el server de datos de Radio ( Programacion )");
				string key = Console.ReadLine();
				if(string.IsNullOrEmpty(key)==false)
				{
					serversql=key;
				}
				
				File.WriteAllText(archivoParametros, serversql);
				
				Console.WriteLine("Parametros recibidos, debe volver a iniciar");
				return;
			}
			
			clsLogRadio.strConnLocal = "server=" + serversql + ";uid=sarv;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
			paso_5110 paso5110=new paso_5110(dirprog, serversql);
			paso5110.Start();

		}
	}
}
