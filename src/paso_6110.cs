/*
 * Cuts each recording in the recording directory into short MP3 clips and runs an external python
 * script on every clip, which writes one fingerprint text file per clip into a folder named after
 * the recording's ID. Start first calls MoverMP3 to bring stray .mp3 files back from the
 * fingerprint directory and to prefix names beginning with "17". It then queues at most 120 files
 * and processes them in batches of up to two parallel tasks. Each batch finishes before the next
 * starts. Progress is logged through clsLogRadio under step 6110, with 0 in the fourth argument
 * when a step starts and 1 when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using libsarvmono;
using System.IO;
using System.Diagnostics;

using System.Threading.Tasks;


namespace caldatec
{
    public class paso_6110
    {
        /// <summary>
        /// Number of files processed at once in each batch. It is the processor count capped at 2,
        /// so 8 cores give 2 and 1 core gives 1.
        /// </summary>
        private int NumeroProcesadores = 1;

        public bool esReprocesar = false;
        private string DirArchivosMP3;
        /// <summary>
        /// Counts files added to the batch list. Because it is a field, it keeps growing if Start
        /// runs more than once on the same instance.
        /// </summary>
        private int ArchivosProcesados = 0;
        private string strConnNube;

        public paso_6110()
        {
            DirArchivosMP3 = clsVariables.strDirGrabacion;
            strConnNube = "server=dbmysql4.example;uid=sa;pwd=" + clsVariables.PwdSa + ";database=db_quasario_radio;";
            NumeroProcesadores = clsUtilidades.ProcessorCount;
            if (NumeroProcesadores > 2)
                NumeroProcesadores = 2;
        }

        public void Start()
        {
            clsLogRadio.WriteStatus(6110, 0, 0, 0, "INICIO");
            Stopwatch oReloj = new Stopwatch();
            oReloj.Start();

            // Runs before the directory listing, so that files moved or renamed here are included
            // in this run.
            MoverMP3();

            Console.WriteLine("Iniciando proceso 6110");

            // Lists every file in the directory, not only .mp3 files.
            List<string> Archivos = Directory.GetFiles(this.DirArchivosMP3).ToList();
            List<string> archivos_mp3 = new List<string>();
            foreach (string a in Archivos)
            {
                FileInfo oF = new FileInfo(a);
                // The name without ".mp3" must parse as an unsigned integer. Otherwise the
                // exception is not caught here and ends Start before any file is processed.
                ulong IDRegistro = Convert.ToUInt64(oF.Name.Replace(".mp3", ""));

                bool DebeProcesar = true;

                if (esReprocesar)
                    DebeProcesar = true;

                if (!DebeProcesar)
                {
                    File.Delete(a);
                    Console.WriteLine("El archivo {0} no se procesa porque ya esta en la base de datos", a);
                }
                else
                {
                    this.ArchivosProcesados++;
                    archivos_mp3.Add(a);
                }

                // Stops queuing at 120 files. The remaining files stay on disk for the next call.
                if (archivos_mp3.Count >= 120)
                    break;
            }

            clsLogRadio.WriteStatus(61101, 0, 0, 0, archivos_mp3.Count.ToString());

            // With nothing queued, Start logs and returns without writing the closing step 6110
            // and 61101 status rows.
            if (archivos_mp3.Count == 0)
            {
                clsLogRadio.WriteLog(51103, string.Format("Terminado {1} archivos en {0} minutos", oReloj.Elapsed.TotalMinutes, this.ArchivosProcesados));
                return;
            }

            clsLogRadio.WriteLog(51101, "Vamos a Procesar " + archivos_mp3.Count + " archivos. Procesadores = " + this.NumeroProcesadores);

            int x = 0;
            // Walks the list in strides of NumeroProcesadores. With 2 slots and 5 files, the
            // batches cover indexes 0–1, then 2–3, then 4, where slot 5 is past the end.
            while (x < archivos_mp3.Count)
            {
                Task[] Tareas = new Task[this.NumeroProcesadores];
                Console.WriteLine("Valor x=" + x);
                for (int i = 0; i < this.NumeroProcesadores; i++)
                {
                    // A fresh local is declared on every iteration so that each lambda captures
                    // its own index. Capturing x or i directly would read values changed by later
                    // iterations.
                    int index = x + i;
                    if (index < archivos_mp3.Count)
                    {
                        Tareas[i] = Task.Factory.StartNew(() =>
                        {
                            FileInfo oF1 = new FileInfo(archivos_mp3[index]);
                            ulong IDRegistro1 = Convert.ToUInt64(oF1.Name.Replace(".mp3", ""));
                            Console.WriteLine("Procesando Archivo {0} de {1}", IDRegistro1, archivos_mp3.Count);
                            this.ProcesarItem(archivos_mp3[index]);
                        });
                    }
                    else
                    {
                        // Fills the unused slot with an empty task, because Task.WaitAll throws
                        // when the array contains a null element.
                        Tareas[i] = Task.Factory.StartNew(() =>
                        {
                            Console.WriteLine("Archivo no necesario " + index);
                        });
                    }
                }
                Console.WriteLine("Esperando que todos terminen...");
                // The next batch starts only after every task in this one ends, so the slowest
                // file sets the pace.
                Task.WaitAll(Tareas);
                clsLogRadio.ReportArchivosPendientes();

                x = x + this.NumeroProcesadores;
            }


            clsLogRadio.WriteStatus(61101, 0, 0, 1, archivos_mp3.Count.ToString());
            clsLogRadio.WriteStatus(6110, 0, oReloj.Elapsed.TotalSeconds, 1, "");
        }

        /// <summary>
        /// Processes one recording: it parses the ID from the file name, creates a fingerprint
        /// folder and a temporary clip folder, fingerprints each clip, and then deletes the clip
        /// folder and the source file.
        /// </summary>
        public void ProcesarItem(string Archivo)
        {
            Console.WriteLine("Procesando archivo {0}", Archivo);

            Stopwatch oReloj = new Stopwatch();
            oReloj.Start();

            try
            {

                FileInfo oF = new FileInfo(Archivo);
                ulong IDRegistro = Convert.ToUInt64(oF.Name.Replace(".mp3", ""));
                string DirHuellaArchivo = Path.Combine(clsVariables.strDirHuellasProgramacion, IDRegistro.ToString());
                clsUtilidades.CreateDirectory(DirHuellaArchivo);

                clsLogRadio.WriteStatus(6110, IDRegistro, 0, 0, "");

                int tamanio = 5;
                int separacion = 5;

                clsGrabacion oGrabacion = clsGrabacion.GetFromIDRegistro(IDRegistro);

                string DirClips = Path.Combine(clsVariables.strDirHuellasProgramacion, "RA_" + IDRegistro.ToString());
                clsUtilidades.CreateDirectory(DirClips);

                int ContadorS = 0;

                // The step is tamanio + separacion = 10, so Inicio runs 0, 10, …, 3590, giving 360
                // iterations. Each one passes Inicio and tamanio = 5 to ClipFile.
                for (int Inicio = 0; Inicio < 3600; Inicio += (tamanio + separacion))
                {
                    ContadorS++;

                    // A failure on one clip is only printed, and the loop moves on to the next
                    // Inicio.
                    try
                    {
                        List<string> tiempos = new List<string>();

                        Stopwatch oReloj2 = new Stopwatch();
                        oReloj2.Start();

                        string ArchivoClip1 = Path.Combine(DirClips, IDRegistro.ToString() + "_" + Inicio + ".mp3");
                        clsFFMPEG.ClipFile(Archivo, ArchivoClip1, Inicio, tamanio);
                        tiempos.Add(string.Format("Clip en {0:N2}", oReloj2.Elapsed.TotalSeconds));

                        string ArchivoHuella = Path.Combine(DirHuellaArchivo, IDRegistro.ToString() + "_" + Inicio + ".txt");
                        // The command is the script path, the clip path and the output path,
                        // joined by single spaces.
                        string strComando = clsVariables.archivo_radio_fp2 + " " + ArchivoClip1 + " " + ArchivoHuella;

                        clsUtilidades.ExecuteShellCommand(strComando, "python");

                        tiempos.Add(string.Format("Huellas en {0:N2}", oReloj2.Elapsed.TotalSeconds));

                        Console.WriteLine("\n\n\n\n\n\n\n\n\n");
                        foreach (string tt in tiempos)
                            Console.WriteLine(tt);

                        Console.WriteLine("\n\n\n\n\n\n\n\n\n");

                    }
                    catch (Exception x)
                    {
                        Console.WriteLine("Error A en el loop de procesar huellas {0} --> {1}", Archivo, x.Message);
                    }
                }

                // Only the clips are removed; the fingerprint .txt files stay. If anything above
                // throws, the outer catch skips both deletes, so the source file remains and the
                // next Start picks it up again.
                Directory.Delete(DirClips, true);
                File.Delete(Archivo);

                clsLogRadio.WriteStatus(6110, IDRegistro, oReloj.Elapsed.TotalSeconds, 1, "");
            }
            catch (Exception x)
            {
                Console.WriteLine("Error " + x.Message);
            }
        }




        /// <summary>
        /// Returns true when tbl_status holds no row for this ID with Paso 6110 and Tipo 0. If the
        /// query throws, it also returns true, so a database error counts as "can process".
        /// </summary>
        public bool SePuedeProcesar(ulong IDRegistro)
        {
            string strSQL = "";
            try
            {
                strSQL = "Select Count(*) From tbl_status Where IDRegistro=" + IDRegistro + " and Paso=6110 and Tipo=0 Order By ID Desc ";
                double CantidadStatus = clsUtilidades.ExecuteSQL_ScalarConn(strSQL, strConnNube);
                return CantidadStatus == 0;

            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Moves every .mp3 file from the fingerprint directory into the recording directory, then
        /// normalises names with ReparaMP3. File.Move throws if the destination already exists; the
        /// catch then ends the loop and skips ReparaMP3 as well.
        /// </summary>
        public static void MoverMP3()
        {
            try
            {


                List<string> Archivos = Directory.GetFiles(clsVariables.strDirHuellasProgramacion).ToList();
                // EndsWith here is case-sensitive, so a name ending in ".MP3" is left in place.
                Archivos = Archivos.Where(o => o.EndsWith(".mp3")).ToList();
                foreach (string aMp3 in Archivos)
                {
                    FileInfo oF = new FileInfo(aMp3);
                    string Destino = Path.Combine(clsVariables.strDirGrabacion, oF.Name);
                    File.Move(oF.FullName, Destino);
                }

                ReparaMP3();

            }
            catch (Exception X)
            {
                Console.WriteLine("No puedo mover archivos {0}", X.Message);
            }
        }

        /// <summary>
        /// For each folder whose name starts with "17", it prefixes IDPais to the files inside that
        /// start with "17", then to the folder itself. After that it runs ReparaMP3.
        /// </summary>
        public static void RepararNombres()
        {
            int IDPais = clsVariables.param.IDPais;
            List<string> Carpetas = Directory.GetDirectories(clsVariables.strDirHuellasProgramacion).ToList();
            foreach (string aCarpetas in Carpetas)
            {
                DirectoryInfo oDir = new DirectoryInfo(aCarpetas);
                if (oDir.Name.StartsWith("17"))
                {
                    string[] Archivos = Directory.GetFiles(aCarpetas);
                    foreach (string aArchivo in Archivos)
                    {
                        FileInfo oF = new FileInfo(aArchivo);
                        if (oF.Name.StartsWith("17"))
                        {
                            string NuevoArchivo = Path.Combine(aCarpetas, IDPais.ToString() + oF.Name);
                            // Files are renamed before their folder so that aCarpetas still points
                            // to a valid path.
                            oF.MoveTo(NuevoArchivo);
                        }
                    }

                    string NuevoDirectorio = Path.Combine(oDir.Parent.FullName, IDPais + oDir.Name);
                    oDir.MoveTo(NuevoDirectorio);
                }
            }
            ReparaMP3();
        }

        /// <summary>
        /// Prefixes IDPais to each .mp3 name in the recording directory that starts with "17". With
        /// IDPais = 3, "1712.mp3" becomes "31712.mp3".
        /// </summary>
        public static void ReparaMP3()
        {
            int IDPais = clsVariables.param.IDPais;
            List<string> Archivos = Directory.GetFiles(clsVariables.strDirGrabacion).ToList();
            Archivos = Archivos.Where(o => o.EndsWith(".mp3")).ToList();
            foreach (string aMp3 in Archivos)
            {
                FileInfo oF = new FileInfo(aMp3);
                if (oF.Name.StartsWith("17"))
                {
                    string NuevoArchivo = Path.Combine(oF.Directory.FullName, IDPais + oF.Name);
                    oF.MoveTo(NuevoArchivo);
                }
            }
        }

    }
}
