/*
 * Test helper that runs the built program as a child process, each instance in its own temporary
 * home folder with its own parameter file. Static members reach the databases and S3 through the
 * program's library. Tests create an instance, run "-version", place files under DirGeneral and
 * run a step. Each static S3 helper first fetches the key file into a new folder.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using libsarvmono;

namespace caldatec.Tests
{
    /// <summary>Runs the built program as a user does, in a fresh home folder.</summary>
    public class Programa
    {
        /// <summary>
        /// Central and Dbphash share one host with different databases, and Local is another host.
        /// Scalar and Sql default to Central.
        /// </summary>
        public const string Central = "server=127.0.0.2;uid=sa;pwd=<password>;database=db_sarv_radio;";
        public const string Local = "server=127.0.0.1;uid=sarv;pwd=<password>;database=db_sarv_radio;";
        public const string Dbphash = "server=127.0.0.2;uid=sa;pwd=<password>;database=dbphash;";

        public string Home { get; }
        public string IDComputadora { get; }
        public string DirGeneral => Path.Combine(Home, "SERVER_SARV_MONO");

        /// <summary>
        /// The random eight-character computer id is also part of the home folder name, so tests
        /// keep separate files and separate status rows filtered by IDComputadora.
        /// </summary>
        public Programa(int IDPais = 503, int TipoComputadora = 2, bool conParametros = true, string extra = "")
        {
            IDComputadora = "PC-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Home = Path.Combine(Path.GetTempPath(), "home_" + IDComputadora);
            Directory.CreateDirectory(Home);
            if (conParametros)
                File.WriteAllText(Path.Combine(Home, "param_generales_computadora1.txt"),
                    "{\"OS\":\"Unix\",\"IDComputadora\":\"" + IDComputadora + "\",\"TipoComputadora\":" + TipoComputadora
                    + ",\"IDPais\":" + IDPais + ",\"DiasMPG\":2,\"DiasMP4\":45,\"lista_medios\":[]" + extra + "}");
        }

        /// <summary>
        /// Dir("NoticiasVideo","503","x.mp4") gives Home/SERVER_SARV_MONO/NoticiasVideo/503/x.mp4.
        /// </summary>
        public string Dir(params string[] partes) => Path.Combine(DirGeneral, Path.Combine(partes));

        /// <summary>Runs the program with the arguments, the answers on standard input, in the culture of lang; returns what it printed.</summary>
        public string Run(string argumentos, string respuestas = "", int segundos = 300, string lang = "C.UTF-8")
        {
            // The library's assembly location is the program run by dotnet. It is quoted so a
            // space in the path stays one argument.
            var info = new ProcessStartInfo("dotnet", "\"" + typeof(clsVariables).Assembly.Location + "\" " + argumentos)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = Home
            };
            // HOME and the working directory both point at the fresh folder where the constructor
            // wrote the parameter file.
            info.Environment["HOME"] = Home;
            info.Environment["AWS_CONFIG_FILE"] = "/root/.aws/config";
            // LANG sets the child's culture, which changes number formatting such as the decimal
            // separator.
            info.Environment["LANG"] = lang;
            using (var p = Process.Start(info))
            {
                // Both output pipes start draining before any input is written, so a child that
                // fills one pipe does not stall while the test waits.
                var error = p.StandardError.ReadToEndAsync();
                var salida = p.StandardOutput.ReadToEndAsync();
                p.StandardInput.Write(respuestas);
                // Closing standard input means a prompt with no answer left reads end of input
                // instead of waiting until the timeout.
                p.StandardInput.Close();
                // segundos is in seconds. The default of 300 gives a 300000 ms wait.
                if (!p.WaitForExit(segundos * 1000))
                {
                    // Kill(true) ends the whole process tree. The exception text carries whatever
                    // output had been read.
                    p.Kill(true);
                    throw new TimeoutException(argumentos + ": " + salida.Result);
                }
                // Standard output comes first, then standard error, in one string, so Contains
                // checks see both.
                return salida.Result + error.Result;
            }
        }

        /// <summary>The repository's root folder.</summary>
        public static string Repo()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>A folder holding the key file, set as the library's strDirGeneral.</summary>
        public static string DirConLlaves()
        {
            string dir = Path.Combine(Path.GetTempPath(), "llaves_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            clsUtilidades.DownloadFile("http://s3.amazonaws.com/sarv/param_llaves.txt", Path.Combine(dir, "param_llaves.txt"));
            // This is a static library setting, so every later library call in the test process
            // uses this folder until another call replaces it.
            clsVariables.strDirGeneral = dir;
            return dir;
        }

        /// <summary>Stores a file at bucket/folder/name, public-read.</summary>
        public static void Subir(string bucket, string carpeta, string nombre, string contenido)
        {
            string dir = DirConLlaves();
            File.WriteAllText(Path.Combine(dir, nombre), contenido);
            clsUtilidades.UploadAWS(Path.Combine(dir, nombre), bucket, carpeta, dir);
        }

        /// <summary>Stores a local file at bucket/folder/its name, public-read.</summary>
        public static void SubirArchivo(string bucket, string carpeta, string archivo) =>
            clsUtilidades.UploadAWS(archivo, bucket, carpeta, DirConLlaves());

        /// <summary>
        /// Any requires an exact key match among the returned entries' first items.
        /// </summary>
        public static bool ExisteEnS3(string bucket, string clave) =>
            clsUtilidades.get_S3Files(bucket, clave, DirConLlaves()).Any(t => t.Item1 == clave);

        public static DataTable Sql(string sql, string conn = Central) => clsUtilidades.get_DataTableSQLConn(sql, conn);

        /// <summary>
        /// The result is a double, so tests compare it with numeric literals such as 1 or 2.
        /// </summary>
        public static double Scalar(string sql, string conn = Central) => clsUtilidades.ExecuteSQL_ScalarConn(sql, conn);
    }
}
