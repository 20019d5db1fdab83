/*
 * Exercises the libsarvmono helpers directly: SQL execution and scalar reads with their return
 * codes, object storage listing, upload and move, FTP upload and HTTP download. The storage tests
 * take the credentials folder from Programa.DirConLlaves. The SQL test uses both a connection
 * string and the path of param_llaves.txt in that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Net;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    /// <summary>libsarvmono against the stand-ins of stubs/setup.sh.</summary>
    [Collection("stand-ins")]
    public class ServerHelpersTests
    {
        const string Central = "server=127.0.0.2;uid=sa;pwd=<password>;database=dbphash;";

        static string DirConLlaves() => Programa.DirConLlaves();

        [Fact]
        public void SqlHelpers()
        {
            // Creating the table if absent and then emptying it lets the counts below start from
            // zero on every run.
            clsUtilidades.ExecuteSQLConn("CREATE TABLE IF NOT EXISTS tbl_prueba_sql (ID INT, Valor INT)", Central);
            clsUtilidades.ExecuteSQLConn("DELETE FROM tbl_prueba_sql", Central);
            // ExecuteSQLConn returns the affected row count, -1 when the statement fails and 0 for
            // a SELECT.
            Assert.Equal(2, clsUtilidades.ExecuteSQLConn("INSERT INTO tbl_prueba_sql VALUES (1, NULL), (2, 5)", Central));
            Assert.Equal(-1, clsUtilidades.ExecuteSQLConn("INSERT INTO tabla_que_no_existe VALUES (1)", Central));
            Assert.Equal(0, clsUtilidades.ExecuteSQLConn("SELECT ID FROM tbl_prueba_sql", Central));
            // The scalar helper gives -1 both for a NULL value and for a missing row, and throws
            // on an unknown column. get_DataTableSQLConn returns an empty table for that same bad
            // query.
            Assert.Equal(-1, clsUtilidades.ExecuteSQL_ScalarConn("SELECT Valor FROM tbl_prueba_sql WHERE ID=1", Central));
            Assert.Equal(-1, clsUtilidades.ExecuteSQL_ScalarConn("SELECT Valor FROM tbl_prueba_sql WHERE ID=9", Central));
            Assert.Equal(5, clsUtilidades.ExecuteSQL_ScalarConn("SELECT Valor FROM tbl_prueba_sql WHERE ID=2", Central));
            Assert.ThrowsAny<Exception>(() => clsUtilidades.ExecuteSQL_ScalarConn("SELECT Nada FROM tbl_prueba_sql", Central));
            Assert.Equal(0, clsUtilidades.get_DataTableSQLConn("SELECT Nada FROM tbl_prueba_sql", Central).Rows.Count);
            // This overload takes the key file path instead of a connection string.
            var tabla = clsUtilidades.get_DataTableSQL("SELECT ID FROM tbl_prueba_sql ORDER BY ID", Path.Combine(DirConLlaves(), "param_llaves.txt"));
            Assert.Equal(new[] { 1, 2 }, tabla.AsEnumerable().Select(r => Convert.ToInt32(r[0])).ToArray());
        }

        [Fact]
        public void S3ListUploadMove()
        {
            string dir = DirConLlaves();
            string prefijo = "prueba/" + Guid.NewGuid().ToString("N") + "/";
            string archivo = Path.Combine(dir, "a.txt");
            File.WriteAllText(archivo, "hola");
            // 1005 objects exceed the 1000 keys S3 returns per listing page, so a count of 1005
            // shows that get_S3Files reads the later pages.
            for (int i = 0; i < 1005; i++)
                Assert.StartsWith("OK", clsUtilidades.UploadAWS(archivo, "quasario", prefijo + i, dir));
            Assert.Equal(1005, clsUtilidades.get_S3Files("quasario", prefijo, dir).Count);

            using (var wc = new WebClient())
                Assert.Equal("hola", wc.DownloadString("http://s3.amazonaws.com/quasario/" + prefijo + "7/a.txt"));

            clsUtilidades.MoveArchivoS3(prefijo + "7/a.txt", prefijo + "movido/a.txt", "quasario", dir);
            var claves = clsUtilidades.get_S3Files("quasario", prefijo, dir).Select(t => t.Item1).ToList();
            Assert.Contains(prefijo + "movido/a.txt", claves);
            Assert.DoesNotContain(prefijo + "7/a.txt", claves);
        }

        [Fact]
        public void FtpUploadIntoFolder()
        {
            string destino = Path.Combine(Path.GetTempPath(), "ftp_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(destino);
            string archivo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mpg");
            File.WriteAllText(archivo, "video");
            // The FTP server runs on this machine, so the uploaded file is read back from the
            // local folder. A wrong password makes UploadFTP return false.
            Assert.True(clsUtilidades.UploadFTP(archivo, "127.0.0.1", destino, "FTP_USER", "FTP_PASSWORD"));
            Assert.Equal("video", File.ReadAllText(Path.Combine(destino, Path.GetFileName(archivo))));
            Assert.False(clsUtilidades.UploadFTP(archivo, "127.0.0.1", destino, "FTP_USER", "otra"));
        }

        [Fact]
        public void DownloadOfMissingObjectLeavesNoFile()
        {
            string destino = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            // A file already at the destination is gone after a failed download, not left with its
            // old content.
            File.WriteAllText(destino, "viejo");
            clsUtilidades.DownloadFile("http://s3.amazonaws.com/sarv/no_existe.txt", destino, false);
            Assert.False(File.Exists(destino));
        }
    }
}
