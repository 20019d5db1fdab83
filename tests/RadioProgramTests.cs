/*
 * Drives the radio programming steps of Programa end to end against the shared databases and
 * object store. Each test builds a Programa, feeds it a step code plus typed answers through Run,
 * and checks the printed output, the files left in its folders and row counts read back with
 * Scalar. Step 5551 writes the parameter file that 55551 and 55500 read, so those tests write that
 * file by hand in the same four-line shape. Ids come from clsGrabacion.ConstruirIDRegistro, so
 * file names and table rows can be matched to one recording.
 */
using System;
using System.IO;
using System.Linq;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    /// <summary>Radio programming: database setup (5551), fingerprints of recordings and names.</summary>
    [Collection("stand-ins")]
    public class RadioProgramTests
    {
        /// <summary>
        /// Random parts of the ids keep the rows a run adds apart from rows of earlier runs, so
        /// counts filtered by one id see only this run unless a draw repeats.
        /// </summary>
        static readonly Random Azar = new Random();

        [Fact]
        public void Paso5551WritesParametersAndPartitionsOnce()
        {
            // Partitioning is removed first so that the first 5551 run has to create partitions
            // again; without this, the check on the first output would fail on a database set up
            // by an earlier run.
            clsUtilidades.ExecuteSQLConn("ALTER TABLE tbl_hash_programacion REMOVE PARTITIONING", Programa.Local);
            var p = new Programa();
            // Five answers. The empty second one does not reach the parameter file, which holds
            // the other four and then a fifth line the test never typed.
            const string respuestas = "localhost\n\n503,504\n3\n0\n";

            string primera = p.Run("5551", respuestas);
            // Running the same step again with the same answers must not create the partitions a
            // second time.
            string segunda = p.Run("5551", respuestas);

            Assert.Equal(new[] { "localhost", "503,504", "3", "0", "dbversiones.example" },
                File.ReadAllLines(p.Dir("param_radio_programacion5550.txt")));
            Assert.Contains("Vamos a crear particiones", primera);
            Assert.DoesNotContain("Vamos a crear particiones", segunda);
            Assert.True(Programa.Scalar("SELECT COUNT(*) FROM information_schema.partitions WHERE table_schema='db_sarv_radio' AND table_name='tbl_hash_programacion'", Programa.Local) > 100);
        }
    
        [Fact]
        public void Paso5510AsksTheServerOnceThenFingerprints()
        {
            var p = new Programa();

            // The step is typed at the prompt. On this first run it only saves the typed server
            // and stops; the step itself runs on the next call.
            Assert.Contains("Parametros recibidos, debe volver a iniciar", p.Run("", "5510\nlocalhost\n"));
            Assert.Equal("localhost", File.ReadAllText(p.Dir("param_radio_programacionp.txt")));
            // Minute 0 to 59 and medium 100 to 998, since Random.Next excludes its upper bound.
            ulong id = clsGrabacion.ConstruirIDRegistro(503, DateTime.Now.Date, 9, Azar.Next(0, 60), Azar.Next(100, 999));
            Medios.Tonos(p.Dir("Huellas_Programacion", id + ".mp3"), 12, (int)(id % 1000));
            string segunda = p.Run("", "5510\n");
            Assert.DoesNotContain("Coloque la direccion", segunda);
            Assert.Equal(2, Programa.Scalar("SELECT COUNT(*) FROM tbl_programacion WHERE IDRegistro=" + id, Programa.Local));
            Assert.True(Programa.Scalar("SELECT COUNT(*) FROM tbl_hash_programacion WHERE IDRegistro=" + id, Programa.Local) > 0);
            Assert.Equal(2, Programa.Scalar($"SELECT COUNT(*) FROM tbl_log WHERE Paso IN (51101, 51103) AND IDComputadora='{p.IDComputadora}'", Programa.Local));

            // No server typed: the empty file saved then still runs the step.
            var vacio = new Programa();
            // Answers the server question with an empty line, so an empty parameter file is saved.
            vacio.Run("", "5510\n\n");
            Assert.DoesNotContain("Unhandled exception", vacio.Run("", "5510\n"));
        }

        [Fact]
        public void RadioStepsRunWithoutTheirParameterFile()
        {
            var p = new Programa();
            // -version prepares the working folders without writing
            // param_radio_programacion5550.txt, so each step below runs with that file absent.
            p.Run("-version");
            foreach (string paso in new[] { "5545", "5560", "5540", "55551" })
                Assert.DoesNotContain("Unhandled exception", p.Run(paso));
        }

        [Fact]
        public void Paso55551PutsTheCountryInFront()
        {
            var p = new Programa();
            p.Run("-version");
            // Same four-line shape that 5551 writes: the server, IDPais 503, then the two other
            // answers.
            File.WriteAllText(p.Dir("param_radio_programacion5550.txt"), "localhost\n503\n1\n0");
            File.WriteAllText(p.Dir("Huellas_Programacion", "170890600149.mp3"), "a");
            File.WriteAllText(p.Dir("Huellas_Programacion", "grabacion.mp3"), "b");

            // From 170890600149.mp3 the step makes 503170890600149.mp3, putting the IDPais from
            // the file's second line in front of the old name. grabacion.mp3 is not a number, so
            // it is reported and left where it is.
            string salida = p.Run("55551");

            Assert.Equal("a", File.ReadAllText(p.Dir("Huellas_Programacion", "503170890600149.mp3")));
            Assert.False(File.Exists(p.Dir("Huellas_Programacion", "170890600149.mp3")));
            Assert.Contains("no es valido para ser procesado por el SARV :" + p.Dir("Huellas_Programacion", "grabacion.mp3"), salida);
        }

        [Fact]
        public void Paso55500DownloadsAndFingerprintsYesterday()
        {
            // A country id from 930 to 999 keeps this run's rows for yesterday apart from other
            // runs.
            int pais = Azar.Next(930, 1000);
            var p = new Programa(IDPais: pais);
            p.Run("-version");
            File.WriteAllText(p.Dir("param_radio_programacion5550.txt"), "localhost\n" + pais + "\n1\n0");
            DateTime ayer = DateTime.Now.Date.AddDays(-1);
            int medio = Azar.Next(100, 900);
            ulong Id(int hora, int n) => clsGrabacion.ConstruirIDRegistro(pais, ayer, hora, 0, medio + n);
            // Four recordings from yesterday: bueno at hour 10 is the one expected to be
            // fingerprinted, chico is left small, temprano is at hour 5, and iniciado is marked as
            // started in tbl_status.
            ulong bueno = Id(10, 0), chico = Id(11, 1), temprano = Id(5, 2), iniciado = Id(12, 3);
            string audio = Path.Combine(p.Home, "audio.mp3");
            Medios.Tonos(audio, 40, medio);
            // 11 MiB, or 11,534,336 bytes, is appended to every upload except chico, so size is
            // the only thing telling chico apart from bueno.
            byte[] relleno = new byte[11 * 1024 * 1024];
            string dir = Programa.DirConLlaves();
            foreach (ulong id in new[] { bueno, chico, temprano, iniciado })
            {
                string mp3 = Path.Combine(dir, id + ".mp3");
                File.Copy(audio, mp3);
                if (id != chico)
                    using (var f = new FileStream(mp3, FileMode.Append)) f.Write(relleno, 0, relleno.Length);
                // Each file goes to the revisados prefix, which is where step 55500 takes
                // yesterday's recordings from.
                clsUtilidades.UploadAWS(mp3, "quasario", "radio/programacion/revisados", dir);
            }
            // This row in the central database makes the step skip iniciado with the message
            // checked below.
            clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_status (IDRegistro, Paso, Tipo) VALUES ({iniciado}, 5110, 0)", Programa.Central);

            string salida = p.Run("55500", segundos: 1500);

            string Cuenta(ulong id) => Programa.Scalar("SELECT COUNT(*) FROM tbl_programacion WHERE IDRegistro=" + id, Programa.Local).ToString();
            // Seconds 0 to 30, and 40: the last instant of the audio gives no hashes, but its row is kept.
            Assert.Equal(new[] { "5", "0", "0", "0" }, new[] { bueno, chico, temprano, iniciado }.Select(Cuenta));
            Assert.Contains("El archivo " + p.Dir("Huellas_Programacion", iniciado + ".mp3") + " no se procesa", salida);
            // Every downloaded file is removed from the working folder afterwards, whether it was
            // processed or not.
            Assert.Empty(Directory.GetFiles(p.Dir("Huellas_Programacion")));
        }
    }
}
