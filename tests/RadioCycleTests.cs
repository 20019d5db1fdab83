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
        static readonly Random Azar = new Random();
        const string Dbphash = "server=127.0.0.2;uid=sa;pwd=<password>;database=dbphash;";

        static bool ExisteEnS3(string bucket, string clave) =>
            clsUtilidades.get_S3Files(bucket, clave, Programa.DirConLlaves()).Any(t => t.Item1 == clave);

        static int VersionEnAudioteca(Programa p, int IDPais, string pais)
        {
            int v = Azar.Next(100000, 999999);
            string mp3 = Path.Combine(p.Home, v + ".mp3");
            Medios.Tonos(mp3, 6, v);
            clsUtilidades.UploadAWS(mp3, "media.example", "Audioteca/" + pais, Programa.DirConLlaves());
            clsUtilidades.ExecuteSQLConn($"INSERT INTO tbl_logcreacionversiones (IDVersion, IDPais, TipoMedio) VALUES ({v}, {IDPais}, 3)", Dbphash);
            return v;
        }

        [Fact]
        public void Paso6100UploadsVersionFingerprints()
        {
            var p = new Programa(IDPais: 502);
            p.Run("-version");
            int v = VersionEnAudioteca(p, 502, "AR");

            p.Run("6100");

            Assert.True(ExisteEnS3("sarv", "radio2/huellas-versiones/502/" + v + ".txt"));
            Assert.Equal(2, Programa.Scalar("SELECT isRevisadoSARV FROM tbl_logcreacionversiones WHERE IDVersion=" + v, Dbphash));
            Assert.Equal(2, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=6100 AND Mensaje='502' AND IDComputadora='{p.IDComputadora}'"));
        }

        [Fact]
        public void Paso316100RunsEveryCountry()
        {
            var p = new Programa(IDPais: 503);
            p.Run("-version");
            int v = VersionEnAudioteca(p, 506, "PE");

            p.Run("316100");

            Assert.True(ExisteEnS3("sarv", "radio2/huellas-versiones/506/" + v + ".txt"));
            foreach (int pais in new[] { 502, 503, 504, 505, 506 })
                Assert.Equal(2, Programa.Scalar($"SELECT COUNT(*) FROM tbl_status WHERE Paso=6100 AND Mensaje='{pais}' AND IDComputadora='{p.IDComputadora}'"));
        }

        [Fact]
        public void Paso316105SyncsVersionFingerprints()
        {
            var p = new Programa(IDPais: 921);
            int v = Azar.Next(100000, 999999);
            Programa.Subir("sarv", "radio2/huellas-versiones/921", v + ".txt", "A1B2C3,1\n");
            Programa.Subir("sarv", "radio2/huellas-versiones/921", (v + 1) + ".txt", "A1B2C4,1\n");

            p.Run("316105");

            Assert.Equal("A1B2C3,1\n", File.ReadAllText(p.Dir("Huellas_Versiones", "921", v + ".txt")));
            string json = Programa.Sql($"SELECT ListaVersiones FROM tbl_versiones_presentes WHERE IDComputadora='{p.IDComputadora}'").Rows[0][0].ToString();
            Assert.Equal("[" + (v + 1) + "," + v + "]", json);
        }
    }
}
