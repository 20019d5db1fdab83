/*
 * Picks up finished audio and video recordings from per-country folders, finds long candidate
 * segments, transcribes them in 30-second clips and stores the text in the database. Start walks
 * the folders and hands each file to ProcesarArchivo, which runs a fixed sequence:
 * commercial-break analysis (loaded from the database when already stored, otherwise computed and
 * saved), audio extraction to a temporary OGG, clip cutting, parallel transcription through an
 * external Python script, sequential inserts, cleanup, upload and deletion of the source. Each
 * stage reports through InsertLog with a step code and elapsed seconds. UploadFileNoticia is a
 * separate path that renames the file if needed, converts MPG to MP4 and pushes it over FTP.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using libsarvmono;
using Newtonsoft.Json;

namespace caldatec
{
    public class paso_1265
    {
        public string Proveedor;
        //voy a cargar solo los archivos que tengan +2 minutos sin tocarlos
        public void Start(string DirectorioVideos)
        {
            Console.WriteLine("Iniciamos paso 1265, el IDPais no debe importar porque lo define el IDRegistro...{0}", DirectorioVideos);
            // Scans six country folders, 502 through 507, under DirectorioVideos; the loop value
            // picks the folder and is passed on for name-based lookups, while the logged country
            // comes from the recording record.
            for (int IDPais = 502; IDPais < 508; IDPais++)
            {
                string DirNoticias = Path.Combine(DirectorioVideos, IDPais.ToString());
                // Every file in the folder is listed, including non-media and still-growing ones;
                // ProcesarArchivo filters both out, so a file skipped now is picked up again if
                // Start runs again.
                List<string> archivos = Directory.GetFiles(DirNoticias).ToList();
                Console.WriteLine("Hay {0} noticias en el directorio {1}", archivos.Count, DirNoticias);
                foreach (string arch in archivos)
                {
                    Console.WriteLine("Procesando noticia " + arch);
                    this.ProcesarArchivo(arch, IDPais);
                }
            }
        }

        public void ProcesarArchivo(string Archivo, int IDPais)
        {
            // Clip length in seconds; it sets the clip duration passed to ffmpeg, the step between
            // clip starts, the Duracion column stored with each transcript and the processed-time
            // total logged at step 300.
            int DuracionArchivo = 30;

            string archivoLlaves = Path.Combine(clsVariables.strDirGeneral, "param_llaves.txt");
            FileInfo f = new FileInfo(Archivo);
            // The extension comparison is case-insensitive, so VIDEO.MP4 counts; anything else
            // returns before any database or log work.
            bool EsMedio = (f.Extension.ToLower() == ".mp4" | f.Extension.ToLower() == ".mpg" | f.Extension.ToLower() == ".mp3" | f.Extension.ToLower() == ".wav" | f.Extension.ToLower() == ".ogg");

            if (!EsMedio)
            {
                Console.WriteLine("El archivo {0} no es audio o video, no lo proceso..", Archivo);
                return;
            }

            //Saco el IDRegistro, si el nombre no tiene un guion es que salio de la asignacion de procesos
            //de lo contrario sa ldel nombre
            Console.WriteLine("Vamos a ver cuanto tiempo ha pasado desde que se cargo el archivo...{0}  --  {1}", f.LastWriteTime, f.LastAccessTime);
            // The idle age is measured from the last write time, in UTC, so a file still being
            // copied stays young.
            TimeSpan Dif = DateTime.Now.ToUniversalTime() - f.LastWriteTimeUtc;
            Console.WriteLine("Han pasado {0} minutos", Dif.TotalMinutes.ToString("N0"));

            // Files written to within the last two minutes are left for a later pass, e.g. a file
            // last written 90 seconds ago gives Dif.TotalMinutes 1.5 and returns here without
            // logging.
            if (Dif.TotalMinutes < 2)
            {
                Console.WriteLine("NO ha pasado suficiente tiempo para que podamos procesar el archivo {0}:  {1}", f.Name, f.LastWriteTime.ToString());
                return;
            }

            // A name without an underscore is treated as the bare numeric IDRegistro plus
            // extension, e.g. 12345.mp4 becomes 12345 once the extension is removed; other names
            // are resolved from the file name and folder country. Convert.ToUInt64 throws on a
            // non-numeric name.
            bool EsRemix = !f.Name.Contains("_");
            clsGrabacion g = null;

            if (EsRemix)
            {
                string strNombre = f.Name.Replace(f.Extension, string.Empty);
                g = clsGrabacion.GetFromIDRegistro(Convert.ToUInt64(strNombre));
            }
            else
            {
                g = clsGrabacion.GetFromFileName(Archivo, IDPais);
            }

            this.InsertLog(g.IDRegistro, 100, "Inicio de procesamiento", 0.0, g.IDPais, f.Name);
            Stopwatch cronTotal = new Stopwatch();
            cronTotal.Start();
            Stopwatch cron = new Stopwatch();
            cron.Start();

            // The comskip table acts as a cache keyed by IDRegistro: a count above zero means an
            // earlier run already stored the analysis, so the scan of the media is skipped and the
            // stored intervals are loaded instead.
            string strExisteCom = "Select Count(*) From dbphash.tbl_comskip Where IDRegistro=" + g.IDRegistro;
            double Existe = clsUtilidades.ExecuteSQL_Scalar(strExisteCom, archivoLlaves);
            bool DboExiste = Existe > 0;

            clsSkipAnalisis analisis = new clsSkipAnalisis();
            if (DboExiste)
            {
                analisis = clsComSkip.get_AnalisisDB(g.IDRegistro, archivoLlaves);
            }
            else
            {
                Console.WriteLine("Vamos a procesar el archivo en busca de Cortes de Comerciales...");
                // A fresh analysis is saved right away, so a rerun after a later failure in this
                // method reuses it.
                analisis = clsComSkip.get_Analisis(Archivo, g.IDRegistro);
                clsComSkip.InsertAnalisisDB(analisis, archivoLlaves);
            }

            // The review total adds intervals longer than 150 seconds, e.g. intervals of 200, 400
            // and 90 seconds give 600 seconds, logged as 10 minutes.
            this.InsertLog(g.IDRegistro, 110, "Analisis de posibles comerciales hecho. Hay "
                + analisis.Intervalos.Count
                + " posibles intervalos con "
                + TimeSpan.FromSeconds(analisis.Intervalos.Where(o => o.Duracion > 150.0).Sum(o => o.Duracion)).TotalMinutes.ToString("N0")
                + "  minutos de revision", cron.Elapsed.TotalSeconds, g.IDPais, f.Name);
            cron.Restart();

            // The full-length OGG is named after IDRegistro and reused when it already exists, so
            // a rerun skips extraction; every clip below is cut from it, and it is deleted after
            // the inserts.
            string Temporal = Path.Combine(clsVariables.strDirTemporales, g.IDRegistro + ".ogg");
            if (!File.Exists(Temporal))
            {
                clsFFMPEG.ExtraerAudioOGG(f.FullName, Temporal, "ffmpeg");
            }
            this.InsertLog(g.IDRegistro, 120, "Extracion de audio finalizada", cron.Elapsed.TotalSeconds, g.IDPais, string.Empty);
            cron.Restart();

            //Ahora extraemos solo el audio inicial de cada bloque de 30 segundos de acuerdo a la informacion de Comskip
            int conI = 0;
            List<Tuple<string, double, int>> ListaArchivos = new List<Tuple<string, double, int>>();
            foreach (clsSkipIntervalo Intervalo in analisis.Intervalos)
            {
                // Intervals shorter than 150 seconds produce no clips at all.
                if (Intervalo.Duracion < 150.0)
                {
                    continue;
                }
                int DeltaSegundos = 0;
                // Each long interval is cut into back-to-back 30-second clips starting at its
                // Inicio. Convert.ToInt32 rounds the duration, so 170.4 seconds becomes 170 and
                // clips start at offsets 0, 30, ..., 150, giving six clips, the last running 10
                // seconds past the interval end.
                while (DeltaSegundos < Convert.ToInt32(Intervalo.Duracion))
                {
                    // conI keeps counting across all intervals, so clip file names stay unique for
                    // the whole recording.
                    conI++;
                    string strArchivoI = Path.Combine(clsVariables.strDirTemporales, g.IDRegistro + "_I_" + conI.ToString() + ".ogg");

                    clsFFMPEG.ClipFile(Temporal, strArchivoI, Intervalo.Inicio + DeltaSegundos, DuracionArchivo, "ffmpeg", "-acodec libopus");
                    // Each tuple keeps the clip path, the interval start and the offset inside it;
                    // the last two together give the clip's position in the recording for its
                    // timestamp.
                    ListaArchivos.Add(Tuple.Create(strArchivoI, Intervalo.Inicio, DeltaSegundos));
                    DeltaSegundos += DuracionArchivo;
                }
            }

            this.InsertLog(g.IDRegistro, 120, "Extracion de Clips finalizada, fueron " + ListaArchivos.Count.ToString(), cron.Elapsed.TotalSeconds, g.IDPais, f.Name);
            cron.Restart();

            Console.WriteLine("Ahora pasamos a recolectar los textos...");
            string archivo_curl_ibm = Path.Combine(clsVariables.strDirSoftware, "speech-ibm.py");
            // BlockingCollection lets the parallel workers add statements from several threads at
            // once; it is only read after Parallel.ForEach returns.
            BlockingCollection<string> lstResp = new BlockingCollection<string>();

            // Clips are transcribed concurrently, one Python process per clip; an exception for
            // one clip is caught below and only drops that clip's row.
            Parallel.ForEach(ListaArchivos, archivoI =>
            {
                try
                {
                    FileInfo fI = new FileInfo(archivoI.Item1);
                    // The script writes its JSON next to the clip, with .ogg replaced by .json,
                    // and the file is read only after the process has exited.
                    string strOUT = fI.FullName.Replace(".ogg", ".json");
                    string strParams = string.Format("\"{0}\" \"{1}\" \"{2}\"", archivo_curl_ibm, archivoI.Item1, strOUT);
                    ProcessStartInfo si = new ProcessStartInfo
                    {
                        FileName = "python",
                        Arguments = strParams,
                        WindowStyle = ProcessWindowStyle.Normal,
                        UseShellExecute = true
                    };
                    using Process cmd = Process.Start(si);
                    cmd.WaitForExit();

                    string strJSON = File.ReadAllText(strOUT);
                    SpeechIBMResponse respuesta = JsonConvert.DeserializeObject<SpeechIBMResponse>(strJSON);
                    StringBuilder Transcript = new StringBuilder();

                    // A result may carry several alternatives; all their transcripts are appended
                    // line by line, and a malformed result is logged and skipped without losing
                    // the others.
                    foreach (SpeechResultIBM resultado in respuesta.results)
                    {
                        try
                        {
                            foreach (SpeechAlternativeIBM alternativa in resultado.alternatives)
                            {
                                Transcript.AppendLine(alternativa.transcript);
                            }
                        }
                        catch (Exception ex4)
                        {
                            Console.WriteLine("Error leyendo los datos de respuesta..." + ex4.Message);
                        }
                    }
                    // The row timestamp is recording start plus interval start plus offset, e.g.
                    // HoraInicio 10:00:00 with Inicio 600 and offset 60 gives 10:11:00. Both text
                    // values go through Escapar before being embedded.
                    string sql = "Insert into db_noticias17.tbl_data(IDPais, IDMedio, TipoMedio, FechaHora, Transcript, json, IDRegistro, Duracion) Values ("
                        + g.IDPais
                        + ","
                        + g.Canal
                        + ",1,'"
                        + g.HoraInicio.AddSeconds(archivoI.Item2 + archivoI.Item3).ToString("yyyy-MM-dd HH:mm:ss")
                        + "',Quote('"
                        + Escapar(Transcript.ToString())
                        + "'),Quote('"
                        + Escapar(strJSON)
                        + "'),"
                        + g.IDRegistro
                        + ","
                        + DuracionArchivo
                        + ")";
                    // Statements are collected rather than run here, so the database writes happen
                    // afterwards on a single thread.
                    lstResp.Add(sql);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error ingresando {0}: {1}", archivoI.Item1, ex.Message);
                }
            });

            this.InsertLog(g.IDRegistro, 130, "Recolecion de Textos finalizada, fueron " + ListaArchivos.Count.ToString(), cron.Elapsed.TotalSeconds, g.IDPais, f.Name);
            cron.Restart();


            int conResp = 0;
            // Inserts run one at a time in whatever order the workers added them; the count shown
            // is the number of collected statements, which can be lower than the clip count when
            // some clips failed.
            foreach (string strResp in lstResp)
            {
                conResp++;
                Console.WriteLine("Ejecutando ingreso de Respuesta {0} de {1}", conResp, lstResp.Count);
                clsUtilidades.ExecuteSQL(strResp, archivoLlaves);
            }

            this.InsertLog(g.IDRegistro, 140, "Ingreso de Textos finalizada, fueron " + ListaArchivos.Count.ToString(), cron.Elapsed.TotalSeconds, g.IDPais, f.Name);
            cron.Restart();

            //limpiamos los archivos
            if (File.Exists(Temporal))
            {
                // The full-length audio is removed only after every clip has been cut and
                // transcribed, since each clip was read from it.
                File.Delete(Temporal);
            }
            // Each clip is deleted in its own try, so one locked or missing clip does not stop the
            // others from being removed.
            foreach (Tuple<string, double, int> archivoI in ListaArchivos)
            {
                try
                {
                    File.Delete(archivoI.Item1);
                }
                catch (Exception ex2)
                {
                    Console.WriteLine("NO puedo borrar el archivo {0}:{1}", archivoI.Item1, ex2.Message);
                }
            }


            this.InsertLog(g.IDRegistro, 145, "Archivos borrados", cron.Elapsed.TotalSeconds, g.IDPais, f.Name);
            cron.Restart();


            // Processed time counts whole clips, e.g. 12 clips give 12 * 30 = 360 seconds; the
            // cost line multiplies the clip count by 0.5 and 0.02, so 12 clips log 0.12 dollars.
            this.InsertLog(g.IDRegistro, 300, "Tiempo Procesado (segundos ) " + (ListaArchivos.Count * DuracionArchivo).ToString(), ListaArchivos.Count * DuracionArchivo, g.IDPais, f.Name);
            this.InsertLog(g.IDRegistro, 310, "Dinero Invertido (dolares ) " + (ListaArchivos.Count * 0.5 * 0.02).ToString("N2"), ListaArchivos.Count * 0.5 * 0.02, g.IDPais, f.Name);



            // MPG sources are not uploaded here, but the source file is deleted either way, so
            // this is the last step that reads it.
            if (f.Extension.ToLower() != ".mpg")
            {
                clsUtilidades.UploadOVH(f.FullName, "noticieros", string.Empty, g.IDRegistro + f.Extension, clsVariables.strArchivoUploadOVH);
            }
            File.Delete(Archivo);
            this.InsertLog(g.IDRegistro, 150, "Archivos cargado al Server", cron.Elapsed.TotalSeconds, g.IDPais, f.Name);
            cron.Restart();

            // The final entry uses the overall stopwatch, so its time covers every step since the
            // first log.
            this.InsertLog(g.IDRegistro, 200, "Proceso Finalizado " + ListaArchivos.Count.ToString(), cronTotal.Elapsed.TotalSeconds, g.IDPais, f.Name);
        }


        /// <summary>
        /// inserta un log y bota un mensaje a consola
        /// </summary>
        /// <param name="IDRegistro"></param>
        /// <param name="Paso"></param>
        /// <param name="comentario"></param>
        /// <param name="Tiempo"></param>
        public void InsertLog(ulong IDRegistro, int Paso, string comentario, double Tiempo, int IDPais, string url = "")
        {
            // Logging does not throw to its caller: a failed insert is only written to the
            // console, so a database problem does not stop the processing that called it.
            try
            {
                Console.WriteLine(DateTime.Now.ToString() + ": " + comentario);
                string archivoLlaves = Path.Combine(clsVariables.strDirGeneral, "param_llaves.txt");
                // Tiempo uses the invariant culture so the decimal separator is always a point,
                // e.g. 12.5 stays 12.5 instead of 12,5, which would split into two values inside
                // the VALUES list.
                string strSQL = "Insert into db_noticias17.tbl_logs(IDRegistro, Paso, Comentario,IDPais,Tiempo, URL) Values ("
                    + IDRegistro
                    + ","
                    + Paso
                    + ",'"
                    + Escapar(comentario)
                    + "',"
                    + IDPais
                    + ","
                    + Tiempo.ToString(CultureInfo.InvariantCulture)
                    + ",'"
                    + Escapar(url)
                    + "')";
                clsUtilidades.ExecuteSQL(strSQL, archivoLlaves);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ejecucion problematica de SQL " + ex.Message);
            }
        }

        public void UploadFileNoticia(string Archivo, int IDPais, string server)
        {
            string strArchivo = Archivo;
            FileInfo f = new FileInfo(Archivo);
            clsGrabacion clsNoticia = null;

            // As in ProcesarArchivo, a name without an underscore is taken as the IDRegistro; the
            // file is then moved to IDRegistro plus extension and f is rebuilt so later steps see
            // the new name.
            bool EsRemix = !f.Name.Contains("_");
            if (EsRemix)
            {
                Console.WriteLine("Vamos a cambiarle el nombre al archivo de noticias para que tenga IDRegistro....");
                string strNombre = f.Name.Replace(f.Extension, string.Empty);
                clsNoticia = clsGrabacion.GetFromIDRegistro(Convert.ToUInt64(strNombre));

                string strNuevoNombre = Path.Combine(f.Directory.FullName, clsNoticia.IDRegistro + f.Extension);
                File.Move(f.FullName, strNuevoNombre);
                Archivo = strNuevoNombre;
                f = new FileInfo(Archivo);
            }
            else
            {
                clsNoticia = clsGrabacion.GetFromFileName(Archivo, IDPais);
            }

            Console.WriteLine("Archivo de Trabajo {0}", f.Name);
            Stopwatch cronometro = new Stopwatch();

            // MPG files are converted to an MP4 named after IDRegistro in the same folder, and
            // Archivo and f switch to that output so the upload sends the MP4.
            if (f.Extension.ToLower() == ".mpg")
            {
                cronometro.Restart();
                this.InsertLog(clsNoticia.IDRegistro, 5, "Conversion de Video MPG", 0.0, clsNoticia.IDPais, f.Name);
                Console.WriteLine("El Archivo {0} debe ser convertido a MP4 antes de cargarlo...", f.Name);
                double Progreso = 0.0;
                string Salida = Path.Combine(f.Directory.FullName, clsNoticia.IDRegistro + ".mp4");
                clsFFMPEG.ConvertirArchivoMP4(f.FullName, Salida, clsVariables.strArchivoFFMPEG, ref Progreso, 3, 22);
                Archivo = Salida;
                f = new FileInfo(Salida);
                this.InsertLog(clsNoticia.IDRegistro, 10, "Conversion de Video MPG Finalizad", cronometro.Elapsed.TotalSeconds, clsNoticia.IDPais, f.Name);
            }
            this.InsertLog(clsNoticia.IDRegistro, 20, "Inicio de Carga de Video", 0.0, clsNoticia.IDPais, f.Name);
            cronometro.Restart();
            Console.WriteLine("Archivo de Trabajo {0}", f.Name);
            clsUtilidades.UploadFTP(f.FullName, server, "/home/quasario/SERVER_QUASARIO_MONO/NoticiasCarga", "<FTP_USER>", "<FTP_PASSWORD>");
            // The size is in whole megabytes because the division is on a long, e.g. 5,800,000
            // bytes gives 5 and logs 5.00.
            this.InsertLog(clsNoticia.IDRegistro, 25, "Carga de Video via FTP Finalizada: Tamano de Archivo " + (f.Length / 1024 / 1024).ToString("N2"), cronometro.Elapsed.TotalSeconds, clsNoticia.IDPais, f.Name);

            // After the FTP upload, a request to the server's mover_noticia.php page with the file
            // name hands the file on; the stopwatch is not restarted, so the time logged at step
            // 30 includes the upload.
            using (WebClient wc = new WebClient())
            {
                string url = "http://" + server + "/mover_noticia.php?File=" + f.Name;
                string strResp = wc.DownloadString(url);
                this.InsertLog(clsNoticia.IDRegistro, 30, "Respuestas de MOver archivo " + strResp, cronometro.Elapsed.TotalSeconds, clsNoticia.IDPais, f.Name);
            }
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal: backslashes are doubled and each quote
        /// becomes two, e.g. it's\x becomes it''s\\x; null yields an empty string.
        /// </summary>
        private static string Escapar(string valor)
        {
            if (valor == null)
            {
                return string.Empty;
            }
            return valor.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
