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
        static readonly Random Azar = new Random();

        [Fact]
        public void Paso5551WritesParametersAndPartitionsOnce()
        {
            clsUtilidades.ExecuteSQLConn("ALTER TABLE tbl_hash_programacion REMOVE PARTITIONING", Programa.Local);
            var p = new Programa();
            const string respuestas = "localhost\n\n503,504\n3\n0\n";

            string primera = p.Run("5551", respuestas);
            string segunda = p.Run("5551", respuestas);

            Assert.Equal(new[] { "localhost", "503,504", "3", "0", "dbversiones.example" },
                File.ReadAllLines(p.Dir("param_radio_programacion5550.txt")));
            Assert.Contains("Vamos a crear particiones", primera);
            Assert.DoesNotContain("Vamos a crear particiones", segunda);
            Assert.True(Programa.Scalar("SELECT COUNT(*) FROM information_schema.partitions WHERE table_schema='db_sarv_radio' AND table_name='tbl_hash_programacion'", Programa.Local) > 100);
        }
    }
}
