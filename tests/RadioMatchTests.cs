/*
 * Shares one prepared radio recording among the tests of steps 5555, 5545, 5540, 5560 and
 * RA_COMPARE through an xUnit class fixture. GrabacionRadio joins filler and two tone versions
 * into one recording and marks a second recording as already taken for 5110. It registers the
 * first version with 5500 and runs 5555 once. Each test then makes a fresh Programa with the radio
 * parameter file and runs its steps against the rows the fixture left. The fixture is built once
 * per class, so rows added by one test stay visible to the others.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    /// <summary>
    /// One radio recording that holds a version at second 20 and a second version at second 30,
    /// fingerprinted by 5555 (5110); 5500 has put the first version on the versions server, the
    /// second is left for the test that registers it.
    /// </summary>
    public class GrabacionRadio
    {
        public const int IDPais = 505;
        public const string NubeQuasario = "server=127.0.0.2;uid=sa;pwd=<password>;database=db_quasario_radio;";
        /// <summary>
        /// Yesterday at 10:00 local time. Ids from Id(n) share this time and differ only in the
        /// media number.
        /// </summary>
        public static readonly DateTime Inicio = DateTime.Now.Date.AddDays(-1).AddHours(10);
        /// <summary>
        /// The largest draw is 999997, so IDVersionNueva is at most 999998 and stays at six digits.
        /// </summary>
        public readonly int IDVersion = new Random().Next(100000, 999998);
        public int IDVersionNueva => IDVersion + 1;
        /// <summary>
        /// Media number base: n=0 is the recording, 1 the skipped one, and 2 and 3 the clips the
        /// tests add.
        /// </summary>
        readonly int medio = new Random().Next(100, 900);
        public readonly ulong IDRegistro, Omitido;
        public readonly Programa P = new Programa(IDPais: IDPais);
        public readonly string Relleno;

        public GrabacionRadio()
        {
            IDRegistro = Id(0);
            Omitido = Id(1);
            Directory.CreateDirectory(Path.Combine(P.Home, "audio"));
            Relleno = Path.Combine(P.Home, "audio", "a.mp3");
            string entre = Path.Combine(P.Home, "audio", "b.mp3"), despues = Path.Combine(P.Home, "audio", "c.mp3");
            Medios.Tonos(Version(IDVersion), 6, IDVersion);
            Medios.Tonos(Version(IDVersionNueva), 6, IDVersionNueva);
            Medios.Tonos(Relleno, 20, IDVersion + 2);
            Medios.Tonos(entre, 4, IDVersion + 3);
            Medios.Tonos(despues, 4, IDVersion + 4);
            P.Run("-version");
            // Filler 20 s, version 6 s, 4 s, new version 6 s, 4 s puts the versions at seconds 20
            // and 30 in a 40 s recording.
            Medios.Unir(P.Dir("Huellas_Programacion", IDRegistro + ".mp3"), Relleno, Version(IDVersion), entre, Version(IDVersionNueva), despues);
            // Omitido's audio is copied in, but the Tipo 0 row for 5110 inserted next makes 5555
            // leave it without rows.
            File.Copy(Relleno, P.Dir("Huellas_Programacion", Omitido + ".mp3"));
            clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_status (IDRegistro, Paso, Tipo) VALUES ({Omitido}, 5110, 0)", Programa.Central);
            // Only the first version is registered here. The new one is registered by the 5560
            // test, so matching at 30 depends on that test's sync.
            Registrar(P, IDVersion);
            P.Run("5555", segundos: 900);
        }

        public ulong Id(int n) => clsGrabacion.ConstruirIDRegistro(IDPais, Inicio, Inicio.Hour, Inicio.Minute, medio + n);

        public string Version(int v) => Path.Combine(P.Home, "audio", v + ".mp3");

        /// <summary>The version's audio in the audioteca and its row in the creation log; then 5500 fingerprints it.</summary>
        public void Registrar(Programa p, int v)
        {
            Programa.SubirArchivo("media.example", "Audioteca/MX", Version(v));
            clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_logcreacionversiones (IDVersion, IDPais, TipoMedio) VALUES ({v}, {IDPais}, 3)", Programa.Dbphash);
            p.Run("5500");
        }

        /// <summary>One clip of a new recording at the second given, stored by paso_5110's own insert.</summary>
        public ulong Clip(int n, int segundo, string audio)
        {
            ulong id = Id(n);
            Medios.Huellas(audio, audio + ".txt");
            // The fingerprints are stored at the given second through paso_5110's insert, without
            // running a step.
            new paso_5110(P.Dir("Huellas_Programacion"), "localhost").InsertHuellasSQL(audio + ".txt", clsGrabacion.GetFromIDRegistro(id), segundo);
            return id;
        }

        /// <summary>
        /// Five lines: the four-line form used by the cycle tests plus a versions host.
        /// </summary>
        public void Parametros(Programa p) =>
            File.WriteAllText(p.Dir("param_radio_programacion5550.txt"), "localhost\n" + IDPais + "\n1\n0\ndbversiones.example");
    }

    [Collection("stand-ins")]
    public class RadioMatchTests : IClassFixture<GrabacionRadio>
    {
        readonly GrabacionRadio g;

        public RadioMatchTests(GrabacionRadio fixture) => g = fixture;

        Programa Nuevo()
        {
            var p = new Programa(IDPais: GrabacionRadio.IDPais);
            p.Run("-version");
            g.Parametros(p);
            return p;
        }

        [Fact]
        public void Paso5555FingerprintsEveryTenSeconds()
        {
            var segundos = Programa.Sql("SELECT Segundo FROM tbl_programacion WHERE IDRegistro=" + g.IDRegistro + " ORDER BY Segundo", Programa.Local)
                .AsEnumerable().Select(r => Convert.ToInt32(r[0])).ToList();
            // A 40 s recording fingerprinted every ten seconds gives rows for seconds 0, 10, 20
            // and 30.
            Assert.Equal(new[] { 0, 10, 20, 30 }, segundos);
            Assert.True(Programa.Scalar("SELECT COUNT(*) FROM tbl_hash_programacion WHERE Segundo=20 AND IDRegistro=" + g.IDRegistro, Programa.Local) > 100);
            // Empty top-level files means both the recording's mp3 and Omitido's were removed.
            Assert.Empty(Directory.GetFiles(g.P.Dir("Huellas_Programacion")));
            Assert.Equal(0, Programa.Scalar("SELECT COUNT(*) FROM tbl_programacion WHERE IDRegistro=" + g.Omitido, Programa.Local));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=5110 AND Tipo=1 AND IDRegistro={g.IDRegistro}"));
        }

        [Fact]
        public void Paso5545LoadsVersionsIntoMemoryTables()
        {
            var p = Nuevo();

            p.Run("5545");

            double huellas = Programa.Scalar($"SELECT Huellas FROM tbl_versiones WHERE IDVersion={g.IDVersion}");
            Assert.True(huellas > 100);
            // Huellas must agree between Central and Local and equal the hash rows in the
            // country's memory table.
            Assert.Equal(huellas, Programa.Scalar($"SELECT Huellas FROM tbl_versiones WHERE IDVersion={g.IDVersion}", Programa.Local));
            Assert.Equal(huellas, Programa.Scalar($"SELECT COUNT(*) FROM tbl_hash_versiones_m_{GrabacionRadio.IDPais} WHERE IDVersion={g.IDVersion}", Programa.Local));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_versiones_m_{GrabacionRadio.IDPais} WHERE IDVersion={g.IDVersion}", Programa.Local));
        }

        [Fact]
        public void Paso5540FindsTheVersionAtItsSecondOnce()
        {
            var p = Nuevo();
            string filas = $"FROM tbl_matcher WHERE IDRegistro={g.IDRegistro}";
            // Counts before, between and after two 5540 runs show rows were added by the first run
            // only.
            double antes = Programa.Scalar("SELECT COUNT(*) " + filas);
            p.Run("5545");

            p.Run("5540");
            double despues = Programa.Scalar("SELECT COUNT(*) " + filas);
            p.Run("5540");

            Assert.True(despues > antes);
            Assert.Equal(20, Programa.Scalar($"SELECT Segundo {filas} AND IDVersion={g.IDVersion} ORDER BY Confidence DESC LIMIT 1"));
            Assert.Equal(despues, Programa.Scalar("SELECT COUNT(*) " + filas));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=5140 AND Tipo=0 AND IDRegistro={g.IDRegistro}"));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=5140 AND Tipo=1 AND IDRegistro={g.IDRegistro}"));
        }

        [Fact]
        public void Paso5560SyncsNewVersionsAndMatchesEveryRecordingOnce()
        {
            var p = Nuevo();
            g.Registrar(p, g.IDVersionNueva);
            // A clip of filler only, with no version in it. After 5560 the log must hold no entry
            // error for its id.
            ulong vacio = g.Clip(3, 0, g.Relleno);
            // The new version is not yet local, so 5560 must bring it in before it can match at
            // second 30.
            Assert.Equal(0, Programa.Scalar($"SELECT COUNT(*) FROM tbl_versiones WHERE IDVersion={g.IDVersionNueva}", Programa.Local));

            p.Run("5560");

            Assert.Equal(30, Programa.Scalar($"SELECT Segundo FROM tbl_matcher WHERE IDRegistro={g.IDRegistro} AND IDVersion={g.IDVersionNueva} ORDER BY Confidence DESC LIMIT 1"));
            Assert.Equal(0, Programa.Scalar($"SELECT COUNT(*) FROM tbl_programacion WHERE Revision=0 AND IDPais={GrabacionRadio.IDPais}", Programa.Local));
            Assert.Equal(0, Programa.Scalar($"SELECT COUNT(*) FROM tbl_log WHERE Mensaje='Error en el ingreso de monitoreo {vacio}'", Programa.Local));
        }

        [Fact]
        public void RaCompareReportsTheBestOffset()
        {
            var p = Nuevo();
            // The version's own audio as a clip at second 600 gives RA_COMPARE an exact match to
            // report.
            ulong id = g.Clip(2, 600, g.Version(g.IDVersion));
            p.Run("5545");

            string salida = p.Run($"RA_COMPARE {g.IDVersion} {id} localhost");

            // Single() throws unless exactly one output line names second 600. Its third comma
            // field must exceed 20.
            string linea = salida.Split('\n').Single(l => l.Contains(", 600, "));
            Assert.True(Convert.ToInt32(linea.Split(',')[2]) > 20);
        }
    }
}
