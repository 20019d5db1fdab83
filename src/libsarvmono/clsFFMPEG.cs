/*
 * Builds ffmpeg command lines and runs each one through clsUtilidades.ExecuteShellCommand, which
 * waits for the program to exit. Every call adds -hide_banner, -loglevel error and -y, so an
 * existing output file is overwritten. When no program path is given, the program named ffmpeg is
 * used. Paths are wrapped in double quotes but are not escaped.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace libsarvmono
{
    /// <summary>Runs the ffmpeg program for frames, audio, clips and MP4 copies.</summary>
    public class clsFFMPEG
    {
        static void Ejecutar(string ffmpeg, string argumentos)
        {
            clsUtilidades.ExecuteShellCommand("-hide_banner -loglevel error -y " + argumentos, string.IsNullOrEmpty(ffmpeg) ? "ffmpeg" : ffmpeg);
        }

        static string Q(string ruta)
        {
            return "\"" + ruta + "\"";
        }

        /// <summary>Every frame at the source rate as &lt;Prefijo&gt;00001.jpg, ...</summary>
        public static void ExtraerImagenes(string Video, string Directorio, string Prefijo, string ffmpeg)
        {
            Directory.CreateDirectory(Directorio);
            // -vsync 0 writes one file per decoded frame without dropping or duplicating any,
            // numbered from 00001; -q:v 2 asks for high JPEG quality.
            Ejecutar(ffmpeg, "-i " + Q(Video) + " -vsync 0 -q:v 2 " + Q(Path.Combine(Directorio, Prefijo + "%05d.jpg")));
        }

        public static void ConvertirArchivoMP4(string Origen, string Destino, string ffmpeg, ref double Segundos, int Velocidad, int Calidad)
        {
            var sw = Stopwatch.StartNew();
            // Calidad is the x264 CRF, where a lower number gives better quality and larger files;
            // audio is re-encoded to AAC.
            Ejecutar(ffmpeg, "-i " + Q(Origen) + " -c:v libx264 -preset veryfast -crf " + Calidad + " -c:a aac " + Q(Destino));
            // Segundos receives the wall-clock time of the whole run, including a run that failed.
            Segundos = sw.Elapsed.TotalSeconds;
        }

        public static void ExtraerAudioOGG(string Origen, string Destino, string ffmpeg)
        {
            Ejecutar(ffmpeg, "-i " + Q(Origen) + " -vn -c:a libvorbis " + Q(Destino));
        }

        public static void ExtraerAudioMP3(string Origen, string Destino, string ffmpeg)
        {
            Ejecutar(ffmpeg, "-i " + Q(Origen) + " -vn -c:a libmp3lame " + Q(Destino));
        }

        public static void ClipFile(string Origen, string Destino, double Inicio, double Largo, string ffmpeg, string Extra)
        {
            // -ss and -t placed before -i make ffmpeg seek in the input. The invariant culture
            // writes 12.5 with a dot, and Extra is placed between input and output, where codec
            // options belong.
            Ejecutar(ffmpeg, "-ss " + Inicio.ToString(CultureInfo.InvariantCulture) + " -t " + Largo.ToString(CultureInfo.InvariantCulture)
                + " -i " + Q(Origen) + " " + Extra + " " + Q(Destino));
        }

        public static void ClipFile(string Origen, string Destino, int Inicio, int Largo)
        {
            // The integer overload runs the program named ffmpeg with no extra options.
            ClipFile(Origen, Destino, Inicio, Largo, "ffmpeg", string.Empty);
        }
    }
}
