/*
 * Tests step 1265 end to end. It builds a news-show video whose content blocks are separated by
 * black frames and silence, and places it in country 503's news folder with a text file and a
 * freshly written copy. It runs the program and checks which files were moved or left, the
 * comskip, transcript and log rows, and then what a second run on the same recording adds.
 */
using System;
using System.IO;
using System.Linq;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    [Collection("stand-ins")]
    public class NewsTests
    {
        /// <summary>Show, five 30-second blocks between black frames and silence, show: comskip reports one long block.</summary>
        static void Noticiero(string destino)
        {
            // Seven segments of 20 s, five of 30 s, then 20 s. Each segment is followed by 1 s of
            // black and silence, so each adds four inputs and there are 14 video/audio pairs.
            int[] partes = { 20, 30, 30, 30, 30, 30, 20 };
            // Colour and pitch grow with i so neighbouring segments differ: i=2 gives 0x606060 and
            // 320 Hz.
            string entradas = string.Concat(partes.Select((d, i) =>
                $"-f lavfi -i color=c=0x{0x202020 * (i + 1):X6}:s=160x120:r=25:d={d} -f lavfi -i sine=f={300 + i * 10}:d={d} "
                + "-f lavfi -i color=c=black:s=160x120:r=25:d=1 -f lavfi -i anullsrc=r=44100:cl=mono:d=1 "));
            int n = partes.Length * 2;
            // Pair i takes inputs 2i and 2i+1. Segment k's colour and sine are inputs 4k and 4k+1,
            // which is pair 2k. Its black and silence are inputs 4k+2 and 4k+3, which is pair
            // 2k+1. So the 14 pairs alternate content and gap.
            string cadena = string.Concat(Enumerable.Range(0, n).Select(i => $"[{i * 2}:v][{i * 2 + 1}:a]")) + $"concat=n={n}:v=1:a=1[v][a]";
            Medios.Ffmpeg(entradas + "-filter_complex " + cadena + " -map [v] -map [a] -ac 1 \"" + destino + "\"");
        }

        [Fact]
        public void Paso1265TranscribesLongBlocks()
        {
            var p = new Programa();
            p.Run("-version");
            File.Copy(Path.Combine(Programa.Repo(), "stubs", "upload_ovh.py"), p.Dir("upload_ovh.py"));
            // Going back a random number of minutes, up to 100000 (about 69 days), gives a
            // different file name, and so a different IDRegistro, on each run.
            DateTime hora = DateTime.Now.AddDays(-2).AddMinutes(-new Random().Next(0, 100000));
            string nombre = "16_" + hora.ToString("yyyyMMddHHmmss") + ".mp4";
            // The id is derived from the file name and country 503, and every database check below
            // selects by it.
            ulong id = clsGrabacion.GetFromFileName(nombre, 503).IDRegistro;
            string noticia = p.Dir("NoticiasVideo", "503", nombre);
            string texto = p.Dir("NoticiasVideo", "503", "leeme.txt");
            // Still being copied: written just now, though not read for five minutes.
            string copiando = p.Dir("NoticiasVideo", "503", "16_" + hora.AddHours(1).ToString("yyyyMMddHHmmss") + ".mp4");
            Noticiero(noticia);
            File.Copy(noticia, copiando);
            File.WriteAllText(texto, "no es un medio");
            // Backdating by five minutes makes the recording and the text file look finished.
            // copiando keeps a current write time.
            File.SetLastWriteTime(noticia, DateTime.Now.AddMinutes(-5));
            File.SetLastWriteTime(texto, DateTime.Now.AddMinutes(-5));
            File.SetLastWriteTime(copiando, DateTime.Now);
            File.SetLastAccessTime(copiando, DateTime.Now.AddMinutes(-5));

            // A culture with a decimal comma: the log rows keep their fractional times.
            string salida = p.Run("1265", lang: "es_ES.UTF-8");

            // The text file is reported and kept, the copy still being written is kept, and the
            // finished recording is moved to the upload folder under its id.
            Assert.Contains("no es audio o video", salida);
            Assert.True(File.Exists(texto));
            Assert.True(File.Exists(copiando));
            Assert.False(File.Exists(noticia));
            Assert.True(File.Exists("/var/lib/sarv-stubs/ovh/noticieros/" + id + ".mp4"));
            // The five 30 s blocks with their four 1 s gaps last 154 s, so a single row of at
            // least 150 s shows they were taken as one block.
            Assert.Equal(1, Programa.Scalar("SELECT COUNT(*) FROM dbphash.tbl_comskip WHERE Duracion >= 150 AND IDRegistro=" + id));
            Assert.Equal(7, Programa.Scalar("SELECT COUNT(*) FROM db_noticias17.tbl_data WHERE Transcript LIKE '%clip%segundos%' AND IDRegistro=" + id));
            Assert.Equal(1, Programa.Scalar("SELECT COUNT(*) FROM db_noticias17.tbl_logs WHERE Paso=200 AND IDRegistro=" + id));

            // The same recording again: the stored blocks are reused.
            File.Copy(Path.Combine("/var/lib/sarv-stubs/ovh/noticieros/", id + ".mp4"), noticia);
            File.Delete(copiando);
            File.SetLastWriteTime(noticia, DateTime.Now.AddMinutes(-5));
            p.Run("1265");
            Assert.Equal(1, Programa.Scalar("SELECT COUNT(*) FROM dbphash.tbl_comskip WHERE IDRegistro=" + id));
            // 14 is twice the 7 rows of the first run, while tbl_comskip still holds a single row.
            Assert.Equal(14, Programa.Scalar("SELECT COUNT(*) FROM db_noticias17.tbl_data WHERE IDRegistro=" + id));
        }
    }
}
