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
    /// One radio recording that holds a version at second 20, fingerprinted by 5555 (5110); the
    /// version is on the versions server.
    /// </summary>
    public class GrabacionRadio
    {
        public const int IDPais = 919;
        public const string LocalQuasario = "server=127.0.0.1;uid=quasario;pwd=DB_PASSWORD;database=db_quasario_radio;";
        public const string NubeQuasario = "server=127.0.0.2;uid=sa;pwd=<password>;database=db_quasario_radio;";
        public static readonly DateTime Inicio = DateTime.Now.Date.AddDays(-1).AddHours(10);
        public readonly int IDVersion = new Random().Next(100000, 999999);
        readonly int medio = new Random().Next(100, 900);
        public readonly ulong IDRegistro, Omitido;
        public readonly int Hashes;
        public readonly Programa P = new Programa(IDPais: IDPais);
        public readonly string Salida5555;

        public GrabacionRadio()
        {
            IDRegistro = Id(0);
            Omitido = Id(1);
            string dir = Path.Combine(P.Home, "audio");
            Directory.CreateDirectory(dir);
            string version = Path.Combine(dir, "version.mp3"), antes = Path.Combine(dir, "a.mp3"), despues = Path.Combine(dir, "b.mp3");
            Medios.Tonos(version, 6, IDVersion);
            Medios.Tonos(antes, 20, IDVersion + 1);
            Medios.Tonos(despues, 14, IDVersion + 2);
            P.Run("-version");
            Medios.Unir(P.Dir("Huellas_Programacion", IDRegistro + ".mp3"), antes, version, despues);
            File.Copy(antes, P.Dir("Huellas_Programacion", Omitido + ".mp3"));
            clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_status (IDRegistro, Paso, Tipo) VALUES ({Omitido}, 5110, 0)", Programa.Central);

            Medios.Huellas(version, version + ".txt");
            var filas = File.ReadAllLines(version + ".txt").Select(l => l.Split(',')).ToList();
            Hashes = filas.Count;
            foreach (string db in new[] { "db_quasario_radio", "db_sarv_radio" })
            {
                string conn = "server=127.0.0.2;uid=sa;pwd=<password>;database=" + db + ";";
                clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_versiones (IDVersion, IDPais, Huellas) VALUES ({IDVersion}, {IDPais}, {Hashes})", conn);
                clsUtilidades.ExecuteSQLConn("INSERT INTO tbl_hash_versiones (IDVersion, `Offset`, hash, IDPais, Vigente) VALUES "
                    + string.Join(",", filas.Select(f => $"({IDVersion}, {f[1]}, UNHEX('{f[0]}'), {IDPais}, 1)")), conn);
            }
            Salida5555 = P.Run("5555", segundos: 900);
        }

        public ulong Id(int n) => clsGrabacion.ConstruirIDRegistro(IDPais, Inicio, Inicio.Hour, Inicio.Minute, medio + n);

        /// <summary>The recording as the radio data server holds it (db_quasario_radio), under another id.</summary>
        public ulong Copiar(int n, int segundoMovido = -1)
        {
            ulong nuevo = Id(n);
            foreach (string tabla in new[] { "tbl_hash_programacion", "tbl_programacion" })
                clsUtilidades.ExecuteSQLConn($"DELETE FROM db_quasario_radio.{tabla} WHERE IDRegistro={nuevo}", Programa.Local);
            clsUtilidades.ExecuteSQLConn($"INSERT INTO db_quasario_radio.tbl_hash_programacion SELECT {nuevo}, `Offset`, hash, IDPais, FechaHora, IDMedio, "
                + $"IF(Segundo=20 AND {segundoMovido}>0, {segundoMovido}, Segundo) FROM db_sarv_radio.tbl_hash_programacion WHERE IDRegistro={IDRegistro}", Programa.Local);
            clsUtilidades.ExecuteSQLConn("INSERT INTO db_quasario_radio.tbl_programacion (IDRegistro, IDPais, Huellas, FechaHora, IDMedio, Segundo) "
                + $"SELECT {nuevo}, IDPais, Huellas, FechaHora, IDMedio, IF(Segundo=20 AND {segundoMovido}>0, {segundoMovido}, Segundo) FROM db_sarv_radio.tbl_programacion WHERE IDRegistro={IDRegistro}", Programa.Local);
            return nuevo;
        }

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
            Assert.Equal(new[] { 0, 10, 20, 30 }, segundos);
            Assert.True(Programa.Scalar("SELECT COUNT(*) FROM tbl_hash_programacion WHERE Segundo=20 AND IDRegistro=" + g.IDRegistro, Programa.Local) > 100);
            Assert.Empty(Directory.GetFiles(g.P.Dir("Huellas_Programacion")));
            Assert.Equal(0, Programa.Scalar("SELECT COUNT(*) FROM tbl_programacion WHERE IDRegistro=" + g.Omitido, Programa.Local));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=5110 AND Tipo=1 AND IDRegistro={g.IDRegistro}"));
        }

        [Fact]
        public void Paso5545LoadsVersionsIntoMemoryTables()
        {
            var p = Nuevo();

            p.Run("5545");

            Assert.Equal(g.Hashes, Programa.Scalar($"SELECT Huellas FROM tbl_versiones WHERE IDVersion={g.IDVersion}", GrabacionRadio.LocalQuasario));
            Assert.Equal(g.Hashes, Programa.Scalar($"SELECT COUNT(*) FROM tbl_hash_versiones_m_{GrabacionRadio.IDPais} WHERE IDVersion={g.IDVersion}", GrabacionRadio.LocalQuasario));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_versiones_m_{GrabacionRadio.IDPais} WHERE IDVersion={g.IDVersion}", GrabacionRadio.LocalQuasario));
        }

        [Fact]
        public void Paso5540FindsTheVersionAtItsSecond()
        {
            var p = Nuevo();
            ulong id = g.Copiar(2), reciente = g.Copiar(3);
            clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_status (IDRegistro, Paso, Tipo) VALUES ({reciente}, 5140, 0)", GrabacionRadio.NubeQuasario);
            p.Run("5545");

            p.Run("5540");

            var fila = Programa.Sql($"SELECT Segundo, IDVersion FROM tbl_matcher WHERE IDRegistro={id} ORDER BY Confidence DESC", GrabacionRadio.NubeQuasario).Rows[0];
            Assert.Equal(20, Convert.ToInt32(fila["Segundo"]));
            Assert.Equal(g.IDVersion, Convert.ToInt32(fila["IDVersion"]));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=5140 AND Tipo=0 AND IDRegistro={id}"));
            Assert.Equal(1, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=5140 AND Tipo=1 AND IDRegistro={id}"));
            Assert.Equal(0, Programa.Scalar($"SELECT COUNT(*) FROM tbl_matcher WHERE IDRegistro={reciente}", GrabacionRadio.NubeQuasario));
        }

        [Fact]
        public void Paso5560MatchesEveryRecordingOnce()
        {
            var p = Nuevo();
            ulong id = g.Copiar(4);
            p.Run("5545");

            p.Run("5560");

            Assert.Equal(g.Hashes, Programa.Scalar($"SELECT Huellas FROM tbl_versiones WHERE IDVersion={g.IDVersion}", Programa.Local));
            Assert.Equal(g.IDVersion, Programa.Scalar($"SELECT IDVersion FROM tbl_matcher WHERE Segundo=20 AND IDRegistro={id}", GrabacionRadio.NubeQuasario));
            Assert.Equal(0, Programa.Scalar($"SELECT COUNT(*) FROM tbl_programacion WHERE Revision=0 AND IDPais={GrabacionRadio.IDPais}", GrabacionRadio.LocalQuasario));
        }

        [Fact]
        public void RaCompareReportsTheBestOffset()
        {
            var p = Nuevo();
            ulong id = g.Copiar(5, segundoMovido: 600);
            p.Run("5545");

            string salida = p.Run($"RA_COMPARE {g.IDVersion} {id} localhost");

            string linea = salida.Split('\n').Single(l => l.Contains(", 600, "));
            Assert.True(Convert.ToInt32(linea.Split(',')[2]) > 20);
        }
    }
}
