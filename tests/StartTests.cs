/*
 * Covers start-up of Programa: the -version run that prepares folders, renames old fingerprint
 * folders and reports machine status; the prompt that runs a typed code; the settings questions
 * asked when no settings file exists; and the CONF0 and 29 codes. Answers are passed as one
 * newline-joined string and read in order, so a rejected answer pushes everything after it into a
 * retry.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    /// <summary>Start-up, the prompt, the settings questions and the local configuration codes.</summary>
    [Collection("stand-ins")]
    public class StartTests
    {
        [Fact]
        public void VersionStartsUpAndReportsStatus()
        {
            var p = new Programa();
            // A fingerprint folder and file named without the country prefix; after start-up both
            // carry 503 in front.
            Directory.CreateDirectory(p.Dir("Huellas_Programacion", "170890600149"));
            File.WriteAllText(p.Dir("Huellas_Programacion", "170890600149", "170890600149_0.txt"), "A1,1");

            // A culture with a decimal comma: the machine row is still stored.
            string salida = p.Run("-version", lang: "es_ES.UTF-8");

            Assert.Contains(clsVariables.NombrePrograma, salida);
            Assert.Contains("Local IP: ", salida);
            // The fourth line of the written key file holds the user sa.
            Assert.Equal("sa", File.ReadAllLines(p.Dir("param_llaves.txt"))[3]);
            Assert.True(Directory.Exists(p.Dir("VideosBase", "MPG")));
            Assert.True(File.Exists(p.Dir("Huellas_Programacion", "503170890600149", "503170890600149_0.txt")));
            var maquina = Programa.Sql("SELECT MP3, Procesados, HD, VersionPrograma FROM tbl_status_maquina WHERE IDComputadora='" + p.IDComputadora + "'");
            Assert.Equal(1, maquina.Rows.Count);
            // Procesados counts the one fingerprint file placed above, and HD stays a percentage
            // between 0 and 100.
            Assert.Equal(1, Convert.ToInt32(maquina.Rows[0]["Procesados"]));
            Assert.InRange(Convert.ToDouble(maquina.Rows[0]["HD"]), 0.0, 100.0);
            Assert.Equal(1, Programa.Scalar("SELECT COUNT(*) FROM tbl_status_procesados WHERE IDComputadora='" + p.IDComputadora + "'"));
            Assert.Equal(1, Programa.Scalar("SELECT COUNT(*) FROM tbl_status_pendientes_proceso WHERE IDComputadora='" + p.IDComputadora + "'"));
            Assert.Equal(1, Programa.Scalar("SELECT COUNT(*) FROM tbl_status2 WHERE Paso=6112 AND IDComputadora='" + p.IDComputadora + "'"));
        }

        [Fact]
        public void PromptRunsOneCode()
        {
            var p = new Programa(IDPais: 911);
            // A version fingerprint file in storage for country 911, which code 1225 typed at the
            // prompt fetches.
            Programa.Subir("quasario", "huellas_versiones_mono8/911", "7001_all8.txt", "1,2,3,4\n");

            string salida = p.Run("", "1225\n");

            Assert.Contains("Coloque la opcion que desea ejecutar", salida);
            Assert.Equal("1,2,3,4\n", File.ReadAllText(p.Dir("Huellas_Versiones", "911", "7001_all8.txt")));
            // An unknown code typed at the prompt ends without the Fini output.
            Assert.DoesNotContain("Fini", p.Run("", "9999\n"));
        }

        [Fact]
        public void FirstStartAsksTheSettings()
        {
            var p = new Programa(conParametros: false);
            string grab = Path.Combine(p.Home, "grab");
            Directory.CreateDirectory(grab);
            // Removing the crontab file first means the last check sees only what this run writes.
            File.Delete("/home/sarv/Documents/crontab.txt");
            // A letter first: the questions start again, and the retry's answers are the ones kept.
            string respuestas = "x\n1\n" + p.IDComputadora + "\n503\n127.0.0.1\n" + grab + "\n15,16\n0,1\n100\n200\n";

            // After the rejected x, the retry answers are: type 1, the machine id, country 503,
            // the IP, the recording folder, media 15,16, then 0,1, then 100 and 200.
            string salida = p.Run("-version", respuestas);

            Assert.Contains("Su opcion no es permitida!!", salida);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<clsParametrosComputadora>(File.ReadAllText(Path.Combine(p.Home, "param_generales_computadora1.txt")));
            Assert.Equal(p.IDComputadora, json.IDComputadora);
            Assert.Equal(503, json.IDPais);
            Assert.Equal(1, json.TipoComputadora);
            Assert.Equal(new[] { 15, 16 }, json.lista_medios);
            Assert.Equal(grab, json.DirGrabacion);
            var fila = Programa.Sql("SELECT TipoServer, ListaMedios FROM dbphash.tbl_computadoras_mono WHERE IDComputadora='" + p.IDComputadora + "'").Rows[0];
            Assert.Equal(1, fila.Field<int>("TipoServer"));
            Assert.Equal("15,16", fila.Field<string>("ListaMedios"));
            // One script per medium, with names built from 100 and the matching items of each
            // list: 15 goes with 0 and 100, and 16 with 1 and 200. The crontab runs each one with
            // python.
            Assert.True(File.Exists(p.Dir("paso_100_0_100_15_G.py")));
            Assert.True(File.Exists(p.Dir("paso_100_1_200_16_G.py")));
            Assert.Contains("python " + p.Dir("paso_100_1_200_16_G.py"), File.ReadAllText("/home/sarv/Documents/crontab.txt"));
        }

        [Fact]
        public void SettingsOfPreviousDaysAskTheDaysAgain()
        {
            var p = new Programa(conParametros: false);
            // Type 4 asks for PADRE and a number of previous days. The x given there makes the
            // questions start over, and the repeat answers 7.
            string respuestas = "4\n" + p.IDComputadora + "\n503\n127.0.0.1\nPADRE\nx\n";

            p.Run("-version", respuestas + respuestas.Replace("\nx\n", "\n7\n"));

            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<clsParametrosComputadora>(File.ReadAllText(Path.Combine(p.Home, "param_generales_computadora1.txt")));
            Assert.Equal(4, json.TipoComputadora);
            Assert.Equal(7, json.DiasAnteriores);
        }

        [Fact]
        public void Conf0CreatesLocalUsers()
        {
            const string root = "server=localhost;uid=root;pwd=<DB_PASSWORD>;";
            // Dropping sarv2 first means that any sarv2 user found afterwards was created by
            // CONF0.
            clsUtilidades.ExecuteSQLConn("DROP USER IF EXISTS 'sarv2'@'%'", root);
            var p = new Programa();

            // Passed as an argument, CONF0 reports a query error; typed at the prompt, it creates
            // the user and writes upload_ovh.py.
            Assert.Contains("Error en la ejecucion del query", p.Run("CONF0"));
            p.Run("", "CONF0\n");

            Assert.Equal(1, Programa.Scalar("SELECT COUNT(*) FROM mysql.user WHERE User='sarv2'", root));
            Assert.True(File.Exists(p.Dir("upload_ovh.py")));
        }

        [Fact]
        public void Code29WritesAwsCredentials()
        {
            var p = new Programa();
            string salida = p.Run("29");
            string credenciales = File.ReadAllText(Path.Combine(p.Home, ".aws", "credentials"));
            Assert.Contains("aws_access_key_id = stand-in-access-key", credenciales);
            // The output repeats the whole credentials file.
            Assert.Contains(credenciales.Trim(), salida);
        }
    }
}
