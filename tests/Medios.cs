/*
 * Builds small test media by running ffmpeg with lavfi generator inputs, and writes fingerprint
 * text files by running a Python script on an audio file. Each builder makes one input per
 * half-second block, joins them with a concat filter_complex string, and waits for the external
 * process to exit. A seeded Random picks the colours or pitches, so the same seed always gives the
 * same media.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace caldatec.Tests
{
    /// <summary>Small test media made with ffmpeg's lavfi sources.</summary>
    public static class Medios
    {
        public static void Ffmpeg(string argumentos)
        {
            // -v error limits ffmpeg's messages to errors, and -y overwrites an existing output
            // instead of prompting for an answer on the console.
            using (var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + argumentos) { UseShellExecute = false }))
                p.WaitForExit();
        }

        /// <summary>A 25 fps video of half-second blocks of random colours, with a tone.</summary>
        public static void VideoColores(string destino, int segundos, int semilla)
        {
            var azar = new Random(semilla);
            // Two blocks per second: 3 seconds gives six 0.5 s colour inputs, numbered 0 to 5.
            int bloques = segundos * 2;
            var entradas = new StringBuilder();
            for (int i = 0; i < bloques; i++)
                entradas.AppendFormat("-f lavfi -i color=c=0x{0:X6}:s=160x120:r=25:d=0.5 ", azar.Next(0, 0xFFFFFF));
            // Labels [0] to [n-1] feed one video stream each into concat. The sine input is added
            // after them, so its index is bloques, which is why the audio is mapped as bloques:a.
            string cadena = string.Concat(Enumerable.Range(0, bloques).Select(i => "[" + i + "]")) + "concat=n=" + bloques + ":v=1[v]";
            Ffmpeg(entradas + "-f lavfi -i sine=f=300:d=" + segundos + " -filter_complex " + cadena
                + " -map [v] -map " + bloques + ":a -t " + segundos + " \"" + destino + "\"");
        }
    
        /// <summary>Half-second tones of random pitch, as mp3 at 44100 Hz.</summary>
        public static void Tonos(string destino, int segundos, int semilla)
        {
            var azar = new Random(semilla);
            // With segundos 6 this gives twelve tones, and the chain reads
            // [0][1]...[11]concat=n=12:v=0:a=1, which is audio only.
            int n = segundos * 2;
            var entradas = new StringBuilder();
            for (int i = 0; i < n; i++)
                entradas.AppendFormat("-f lavfi -i sine=f={0}:d=0.5:sample_rate=44100 ", azar.Next(200, 3000));
            string cadena = string.Concat(Enumerable.Range(0, n).Select(i => "[" + i + "]")) + "concat=n=" + n + ":v=0:a=1";
            Ffmpeg(entradas + "-filter_complex " + cadena + " -ac 1 \"" + destino + "\"");
        }

        /// <summary>The audio files one after another, as mp3.</summary>
        public static void Unir(string destino, params string[] archivos)
        {
            string entradas = string.Concat(archivos.Select(a => "-i \"" + a + "\" "));
            // [i:a] picks each file's audio stream in argument order, so the output plays the
            // files in the order given, downmixed to mono at 44100 Hz.
            string cadena = string.Concat(Enumerable.Range(0, archivos.Length).Select(i => "[" + i + ":a]")) + "concat=n=" + archivos.Length + ":v=0:a=1";
            Ffmpeg(entradas + "-filter_complex " + cadena + " -ac 1 -ar 44100 \"" + destino + "\"");
        }
    
        /// <summary>The stand-in fingerprint script's "HASH,offset" lines for the audio, written to destino.</summary>
        public static void Huellas(string audio, string destino)
        {
            // Both paths are quoted so spaces survive, and the call returns only after the script
            // exits, so callers can read the output file right away.
            using (var p = Process.Start("python", "/home/sarv/sarv-radio/sarv-finger2.py \"" + audio + "\" \"" + destino + "\""))
                p.WaitForExit();
        }
    }
}
