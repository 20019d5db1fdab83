/*
 * Checks the two version fingerprint steps: 5500 for radio audio and 4100 for TV video. Each test
 * uploads media named by a random IDVersion, logs it in tbl_logcreacionversiones on the Dbphash
 * connection and runs the step. It then compares the hash rows in tbl_hash_versiones with the
 * Huellas count in tbl_versiones and the isRevisadoSARV mark.
 */
using System;
using System.IO;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    /// <summary>Radio and TV version fingerprints (5500, 4100).</summary>
    [Collection("stand-ins")]
    public class RadioVersionTests
    {
        static readonly Random Azar = new Random();

        [Fact]
        public void Paso5500FingerprintsRadioVersions()
        {
            // Three consecutive ids: v has real audio, v+1 is logged but never uploaded, and v+2
            // is uploaded as plain text.
            int v = Azar.Next(100000, 999999), sinAudio = v + 1, sinHuellas = v + 2;
            var p = new Programa();
            string mp3 = Path.Combine(p.Home, v + ".mp3");
            Medios.Tonos(mp3, 6, v);
            Programa.SubirArchivo("media.example", "Audioteca/CL", mp3);
            // Not audio: the fingerprint script writes nothing for it.
            Programa.Subir("media.example", "Audioteca/CL", sinHuellas + ".mp3", "no es audio");
            clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_logcreacionversiones (IDVersion, IDPais, TipoMedio) VALUES ({v}, 503, 3), ({sinAudio}, 503, 3), ({sinHuellas}, 503, 3)", Programa.Dbphash);

            p.Run("5500");

            double hashes = Programa.Scalar("SELECT COUNT(*) FROM tbl_hash_versiones WHERE IDPais=503 AND IDVersion=" + v);
            Assert.True(hashes > 100);
            // The count stored in Huellas must equal the number of hash rows written.
            Assert.Equal(hashes, Programa.Scalar("SELECT Huellas FROM tbl_versiones WHERE IDVersion=" + v));
            Assert.Equal(1, Programa.Scalar("SELECT isRevisadoSARV FROM tbl_logcreacionversiones WHERE IDVersion=" + v, Programa.Dbphash));
            // A missing file marks tbl_versiones with -1, while a file that yields no fingerprints
            // marks the log row with -1 instead.
            Assert.Equal(-1, Programa.Scalar("SELECT Huellas FROM tbl_versiones WHERE IDVersion=" + sinAudio));
            Assert.Equal(-1, Programa.Scalar("SELECT isRevisadoSARV FROM tbl_logcreacionversiones WHERE IDVersion=" + sinHuellas, Programa.Dbphash));
        }

        [Fact]
        public void Paso4100FingerprintsTvVersions()
        {
            int v = Azar.Next(100000, 999999);
            var p = new Programa();
            string mp3 = Path.Combine(p.Home, "a.mp3"), mpg = Path.Combine(p.Home, v + ".mpg");
            Medios.Tonos(mp3, 6, v);
            // A blue 160x120 picture at 25 frames per second with the tones as sound; -shortest
            // ends the file with whichever stream is shorter.
            Medios.Ffmpeg("-f lavfi -i color=c=blue:s=160x120:r=25:d=6 -i " + mp3 + " -shortest " + mpg);
            Programa.SubirArchivo("media.example", "videoteca/co", mpg);
            clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_logcreacionversiones (IDVersion, IDPais, TipoMedio) VALUES ({v}, 504, 1)", Programa.Dbphash);

            p.Run("4100");

            // TV results are read from db_sarv_tv, not from the default connection that Scalar
            // uses.
            const string tv = "server=127.0.0.2;uid=sa;pwd=<password>;database=db_sarv_tv;";
            double hashes = Programa.Scalar("SELECT COUNT(*) FROM tbl_hash_versiones WHERE IDPais=504 AND IDVersion=" + v, tv);
            Assert.True(hashes > 100);
            Assert.Equal(hashes, Programa.Scalar("SELECT Huellas FROM tbl_versiones WHERE IDVersion=" + v, tv));
            Assert.Equal(1, Programa.Scalar("SELECT isRevisadoSARV FROM tbl_logcreacionversiones WHERE IDVersion=" + v, Programa.Dbphash));
            // The country's work folder is empty once the version is done.
            Assert.Empty(Directory.GetFiles(p.Dir("Huellas_Versiones", "Trabajo", "504")));
        }
    }
}
