/*
 * Renames files in the programming fingerprint directory whose names are not registration IDs
 * known to clsGrabacion. A name that fails the first lookup is tried again with the configured
 * country ID put in front. If that finds a record, the file is renamed to that record's IDRegistro
 * with the .mp3 extension. Files found on the first try are left as they are, and files not found
 * either way are only reported.
 */
using libsarvmono;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace caldatec
{
    public class paso_55551
    {
        public paso_55551()
        { }
        public void Start()
        {
            string strDirHuellasProgramacion = clsVariables.strDirHuellasProgramacion;
            String ServerDB = "localhost";
            string strArchivoRadio = Path.Combine(clsVariables.strDirGeneral, "param_radio_programacion5550.txt");
            string shadowPaises = string.Empty;
            int DaysAgostStart = 1;
            int DaysAgoEnd = 0;
            string ServerHuellasVersiones = string.Empty;

            if (File.Exists(strArchivoRadio))
            {
                List<String> l = File.ReadLines(strArchivoRadio).ToList();
                ServerDB = l[0];
                shadowPaises = l[1];
                DaysAgostStart = Convert.ToInt32(l[2]);
                DaysAgoEnd = Convert.ToInt32(l[3]);
                if (l.Count > 4)
                {
                    ServerHuellasVersiones = l[4];
                }
                else
                {
                    Console.WriteLine("Vamos a usar la base de huellas de versiones default dado que no esta definida aqui");
                    ServerHuellasVersiones = "dbversiones.example";
                }

                foreach (string i in l)
                {
                    Console.WriteLine(i);
                }
            }

            // Only a single country fits here; no country, or a comma-separated list, gives 0.
            int.TryParse(shadowPaises, out int IDPais);
            Console.WriteLine("El IDPais es {0}", IDPais);

            // Every file is checked, not only .mp3 ones; the .mp3 text is removed from the name
            // before lookup.
            string[] fileEntries = Directory.GetFiles(strDirHuellasProgramacion);
            foreach (var fileName in fileEntries)
            {
                FileInfo fiFileGrabacion = new FileInfo(fileName);
                var strIDRegistro = fiFileGrabacion.Name.Replace(".mp3", string.Empty);
                //Intentamos obtener el registro, de no ser posible le agregamos el IDPais y lo intentamos de neuvo
                clsGrabacion objGrabacionFromDB = clsGrabacion.GetFromIDRegistro(strIDRegistro);
                if (objGrabacionFromDB == null)
                {
                    //Le agregamos el IDPais que obtenemos de los parametros
                    strIDRegistro = IDPais.ToString() + strIDRegistro;
                    Console.WriteLine("Nuevo strIDRegistro {0}", strIDRegistro);
                    objGrabacionFromDB = clsGrabacion.GetFromIDRegistro(strIDRegistro);
                    if(objGrabacionFromDB == null)
                    {
                        //este archivo no lo puedo procesar
                        Console.WriteLine("Este archivo no es valido para ser procesado por el SARV :{0}", fileName);
                    }
                    else
                    {
                        //Si lo encontramos ya cambiamos el nombre del archivo
                        var fileNameMP3 = Path.Combine(strDirHuellasProgramacion, objGrabacionFromDB.IDRegistro + ".mp3");
                        Console.WriteLine("Cambiando nombre a {0}", fileName);
                        // File.Move throws if a file with the new name already exists, and nothing
                        // here catches it, so the loop stops there.
                        File.Move(fileName, fileNameMP3);
                    }

                }

            }

        }
    }
}
