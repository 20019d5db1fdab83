/*
 * Runs an external Java matcher over every file in the fingerprint folder, one file at a time.
 * Each run writes its result to "<IDRegistro>.txt" in the monitoring-insert folder, which
 * paso_1235 later loads into the database. After the matcher exits, Start copies the source file
 * to the uploads folder and moves it to the already-loaded folder. paso_2200 calls ProcesarArchivo
 * directly to rerun the matcher without the copy and move.
 */
using libsarvmono;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace caldatec
{
    public class paso_1230
    {
        public paso_1230()
        { }

        public void Start()
        {
            var files = Directory.GetFiles(clsVariables.strDirHuellas).ToList();
            Console.WriteLine("Buscaremos archivos en {0}", clsVariables.strDirHuellas);
            Console.WriteLine("Tenemos {0} archivos que procesar...", files.Count);

            foreach (var file in files)
            {
                ProcesarArchivo(file);

                FileInfo fi = new FileInfo(file);
                File.Copy(file, Path.Combine(clsVariables.strDirUploads, fi.Name) , true);
                string destino = Path.Combine(clsVariables.strDirYaCargadasHuellasP, fi.Name);
                // When the file already sits in the destination folder, the move is skipped.
                // Otherwise any existing copy is deleted first, because File.Move without
                // overwrite throws when the target exists.
                if (file != destino)
                {
                    if (File.Exists(destino))
                    {
                        File.Delete(destino);
                    }
                    File.Move(file, destino);
                }

            }

            
            
        }





        public static void ProcesarArchivo(string archivo)
        {
            FileInfo fi = new FileInfo(archivo);
            Console.WriteLine("Procesaremos {0}", fi.Name);

            // The record ID is the file name without "_all" + version + ".txt". For example,
            // version "8" and "4567_all8.txt" give 4567. A name that does not reduce to a number
            // throws, and nothing in Start catches it.
            ulong IDRegistro = Convert.ToUInt64( fi.Name.Replace("_all" + clsVariables.strVersionHuellas + ".txt", string.Empty));

            string sInsertFilename = Path.Combine(clsVariables.strDirMonitoreoInsert, IDRegistro + ".txt" );
            // The arguments are positional and space-separated: matcher file, input file, "0", the
            // version fingerprints folder, the record ID, and the output file.
            string java1230args = String.Format("{0} {1} {2} {3} {4} {5}",
                clsVariables.strArchivoJava1230,
                archivo,
                "0",
                clsVariables.strDirHuellasVersiones,
                IDRegistro,
                sInsertFilename
                );
            Console.WriteLine("Comando Java {0}", java1230args);

            Process P = Process.Start(new ProcessStartInfo
            {
                FileName = "java",
                Arguments = java1230args,
                WindowStyle = ProcessWindowStyle.Normal,
                UseShellExecute = true
            });

            // WaitForExit blocks until the matcher finishes. This is why files run one after
            // another and Start copies and moves each file only after its result has been written.
            P.WaitForExit();

            Console.WriteLine("Matcher Finalizado");


        }

        
    }
}
