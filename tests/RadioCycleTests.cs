/*
 * Tests the radio steps that fingerprint versions and recordings, match them, and distribute
 * recordings. Each test prepares tone audio with Medios and places it in S3, in the databases or
 * in the program's folders. It then runs one step or a combined step and checks files and rows.
 * Random ids and country numbers keep tests apart in the shared buckets and databases. Several
 * tests run a step twice to show the second run repeats no work.
 */
using System;
using System.IO;
using System.Linq;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    /// <summary>Radio cycles 6100 to 6560 and the 316 servers.</summary>
    [Collection("stand-ins")]
    public class RadioCycleTests
    {
        /// <summary>
        /// One Random shared by the tests. Ranges below give six-digit versions and three-digit
        /// media numbers.
        /// </summary>
        static readonly Random Azar = new Random();

        static int VersionEnAudioteca(Programa p, int IDPais, string pais)
        {
            // The id is also the tone seed, so the version's audio is tied to its id.
            int v = Azar.Next(100000, 999999);
            string mp3 = Path.Combine(p.Home, v + ".mp3");
            Medios.Tonos(mp3, 6, v);
            Programa.SubirArchivo("media.example", "Audioteca/" + pais, mp3);
            // The creation-log row with the same id and country is what this test relies on for
            // step 6100 to find the uploaded version.
            clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_logcreacionversiones (IDVersion, IDPais, TipoMedio) VALUES ({v}, {IDPais}, 3)", Programa.Dbphash);
            return v;
        }

        [Fact]
        public void Paso6100UploadsVersionFingerprints()
        {
            var p = new Programa(IDPais: 502);
            p.Run("-version");
            int v = VersionEnAudioteca(p, 502, "AR");

            p.Run("6100");

            Assert.True(Programa.ExisteEnS3("sarv", "radio2/huellas-versiones/502/" + v + ".txt"));
            // A processed version ends with isRevisadoSARV 2. The program writes two status rows
            // for the country in Mensaje, filtered to this computer.
            Assert.Equal(2, Programa.Scalar("SELECT isRevisadoSARV FROM tbl_logcreacionversiones WHERE IDVersion=" + v, Programa.Dbphash));
            Assert.Equal(2, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=6100 AND Mensaje='502' AND IDComputadora='{p.IDComputadora}'"));
        }

        [Fact]
        public void Paso316100RunsEveryCountry()
        {
            // The computer is country 503 but the version is logged under 506. 316100 still
            // handles it, and each of 502 to 506 gets its two status rows.
            var p = new Programa(IDPais: 503);
            p.Run("-version");
            int v = VersionEnAudioteca(p, 506, "PE");

            p.Run("316100");

            Assert.True(Programa.ExisteEnS3("sarv", "radio2/huellas-versiones/506/" + v + ".txt"));
            foreach (int pais in new[] { 502, 503, 504, 505, 506 })
                Assert.Equal(2, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=6100 AND Mensaje='{pais}' AND IDComputadora='{p.IDComputadora}'"));
        }

        [Fact]
        public void Paso316105SyncsVersionFingerprints()
        {
            var p = new Programa(IDPais: 921);
            int v = Azar.Next(100000, 999999);
            // Two files are uploaded directly. v+1 is larger, so it must come first in the
            // descending ListaVersiones.
            Programa.Subir("sarv", "radio2/huellas-versiones/921", v + ".txt", "A1B2C3,1\n");
            Programa.Subir("sarv", "radio2/huellas-versiones/921", (v + 1) + ".txt", "A1B2C4,1\n");

            p.Run("316105");

            // The downloaded content must match byte for byte, trailing newline included.
            Assert.Equal("A1B2C3,1\n", File.ReadAllText(p.Dir("Huellas_Versiones", "921", v + ".txt")));
            string json = Programa.Sql($"SELECT ListaVersiones FROM tbl_versiones_presentes WHERE IDComputadora='{p.IDComputadora}'").Rows[0][0].ToString();
            var lista = Newtonsoft.Json.JsonConvert.DeserializeObject<int[]>(json);
            // Comparing the list with its own descending sort checks the order without fixing its
            // length.
            Assert.Equal(lista.OrderByDescending(i => i), lista);
            Assert.Contains(v + 1, lista);
            Assert.Contains(v, lista);
        }
    
        /// <summary>
        /// Yesterday's date at UTC-6. At 03:00 UTC on day D it is still the evening of D-1 there,
        /// so this gives D-2.
        /// </summary>
        static readonly DateTime AyerUtc6 = DateTime.Now.ToUniversalTime().AddHours(-6).Date.AddDays(-1);
        /// <summary>
        /// 11 MB of zero bytes, so a padded recording exceeds 10 MB however short its audio.
        /// </summary>
        static readonly byte[] Relleno = new byte[11 * 1024 * 1024];

        /// <summary>The audio as an S3 recording of over 10 MB (padding after the audio).</summary>
        static void SubirGrabacion(string bucket, ulong id, string audio, bool grande = true)
        {
            string dir = Programa.DirConLlaves(), mp3 = Path.Combine(dir, id + ".mp3");
            File.Copy(audio, mp3);
            // grande false leaves only the audio. Tests use that for the small recording that a
            // step is expected to skip.
            if (grande)
                using (var f = new FileStream(mp3, FileMode.Append)) f.Write(Relleno, 0, Relleno.Length);
            // Every recording goes to the same revisados folder, keyed by id plus .mp3.
            clsUtilidades.UploadAWS(mp3, bucket, "radio/programacion/revisados", dir);
        }

        /// <summary>What 6110 leaves: one fingerprint file per clip second, made with the stand-in script.</summary>
        static void HuellasPorSegundo(Programa p, ulong id, string audio)
        {
            string dir = p.Dir("Huellas_Programacion", id.ToString());
            Directory.CreateDirectory(dir);
            // 5 s clips at 0, 10, 20 and 30 s give files id_0 to id_30. clip.mp3 is rewritten each
            // time, which works because Ffmpeg passes -y.
            for (int s = 0; s < 40; s += 10)
            {
                string clip = Path.Combine(p.Home, "clip.mp3");
                Medios.Ffmpeg($"-ss {s} -t 5 -i {audio} {clip}");
                Medios.Huellas(clip, Path.Combine(dir, id + "_" + s + ".txt"));
            }
        }

        /// <summary>20 s of tones, the version (6 s), 14 s of tones; the version's fingerprint file is returned.</summary>
        static string GrabacionConVersion(Programa p, int v, string destino)
        {
            // The recording is 40 s long, with the version at seconds 20 to 26. Seeds v+1 and v+2
            // keep the surrounding tones different from the version's.
            string a = Path.Combine(p.Home, "a.mp3"), ver = Path.Combine(p.Home, "v.mp3"), b = Path.Combine(p.Home, "b.mp3");
            Medios.Tonos(a, 20, v + 1);
            Medios.Tonos(ver, 6, v);
            Medios.Tonos(b, 14, v + 2);
            Medios.Unir(destino, a, ver, b);
            Medios.Huellas(ver, ver + ".txt");
            return ver + ".txt";
        }

        /// <summary>
        /// Minute is always 0, and the media number tells recordings of the same hour apart.
        /// </summary>
        static ulong Id(int IDPais, DateTime dia, int hora, int medio) => clsGrabacion.ConstruirIDRegistro(IDPais, dia, hora, 0, medio);

        [Fact]
        public void Paso6110FingerprintsRecordingsBySecond()
        {
            var p = new Programa(IDPais: 924);
            p.Run("-version");
            ulong id = Id(924, AyerUtc6, 10, Azar.Next(100, 999));
            // The 12 s tone file is placed, named by its id, in Huellas_Programacion, where 6110
            // reads its input.
            Medios.Tonos(p.Dir("Huellas_Programacion", id + ".mp3"), 12, (int)(id % 1000));

            p.Run("6110");

            // Over 50 lines in the 10 s file shows real fingerprints. GetFiles ignores subfolders,
            // so the emptiness checks concern only the input mp3 files.
            Assert.True(File.ReadAllLines(p.Dir("Huellas_Programacion", id.ToString(), id + "_10.txt")).Length > 50);
            Assert.Empty(Directory.GetFiles(p.Dir("VideosBase")));
            Assert.Empty(Directory.GetFiles(p.Dir("Huellas_Programacion")));
            Assert.Equal(2, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=6110 AND IDRegistro={id}"));
        }

        [Fact]
        public void Paso316115DownloadsAndFingerprintsYesterday()
        {
            int pais = Azar.Next(930, 1000);
            var p = new Programa(IDPais: pais);
            p.Run("-version");
            File.WriteAllText(p.Dir("param_radio_programacion5550.txt"), "localhost\n" + pais + "\n1\n0");
            int m = Azar.Next(100, 900);
            // All four share yesterday and country. bueno is large at hour 10, chico is small at
            // hour 11, temprano is large at hour 5, and privado is large at hour 12 but made
            // private below.
            ulong bueno = Id(pais, AyerUtc6, 10, m), chico = Id(pais, AyerUtc6, 11, m + 1), temprano = Id(pais, AyerUtc6, 5, m + 2);
            ulong privado = Id(pais, AyerUtc6, 12, m + 3);
            string audio = Path.Combine(p.Home, "audio.mp3");
            Medios.Tonos(audio, 12, m);
            SubirGrabacion("quasario", bueno, audio);
            SubirGrabacion("quasario", chico, audio, grande: false);
            SubirGrabacion("quasario", temprano, audio);
            // Listed but not downloadable: its claim is given back for a later run.
            SubirGrabacion("quasario", privado, audio);
            // A direct client on the local S3 endpoint with path-style addresses sets the ACL,
            // since the library helpers only upload public-read.
            using (var s3 = new Amazon.S3.AmazonS3Client(new Amazon.Runtime.BasicAWSCredentials("a", "b"), new Amazon.S3.AmazonS3Config { ServiceURL = "http://127.0.0.1:5000", ForcePathStyle = true }))
                s3.PutACLAsync(new Amazon.S3.Model.PutACLRequest { BucketName = "quasario", Key = "radio/programacion/revisados/" + privado + ".mp3", CannedACL = Amazon.S3.S3CannedACL.Private }).Wait();

            p.Run("316115", segundos: 900);
            // This is checked between the runs, before bueno's folder is removed.
            Assert.Equal(0, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=6115 AND Tipo=0 AND IDRegistro={privado}"));
            Assert.True(File.Exists(p.Dir("Huellas_Programacion", bueno.ToString(), bueno + "_0.txt")));
            // Removing bueno's folder tests the second run. The folder must not come back and only
            // one Tipo 0 row may exist, so a finished recording is not downloaded again.
            Directory.Delete(p.Dir("Huellas_Programacion", bueno.ToString()), true);
            p.Run("316115", segundos: 900);

            foreach (ulong id in new[] { bueno, chico, temprano })
                Assert.False(Directory.Exists(p.Dir("Huellas_Programacion", id.ToString())));
            Assert.Empty(Directory.GetFiles(p.Dir("VideosBase")));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=6115 AND Tipo=0 AND IDRegistro={bueno}"));
        }

        [Fact]
        public void Paso316120MatchesSecondsAgainstLocalVersions()
        {
            var p = new Programa(IDPais: 926);
            p.Run("-version");
            File.WriteAllText(p.Dir("param_radio_programacion5550.txt"), "localhost\n926\n1\n0");
            int v = Azar.Next(100000, 999999);
            ulong id = Id(926, AyerUtc6, 10, Azar.Next(100, 999));
            string rec = Path.Combine(p.Home, "rec.mp3");
            Directory.CreateDirectory(p.Dir("Huellas_Versiones", "926"));
            // The version's fingerprints go straight into the local versions folder, so 316120
            // matches without downloading any.
            File.Copy(GrabacionConVersion(p, v, rec), p.Dir("Huellas_Versiones", "926", v + ".txt"));
            HuellasPorSegundo(p, id, rec);

            p.Run("316120");
            // The second run's message must count this recording as already processed, which shows
            // matching happens once.
            string segunda = p.Run("316120");

            var fila = Programa.Sql($"SELECT Segundo, IDVersion FROM tbl_matcher WHERE IDRegistro={id} ORDER BY Confidence DESC").Rows[0];
            // Second 20 is where GrabacionConVersion placed the version.
            Assert.Equal(20, Convert.ToInt32(fila["Segundo"]));
            Assert.Equal(v, Convert.ToInt32(fila["IDVersion"]));
            Assert.Contains("tenemos 0 registros que se procesaran por primera vez, 1 que ya se han procesado", segunda);
        }

        [Fact]
        public void Paso316500AssignsRecordingsToServers()
        {
            var p = new Programa(IDPais: 504);
            p.Run("-version");
            // Three days back, in local date. Hour 23 is large, yet, like the small one, it must
            // get no distribuidor row.
            DateTime dia = DateTime.Now.Date.AddDays(-3);
            int m = Azar.Next(100, 900);
            ulong grande = Id(504, dia, 10, m), chico = Id(504, dia, 11, m + 1), noche = Id(504, dia, 23, m + 2);
            string audio = Path.Combine(p.Home, "audio.mp3");
            Medios.Tonos(audio, 2, m);
            SubirGrabacion("sarv", grande, audio);
            SubirGrabacion("sarv", chico, audio, grande: false);
            SubirGrabacion("sarv", noche, audio);

            // Two runs, and Single() throws if the large recording got a second Status 0 row.
            p.Run("316500");
            p.Run("316500");

            Assert.Equal("127.0.0.1", Programa.Sql($"SELECT Server FROM tbl_distribuidor WHERE Status=0 AND IDRegistro={grande}").Rows.Cast<System.Data.DataRow>().Single()[0]);
            Assert.Equal(0, Programa.Scalar($"SELECT COUNT(*) FROM tbl_distribuidor WHERE IDRegistro IN ({chico}, {noche})"));
        }

        [Fact]
        public void Paso6510DownloadsTodaysRecordings()
        {
            int pais = Azar.Next(930, 1000);
            var p = new Programa(IDPais: pais);
            p.Run("-version");
            DateTime hoy = DateTime.Now.Date;
            int m = Azar.Next(100, 900);
            // Today at hours 7, 8 and 5. Only the large hour-7 file is expected in VideosBase.
            ulong bueno = Id(pais, hoy, 7, m), chico = Id(pais, hoy, 8, m + 1), temprano = Id(pais, hoy, 5, m + 2);
            string audio = Path.Combine(p.Home, "audio.mp3");
            Medios.Tonos(audio, 2, m);
            SubirGrabacion("quasario", bueno, audio);
            SubirGrabacion("quasario", chico, audio, grande: false);
            SubirGrabacion("quasario", temprano, audio);

            p.Run("6510");
            Assert.Equal(new[] { true, false, false }, new[] { bueno, chico, temprano }.Select(id => File.Exists(p.Dir("VideosBase", id + ".mp3"))));
            File.Delete(p.Dir("VideosBase", bueno + ".mp3"));
            // After the file is deleted, a second run downloads nothing and leaves two status
            // rows, so a recording is fetched once.
            string segunda = p.Run("6510");

            Assert.Contains("Se descargaron 0", segunda);
            Assert.False(File.Exists(p.Dir("VideosBase", bueno + ".mp3")));
            Assert.Equal(2, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=6510 AND IDRegistro={bueno}"));
        }
    
        [Fact]
        public void Paso316300RunsTheDailyCycle()
        {
            // A random IPLocal gives this computer its own Server value, which the distribuidor
            // row inserted below names.
            string ip = "127.0.0." + Azar.Next(30, 250);
            var p = new Programa(IDPais: 927, extra: ",\"IPLocal\":\"" + ip + "\"");
            p.Run("-version");
            File.WriteAllText(p.Dir("param_radio_programacion5550.txt"), "localhost\n927\n1\n0");
            int v = Azar.Next(100000, 999999), m = Azar.Next(100, 900);
            // viejo is 20 days older than yesterday, and its empty fingerprint folder must be gone
            // after the cycle.
            ulong id = Id(927, AyerUtc6, 10, m), asignado = Id(927, AyerUtc6, 11, m + 1), viejo = Id(927, AyerUtc6.AddDays(-20), 10, m);
            string rec = Path.Combine(p.Home, "rec.mp3");
            Programa.Subir("sarv", "radio2/huellas-versiones/927", v + ".txt", File.ReadAllText(GrabacionConVersion(p, v, rec)));
            HuellasPorSegundo(p, id, rec);
            // asignado is a small upload assigned to this IP with Status 0. Status 1 and an id_20
            // file afterwards show the cycle downloaded and fingerprinted it.
            SubirGrabacion("quasario", asignado, rec, grande: false);
            clsUtilidades.ExecuteSQLConn("INSERT INTO tbl_distribuidor (IDRegistro, URL, Server, Status, IDPais) VALUES "
                + $"({asignado}, 'http://s3.amazonaws.com/quasario/radio/programacion/revisados/{asignado}.mp3', '{ip}', 0, 927)", Programa.Central);
            Directory.CreateDirectory(p.Dir("Huellas_Programacion", viejo.ToString()));

            p.Run("316300", segundos: 1200);

            Assert.Equal(1, Programa.Scalar($"SELECT Status FROM tbl_distribuidor WHERE IDRegistro={asignado}"));
            Assert.True(File.Exists(p.Dir("Huellas_Programacion", asignado.ToString(), asignado + "_20.txt")));
            Assert.False(Directory.Exists(p.Dir("Huellas_Programacion", viejo.ToString())));
            Assert.True(File.Exists(p.Dir("Huellas_Versiones", "927", v + ".txt")));
            // Match rows for this cycle are read from the NubeQuasario database, not Central.
            var fila = Programa.Sql($"SELECT Segundo, IDVersion FROM tbl_matcher WHERE IDRegistro={id} ORDER BY Confidence DESC", GrabacionRadio.NubeQuasario).Rows[0];
            Assert.Equal(20, Convert.ToInt32(fila["Segundo"]));
            Assert.Equal(v, Convert.ToInt32(fila["IDVersion"]));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_versiones_revisadas WHERE IDRegistro={id}", GrabacionRadio.NubeQuasario));
            // Status rows for 36300 must start at AyerUtc6 and number one or two.
            var dias = Programa.Sql($"SELECT MIN(FechaHora), COUNT(*) FROM tbl_status WHERE Paso=36300 AND Tipo=0 AND IDComputadora='{p.IDComputadora}'").Rows[0];
            Assert.Equal(AyerUtc6, Convert.ToDateTime(dias[0]));
            Assert.InRange(Convert.ToInt32(dias[1]), 1, 2);

            p.Run("316300", segundos: 1200);
            // A second cycle must leave tbl_versiones_revisadas at one row for the recording.
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_versiones_revisadas WHERE IDRegistro={id}", GrabacionRadio.NubeQuasario));
        }
    }
}
