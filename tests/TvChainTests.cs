/*
 * Tests the TV chain. Step 2100 fingerprints version videos uploaded under mpgs/<IDPais>, step
 * 2000 runs the sub-steps on a recording in VideosBase, and steps 1225, 1230, 1235, 1240, 1290 and
 * 2200 are also checked on their own. A recording is tied to its results through the id from
 * clsGrabacion.ConstruirIDRegistro, built from the same country, time and medium as the file name.
 * Files move through the working folders: Huellas_Locales to YaCargadas, MonitoreoInsert to
 * YaCargados or Reproceso, and ImagenesP90 to YaCargadas. Along the way there are uploads to
 * object storage and rows in dbphash.tbl_monitoreo3. Each test uses its own IDPais so files and
 * rows from different tests do not mix.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    /// <summary>The TV processing chain and its steps, version fingerprints and cleanup.</summary>
    [Collection("stand-ins")]
    public class TvChainTests
    {
        static readonly Random Azar = new Random();

        [Fact]
        public void Chain2000FindsTheVersionInTheRecording()
        {
            int IDVersion = Azar.Next(100000, 999999);
            int IDMedio = Azar.Next(100, 999);
            var p = new Programa(IDPais: 505, extra: ",\"IP_Reproceso\":\"127.0.0.1\"");
            string trabajo = Path.Combine(p.Home, "medios");
            Directory.CreateDirectory(trabajo);
            string grabacion = Path.Combine(trabajo, "rec.mpg");
            Medios.VideoColores(grabacion, 20, IDVersion);
            // Seconds 6 to 10 of the recording become the version, so the matcher must find it
            // inside the longer video.
            Medios.Ffmpeg("-ss 6 -t 4 -i " + grabacion + " " + Path.Combine(trabajo, IDVersion + ".mpg"));
            Programa.SubirArchivo("lanrabex.net", "mpgs/505", Path.Combine(trabajo, IDVersion + ".mpg"));
            // Fingerprints the version first, so that 2000 has a version to match against.
            p.Run("2100");
            // Two hours ago is used both to name the recording and to build its id from the same
            // hour and minute.
            DateTime inicio = DateTime.Now.AddHours(-2);
            string nombre = IDMedio + "_" + inicio.ToString("yyyyMMddHHmm") + ".mpg";
            File.Copy(grabacion, p.Dir("VideosBase", nombre));
            ulong id = clsGrabacion.ConstruirIDRegistro(505, inicio, inicio.Hour, inicio.Minute, IDMedio);
            // A frame folder whose name is no recording id is reported and passed over.
            Directory.CreateDirectory(p.Dir("Comprimidos", "123"));

            p.Run("2000");

            Assert.True(File.Exists(p.Dir("VideosBase", "MPG", nombre)));
            // The recording's frame folder is removed once its images are zipped.
            Assert.False(Directory.Exists(p.Dir("Comprimidos", id.ToString())));
            using (var zip = ZipFile.OpenRead(p.Dir("ImagenesP90", "YaCargadas", id + "_img.zip")))
                Assert.Equal(new[] { 90, 180, 270, 360, 450 }, zip.Entries.Select(e => clsHashColor.GetID(e.Name)).OrderBy(n => n));
            Assert.True(Programa.ExisteEnS3("quasario", "img_programacion_zip/" + id + "_img.zip"));
            Assert.Equal(500, File.ReadAllLines(p.Dir("Huellas_Locales", "YaCargadas", id + "_all8.txt")).Length);
            Assert.True(File.Exists(p.Dir("Huellas_Programacion", id + "_all8.txt")));
            Assert.True(File.Exists(p.Dir("Huellas_Versiones", "505", IDVersion + "_all8.txt")));
            Assert.Contains("\"IDVersion\":" + IDVersion, File.ReadAllText(p.Dir("MonitoreoInsert", "YaCargados", id + ".txt")));
            Assert.Equal(IDVersion, Programa.Scalar("SELECT IDVersion FROM dbphash.tbl_monitoreo3 WHERE IDRegistro=" + id));
            Assert.True(new FileInfo(p.Dir("BackUpMP4", "Final", id + ".mp4")).Length > 0);
            string log = File.ReadAllText(p.Dir("Logs", "Log-2000.txt"));
            // Contains only checks that each sub-step appears in the log, not the order in which
            // they appear.
            foreach (string paso in new[] { "1200", "1210", "1220", "1225", "1230", "1235", "1250", "1240" })
                Assert.Contains("Paso " + paso + ":", log);
        }

        [Fact]
        public void Paso1225DownloadsOnlyMissingFingerprints()
        {
            var p = new Programa(IDPais: 914);
            // Two files in storage; only 8002 lacks a local copy.
            Programa.Subir("quasario", "huellas_versiones_mono8/914", "8001_all8.txt", "1,1,1,1\n");
            Programa.Subir("quasario", "huellas_versiones_mono8/914", "8002_all8.txt", "2,2,2,2\n");
            Directory.CreateDirectory(p.Dir("Huellas_Versiones", "914"));
            File.WriteAllText(p.Dir("Huellas_Versiones", "914", "8001_all8.txt"), "local");

            p.Run("1225");

            Assert.Equal("local", File.ReadAllText(p.Dir("Huellas_Versiones", "914", "8001_all8.txt")));
            Assert.Equal("2,2,2,2\n", File.ReadAllText(p.Dir("Huellas_Versiones", "914", "8002_all8.txt")));
            // With both files present, a second run finds nothing to download.
            Assert.Contains("No hay huellas de versiones para descargar", p.Run("1225"));
        }

        [Fact]
        public void MatcherAndInsertTypedAtThePrompt()
        {
            var p = new Programa(IDPais: 915);
            p.Run("-version");
            ulong id = clsGrabacion.ConstruirIDRegistro(915, DateTime.Now.AddDays(-1), 10, 0, Azar.Next(100, 999));
            // Line i is i, i*37 mod 256, i*91 mod 256, i*13 mod 256; for i = 7 that gives
            // 7,3,125,91.
            var lineas = Enumerable.Range(1, 100).Select(i => i + "," + (i * 37 % 256) + "," + (i * 91 % 256) + "," + (i * 13 % 256)).ToList();
            File.WriteAllLines(p.Dir("Huellas_Locales", id + "_all8.txt"), lineas);
            Directory.CreateDirectory(p.Dir("Huellas_Versiones", "915"));
            File.WriteAllLines(p.Dir("Huellas_Versiones", "915", "9150_all8.txt"),
                lineas.Skip(40).Take(30).Select((l, i) => (i + 1) + l.Substring(l.IndexOf(','))));
            // An insert file with no valid list, which 1235 sets aside in Reproceso.
            File.WriteAllText(p.Dir("MonitoreoInsert", "123.txt"), "esto no es una lista");

            // 1230 writes MonitoreoInsert/<id>.txt naming version 9150, copies the fingerprints to
            // Uploads and moves the local file to YaCargadas.
            p.Run("", "1230\n");
            Assert.Contains("\"IDVersion\":9150", File.ReadAllText(p.Dir("MonitoreoInsert", id + ".txt")));
            Assert.True(File.Exists(p.Dir("Uploads", id + "_all8.txt")));
            Assert.True(File.Exists(p.Dir("Huellas_Locales", "YaCargadas", id + "_all8.txt")));

            // 1235 then inserts the row into dbphash.tbl_monitoreo3 and moves the insert file to
            // YaCargados.
            p.Run("", "1235\n");
            Assert.True(File.Exists(p.Dir("MonitoreoInsert", "YaCargados", id + ".txt")));
            Assert.True(File.Exists(p.Dir("Reproceso", "123.txt")));
            Assert.Equal(1, Programa.Scalar("SELECT COUNT(*) FROM dbphash.tbl_monitoreo3 WHERE IDVersion=9150 AND IDRegistro=" + id));
        }

        [Fact]
        public void Paso1240UploadsZipsAndFingerprints()
        {
            var p = new Programa(IDPais: 916, extra: ",\"IP_Reproceso\":\"127.0.0.1\"");
            p.Run("-version");
            ulong id = clsGrabacion.ConstruirIDRegistro(916, DateTime.Now, 8, 0, Azar.Next(100, 999));
            File.WriteAllText(p.Dir("ImagenesP90", id + "_img.zip"), "zip");
            File.WriteAllText(p.Dir("Uploads", id + "_all8.txt"), "1,2,3,4");
            // An earlier upload of the same name is replaced.
            File.WriteAllText(p.Dir("ImagenesP90", "YaCargadas", id + "_img.zip"), "anterior");

            p.Run("1240");

            Assert.True(Programa.ExisteEnS3("quasario", "img_programacion_zip/" + id + "_img.zip"));
            // The new zip replaces the earlier one in YaCargadas and is no longer in ImagenesP90.
            Assert.Equal("zip", File.ReadAllText(p.Dir("ImagenesP90", "YaCargadas", id + "_img.zip")));
            Assert.False(File.Exists(p.Dir("ImagenesP90", id + "_img.zip")));
            // The uploaded fingerprints are copied to Huellas_Programacion, and Uploads ends up
            // empty.
            Assert.Equal("1,2,3,4", File.ReadAllText(p.Dir("Huellas_Programacion", id + "_all8.txt")));
            Assert.True(File.Exists(p.Dir("Huellas_Locales", "YaCargadas", id + "_all8.txt")));
            Assert.Empty(Directory.GetFiles(p.Dir("Uploads")));
        }

        [Fact]
        public void Paso1290DeletesByTheDateInTheName()
        {
            var p = new Programa(IDPais: 503);
            p.Run("-version");
            DateTime hoy = DateTime.Now;
            // Ids for day d use d's hour and minute and medium 15, matching the file names from
            // which 1290 reads the date.
            string Id(DateTime d) => clsGrabacion.ConstruirIDRegistro(503, d, d.Hour, d.Minute, 15).ToString();
            // Each pair straddles one age limit: MPG recordings at 13 and 11 days, MP4 backups at
            // 46 and 44, programming and local fingerprints at 241 and 239, and image zips at 121
            // and 119.
            var archivos = new[]
            {
                p.Dir("VideosBase", "MPG", "15_" + hoy.AddDays(-13).ToString("yyyyMMddHHmm") + ".mpg"),
                p.Dir("VideosBase", "MPG", "15_" + hoy.AddDays(-11).ToString("yyyyMMddHHmm") + ".mpg"),
                p.Dir("BackUpMP4", Id(hoy.AddDays(-46)) + ".mp4"),
                p.Dir("BackUpMP4", Id(hoy.AddDays(-44)) + ".mp4"),
                p.Dir("Huellas_Programacion", Id(hoy.AddDays(-241)) + "_all8.txt"),
                p.Dir("Huellas_Programacion", Id(hoy.AddDays(-239)) + ".txt"),
                p.Dir("Huellas_Locales", "YaCargadas", Id(hoy.AddDays(-241)) + "_all8.txt"),
                p.Dir("Huellas_Locales", "YaCargadas", Id(hoy.AddDays(-239)) + "_all8.txt"),
                p.Dir("ImagenesP90", "YaCargadas", Id(hoy.AddDays(-121)) + "_img.zip"),
                p.Dir("ImagenesP90", "YaCargadas", Id(hoy.AddDays(-119)) + "_img.zip"),
            };
            foreach (var a in archivos) File.WriteAllText(a, "x");

            p.Run("1290");

            // In every pair the older file is deleted and the newer one kept.
            Assert.Equal(new[] { false, true, false, true, false, true, false, true, false, true }, archivos.Select(File.Exists));
        }

        [Fact]
        public void Paso2200RematchesTheLastDays()
        {
            var p = new Programa(IDPais: 917);
            p.Run("-version");
            // Line i is i, i*53 mod 256, i*29 mod 256, i*71 mod 256 for i from 1 to 60.
            var lineas = Enumerable.Range(1, 60).Select(i => i + "," + (i * 53 % 256) + "," + (i * 29 % 256) + "," + (i * 71 % 256)).ToList();
            // A recording 3 days old and one 20 days old get the same fingerprints, so only age
            // decides which one is rematched.
            ulong reciente = clsGrabacion.ConstruirIDRegistro(917, DateTime.Now.AddDays(-3), 9, 0, Azar.Next(100, 999));
            ulong viejo = clsGrabacion.ConstruirIDRegistro(917, DateTime.Now.AddDays(-20), 9, 0, Azar.Next(100, 999));
            File.WriteAllLines(p.Dir("Huellas_Programacion", reciente + "_all8.txt"), lineas);
            File.WriteAllLines(p.Dir("Huellas_Programacion", viejo + "_all8.txt"), lineas);
            Directory.CreateDirectory(p.Dir("Huellas_Versiones", "917"));
            File.WriteAllLines(p.Dir("Huellas_Versiones", "917", "9170_all8.txt"),
                lineas.Skip(20).Take(20).Select((l, i) => (i + 1) + l.Substring(l.IndexOf(','))));

            string salida = p.Run("2200");

            // The 20-day-old file is checked and refused, so only the recent one gets an insert
            // file and a row.
            Assert.Contains("Revisando si reprocesar el archivo " + viejo + "_all8.txt...NO", salida);
            Assert.True(File.Exists(p.Dir("MonitoreoInsert", "YaCargados", reciente + ".txt")));
            Assert.False(File.Exists(p.Dir("MonitoreoInsert", "YaCargados", viejo + ".txt")));
            Assert.Equal(1, Programa.Scalar("SELECT COUNT(*) FROM dbphash.tbl_monitoreo3 WHERE IDVersion=9170 AND IDRegistro=" + reciente));
        }

        /// <summary>A version video of some seconds at lanrabex.net/mpgs/&lt;IDPais&gt;/, still without fingerprints.</summary>
        static int VersionPendiente(Programa p, int IDPais, int segundos)
        {
            int IDVersion = Azar.Next(100000, 999999);
            string video = Path.Combine(p.Home, IDVersion + ".mpg");
            Medios.VideoColores(video, segundos, IDVersion);
            // Uploaded under mpgs/<IDPais>, where 2100 finds it as a pending version.
            Programa.SubirArchivo("lanrabex.net", "mpgs/" + IDPais, video);
            return IDVersion;
        }

        [Fact]
        public void Paso2100TrashesVersionsUnderTwoSeconds()
        {
            var p = new Programa(IDPais: 504);
            // Only one second long: 2100 moves it to trash/mpgs and makes no fingerprints and no
            // local copy.
            int IDVersion = VersionPendiente(p, 504, 1);

            p.Run("2100");

            Assert.True(Programa.ExisteEnS3("lanrabex.net", "trash/mpgs/" + IDVersion + ".mpg"));
            Assert.False(Programa.ExisteEnS3("lanrabex.net", "mpgs/504/" + IDVersion + ".mpg"));
            Assert.False(Programa.ExisteEnS3("quasario", "huellas_versiones_mono8/504/" + IDVersion + "_all8.txt"));
            Assert.False(File.Exists(p.Dir("VersionesMPG", IDVersion + ".mpg")));
        }

        [Fact]
        public void Paso2100500AsksBeforeProcessing()
        {
            var p = new Programa(IDPais: 506);
            int IDVersion = VersionPendiente(p, 506, 3);

            // 2100500 asks for the country and then a confirmation. N lists the pending version
            // without fingerprinting it; Y processes it.
            string salida = p.Run("", "2100500\n506\nN\n");
            Assert.Contains(IDVersion.ToString(), salida);
            Assert.Contains("versiones pendientes de procesar", salida);
            Assert.False(Programa.ExisteEnS3("quasario", "huellas_versiones_mono8/506/" + IDVersion + "_all8.txt"));

            p.Run("", "2100500\n506\nY\n");
            Assert.True(Programa.ExisteEnS3("quasario", "huellas_versiones_mono8/506/" + IDVersion + "_all8.txt"));
        }
    }
}
