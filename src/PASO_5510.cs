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
		
		/// <summary>
		/// Reads the data server address from the first line of param_radio_programacionp.txt, then
		/// runs step 5110 on the fingerprint folder.
		/// </summary>
		public void Start()
		{
			
			var dirprog = clsVariables.strDirHuellasProgramacion;
			string serversql=string.Empty;

			string pathmp4file= Path.Combine(clsVariables.strDirGeneral, "param_radio_programacionp.txt");
			if(File.Exists(pathmp4file))
			{
				var lines = File.ReadLines(pathmp4file).ToList();
				serversql=lines.FirstOrDefault() ?? string.Empty;
			}
			else
			{
				// On first run the address is asked for, saved (empty if nothing typed) and the
				// program must be restarted.
				Console.WriteLine("Coloque la direccion donde esta el server de datos de Radio ( Programacion )");
				string key = Console.ReadLine();
				if(string.IsNullOrEmpty(key)==false)
				{
					serversql=key;
				}
				
				File.WriteAllText(pathmp4file, serversql);
				
				Console.WriteLine("Parametros recibidos, debe volver a iniciar");
				return;
			}
			
			clsLogRadio.strConnLocal = "server=" + serversql + ";uid=sarv;pwd=<DB_PASSWORD>;database=db_sarv_radio;";
			paso_5110 pb=new paso_5110(dirprog, serversql);
			pb.Start();

		}
	}
}
