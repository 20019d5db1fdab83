/*
 * Tests the recording machine against a SQLite recorder database built from stubs/npvr.sql. Steps
 * 3101 and 3102 write scheduled recordings into it, and 3200 moves finished recordings from the
 * recording folder to the machine listed for the medium. GrabadorDB must run before a step so the
 * schedule table exists, and Programadas reads that table back for the checks. The JSON file
 * param_generales_computadora1.txt serves as input, edited by hand in 3102, and as output, read
 * back in 3101.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace caldatec.Tests
{
    /// <summary>The recording machine: recorder schedule (3101, 3102) and sending recordings (3200).</summary>
    [Collection("stand-ins")]
    public class RecorderTests
    {
        /// <summary>
        /// Creates the recorder database from the repository script and returns its path, which
        /// 3102 writes into the settings file.
        /// </summary>
        static string GrabadorDB(Programa p)
        {
            string db = Path.Combine(p.Home, "rec") + "\\npvr.db3";
            using (var c = new SQLiteConnection("Data Source=" + db + ";"))
            using (var cmd = new SQLiteCommand(File.ReadAllText(Path.Combine(Programa.Repo(), "stubs", "npvr.sql")), c))
            {
                c.Open();
                cmd.ExecuteNonQuery();
            }
            return db;
        }

        static DataTable Programadas(string db)
        {
            var t = new DataTable();
            using (var c = new SQLiteConnection("Data Source=" + db + ";"))
                new SQLiteDataAdapter("SELECT name, start_time, end_time, channel_oid, capture_source_oid FROM SCHEDULED_RECORDING", c).Fill(t);
            return t;
        }

        [Fact]
        public void Paso3101MapsChannelsAndSchedules()
        {
            var p = new Programa();
            string db = GrabadorDB(p);
            string carpeta = Path.Combine(p.Home, "rec");

            // An unknown channel id restarts the setup.
            string salida = p.Run("3101", carpeta + "\n99\n" + carpeta + "\n11\n15\nS\n");

            Assert.Contains("Este IDCanal no corresponde a ninguno en la lista!!", salida);
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<clsParametrosComputadora>(File.ReadAllText(Path.Combine(p.Home, "param_generales_computadora1.txt")));
            // The one kept entry puts 15 first and 11 second, followed by 21 and the name Canal
            // 13, neither of which the test typed.
            Assert.Equal(Tuple.Create(15, 11, 21, "Canal 13"), json.lista_medios_canales.Single());
            var filas = Programadas(db).AsEnumerable().ToList();
            Assert.NotEmpty(filas);
            Assert.All(filas, r => Assert.Equal("NEXT_15", r["name"]));
            // Every scheduled row is named NEXT_ plus the first tuple value and uses capture
            // source 21.
            Assert.All(filas, r => Assert.Equal(21L, Convert.ToInt64(r["capture_source_oid"])));
        }

        [Fact]
        public void Paso3102SchedulesTheWeekOnce()
        {
            // The empty ArchivoDBGrabacion entry gives the next statement a text to replace with
            // the database path and two channels.
            var p = new Programa(extra: ",\"ArchivoDBGrabacion\":\"\"");
            string db = GrabadorDB(p);
            File.WriteAllText(Path.Combine(p.Home, "param_generales_computadora1.txt"),
                File.ReadAllText(Path.Combine(p.Home, "param_generales_computadora1.txt")).Replace("\"ArchivoDBGrabacion\":\"\"",
                    "\"ArchivoDBGrabacion\":" + Newtonsoft.Json.JsonConvert.ToString(db)
                    + ",\"lista_medios_canales\":[{\"Item1\":15,\"Item2\":11,\"Item3\":21,\"Item4\":\"Canal 13\"},{\"Item1\":16,\"Item2\":12,\"Item3\":21,\"Item4\":\"Canal 7\"}]"));

            p.Run("3102");
            var filas = Programadas(db).AsEnumerable().ToList();
            // A second run must add no rows: the count after it must equal the count after the
            // first run.
            p.Run("3102");

            Assert.Equal(filas.Count, Programadas(db).Rows.Count);
            Assert.Equal(filas.Count(r => (string)r["name"] == "NEXT_15"), filas.Count(r => (string)r["name"] == "NEXT_16"));
            foreach (var r in filas)
            {
                DateTime inicio = DateTime.Parse((string)r["start_time"]);
                Assert.Equal(inicio.AddHours(1), DateTime.Parse((string)r["end_time"]));
                // Each slot lasts one hour and starts five minutes past the hour, within the next
                // eight days. The check after the loop needs at least one start more than six days
                // ahead, so the whole week is covered.
                Assert.Equal(5, inicio.Minute);
                Assert.True(inicio < DateTime.Now.AddDays(8));
            }
            Assert.Contains(filas, r => DateTime.Parse((string)r["start_time"]) > DateTime.Now.AddDays(6));
        }

        [Fact]
        public void Paso3200SendsRecordingsToTheirMachine()
        {
            string grab = Path.Combine(Path.GetTempPath(), "grab_" + Guid.NewGuid().ToString("N"));
            string mpg = grab + "_mpg";
            Directory.CreateDirectory(grab);
            Directory.CreateDirectory(mpg);
            var p = new Programa(IDPais: 912, extra: ",\"DirGrabacion\":\"" + grab + "\",\"DirMPG_1\":\"" + mpg + "\"");
            // Deleting first leaves exactly one machine row for IDPais 912, however often the test
            // runs.
            EjecutarCentral("DELETE FROM dbphash.tbl_computadoras_mono WHERE IDPais=912");
            EjecutarCentral("INSERT INTO dbphash.tbl_computadoras_mono (IDComputadora, IP_Local, TipoServer, ListaMedios, IDPais) VALUES ('VM-912', '127.0.0.1', 2, '15,21', 912)");
            string hoy = DateTime.Now.ToString("yyyyMMdd");
            // Canal13_15_yyyyMMdd_1105_00.ts must come out as 15_yyyyMMdd1105.mpg: the number
            // after the first underscore, then the date and time joined, without the label or the
            // trailing _00.
            File.WriteAllText(Path.Combine(grab, "Canal13_15_" + hoy + "_1105_00.ts"), "video");
            File.WriteAllText(Path.Combine(grab, "nada.ts"), "otro");
            // An old recording in the target folder, dated by its name, which the step must
            // delete.
            File.WriteAllText(Path.Combine(mpg, "15_202001010000.mpg"), "viejo");

            p.Run("3200");

            string nombre = "15_" + hoy + "1105.mpg";
            Assert.Equal("video", File.ReadAllText(Path.Combine(mpg, nombre)));
            Assert.Equal("video", File.ReadAllText(p.Dir("VideosBase", nombre)));
            Assert.Empty(Directory.GetFiles(Path.Combine(mpg, "temp")));
            Assert.False(File.Exists(Path.Combine(mpg, "15_202001010000.mpg")));
            // nada.ts has no name in the expected shape, so it stays in place and is only written
            // to the log.
            Assert.True(File.Exists(Path.Combine(grab, "nada.ts")));
            Assert.Contains("No podemos procesar el archivo nada.ts", File.ReadAllText(p.Dir("Logs", "Log-3200.txt")));
        }

        static void EjecutarCentral(string sql) => libsarvmono.clsUtilidades.ExecuteSQLConn(sql, Programa.Central);
    }
}
