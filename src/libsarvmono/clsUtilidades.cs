/*
 * Static helpers that the processing steps share: MySQL calls, HTTP downloads and status reports,
 * S3, FTP and OVH uploads, and running external programs. The key file param_llaves.txt supplies
 * the credentials. Its first two lines are the S3 access key and secret, and lines three to five
 * are the MySQL server, user and password. Helpers open and dispose their own connection or client
 * on each call and keep no state between calls. Error handling differs from one helper to the
 * next: some return -1 or an empty table, some print and carry on, and some throw, as each
 * method's comment says.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using MySql.Data.MySqlClient;

namespace libsarvmono
{
    /// <summary>SQL, HTTP, S3, FTP and process helpers that the steps share.</summary>
    public class clsUtilidades
    {
        public static int ProcessorCount
        {
            // The number of logical processors of this machine, read again on every access.
            get { return Environment.ProcessorCount; }
        }

        // ---------- SQL ----------

        /// <summary>Rows affected (0 for a query that changes none, such as a SELECT), -1 on any error.</summary>
        public static int ExecuteSQLConn(string sql, string conn)
        {
            try
            {
                using (var connection = new MySqlConnection(conn))
                using (var command = new MySqlCommand(sql, connection))
                {
                    connection.Open();
                    // ExecuteNonQuery can return a negative count for statements that report none;
                    // Max turns it into 0, so -1 only ever means an error.
                    return Math.Max(0, command.ExecuteNonQuery());
                }
            }
            catch (Exception ex)
            {
                // The exception is only printed, so a caller learns nothing beyond the -1.
                Console.WriteLine("Error en la ejecucion del query " + ex.Message);
                return -1;
            }
        }

        /// <summary>The first result set, an empty table on error.</summary>
        public static DataTable get_DataTableSQLConn(string sql, string conn)
        {
            var tabla = new DataTable();
            try
            {
                using (var connection = new MySqlConnection(conn))
                using (var command = new MySqlCommand(sql, connection))
                {
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        tabla.Load(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error en la ejecucion del query " + ex.Message);
            }
            return tabla;
        }

        /// <summary>The first value, -1 where it is NULL or missing; a query error throws.</summary>
        public static double ExecuteSQL_ScalarConn(string sql, string conn)
        {
            using (var connection = new MySqlConnection(conn))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                object valor = command.ExecuteScalar();
                // Null means no row and DBNull a NULL value; both become -1, which cannot be told
                // apart from a real value of -1.
                if (valor == null || valor == DBNull.Value) return -1;
                return Convert.ToDouble(valor);
            }
        }

        /// <summary>The central connection that the key file names.</summary>
        internal static string ConexionLlaves(string ArchivoLlaves)
        {
            // The file is read again on every call; a file with fewer than five lines throws. The
            // database is always dbphash.
            var lineas = File.ReadLines(ArchivoLlaves).ToList();
            return "server=" + lineas[2] + ";uid=" + lineas[3] + ";pwd=" + lineas[4] + ";database=dbphash;";
        }

        /// <summary>
        /// These three wrappers build the connection from the key file and then behave like their
        /// Conn counterparts.
        /// </summary>
        public static int ExecuteSQL(string sql, string ArchivoLlaves)
        {
            return ExecuteSQLConn(sql, ConexionLlaves(ArchivoLlaves));
        }

        public static DataTable get_DataTableSQL(string sql, string ArchivoLlaves)
        {
            return get_DataTableSQLConn(sql, ConexionLlaves(ArchivoLlaves));
        }

        public static double ExecuteSQL_Scalar(string sql, string ArchivoLlaves)
        {
            return ExecuteSQL_ScalarConn(sql, ConexionLlaves(ArchivoLlaves));
        }

        // ---------- HTTP ----------

        public static string DownloadString(string url)
        {
            using (var wc = new WebClient())
            {
                // Unlike DownloadFile, this throws on any HTTP or network error.
                return wc.DownloadString(url);
            }
        }

        public static void DownloadFile(string url, string Destino)
        {
            // The quiet form prints nothing on success.
            DownloadFile(url, Destino, false);
        }

        /// <summary>Never throws; on failure no file is left at Destino.</summary>
        public static void DownloadFile(string url, string Destino, bool Mensajes)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    wc.DownloadFile(url, Destino);
                }
                if (Mensajes) Console.WriteLine("Descargado {0}", url);
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo descargar {0}: {1}", url, ex.Message);
                // Deletes any partly written file; a file that already sat at Destino before the
                // call is deleted as well.
                if (File.Exists(Destino)) File.Delete(Destino);
            }
        }

        /// <summary>Whether the S3 endpoint answers at all.</summary>
        public static bool HayInternet()
        {
            try
            {
                // Plain HTTP with a 10-second timeout.
                var request = (HttpWebRequest)WebRequest.Create("http://s3.amazonaws.com/");
                request.Timeout = 10000;
                using (request.GetResponse()) { }
                return true;
            }
            catch (WebException ex)
            {
                // A WebException that carries a response means the server replied with an error
                // status such as 403, which still counts as reachable; a timeout or DNS failure
                // carries none and gives false.
                return ex.Response != null;
            }
        }

        static void LlamarStatus(string url)
        {
            try
            {
                // Errors are printed and never thrown, so a failed report does not stop the step
                // that sent it.
                DownloadString(url);
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo reportar el status: " + ex.Message);
            }
        }

        public static void UpdateStatus(string Mensaje, int IDPais, int IDCanal, string Origen, double Tiempo, DateTime FechaHora, int Paso, ulong IDRegistro, string Version)
        {
            // Text values go through UrlHelper.Encode. Tiempo uses the invariant culture, so 1.5
            // is sent as "1.5", and FechaHora uses a 24-hour clock.
            LlamarStatus("http://health.status.example/updatestatus/updatestatus?Mensaje=" + UrlHelper.Encode(Mensaje)
                + "&IDPais=" + IDPais + "&IDCanal=" + IDCanal + "&Origen=" + UrlHelper.Encode(Origen)
                + "&Tiempo=" + UrlHelper.Encode(Tiempo.ToString(System.Globalization.CultureInfo.InvariantCulture))
                + "&FechaHora=" + UrlHelper.Encode(FechaHora.ToString("yyyy-MM-dd HH:mm:ss")) + "&Paso=" + Paso
                + "&IDRegistro=" + IDRegistro + "&Version=" + UrlHelper.Encode(Version));
        }

        public static void UpdateStatus(string Mensaje, int IDPais, string Origen, double Tiempo, int Paso, ulong IDRegistro, string Version)
        {
            // The short form reports channel 0 and the current local time.
            UpdateStatus(Mensaje, IDPais, 0, Origen, Tiempo, DateTime.Now, Paso, IDRegistro, Version);
        }

        public static void UpdateStatusComputadoraMono(string Mensaje, string IDComputadora, string Version)
        {
            LlamarStatus("http://health.example/DashboardQuasarioMono/UpdateStatusComputadora?Mensaje=" + UrlHelper.Encode(Mensaje)
                + "&IDComputadora=" + UrlHelper.Encode(IDComputadora) + "&Version=" + UrlHelper.Encode(Version));
        }

        // ---------- S3 ----------

        static AmazonS3Client ClienteS3(string dirGeneral)
        {
            // The key file is read again for each client; ForcePathStyle puts the bucket name in
            // the URL path rather than the host name.
            var lineas = File.ReadLines(Path.Combine(dirGeneral, "param_llaves.txt")).ToList();
            var config = new AmazonS3Config { ForcePathStyle = true };
            return new AmazonS3Client(new BasicAWSCredentials(lineas[0].Trim(), lineas[1].Trim()), config);
        }

        /// <summary>Key, last modified and size of every object under the prefix.</summary>
        public static List<Tuple<string, DateTime, long>> get_S3Files(string bucket, string prefix, string dirGeneral)
        {
            var lista = new List<Tuple<string, DateTime, long>>();
            using (var s3 = ClienteS3(dirGeneral))
            {
                var request = new ListObjectsV2Request { BucketName = bucket, Prefix = prefix };
                ListObjectsV2Response response;
                do
                {
                    // Waits on each page synchronously and follows the continuation token until
                    // the response is no longer truncated; S3 returns at most 1000 keys per page
                    // by default.
                    response = s3.ListObjectsV2Async(request).GetAwaiter().GetResult();
                    foreach (var o in response.S3Objects ?? new List<S3Object>())
                        lista.Add(Tuple.Create(o.Key, o.LastModified ?? DateTime.MinValue, o.Size ?? 0));
                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated == true);
            }
            return lista;
        }

        /// <summary>Stores the file public-read at folder/&lt;file name&gt;.</summary>
        public static string UploadAWS(string Archivo, string bucket, string Carpeta, string dirGeneral)
        {
            try
            {
                // Trailing slashes are trimmed so no double slash appears: "videos/" and
                // /tmp/a.mp4 give "videos/a.mp4". An empty Carpeta gives "/a.mp4".
                string key = Carpeta.TrimEnd('/') + "/" + Path.GetFileName(Archivo);
                using (var s3 = ClienteS3(dirGeneral))
                {
                    var r = s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, FilePath = Archivo, CannedACL = S3CannedACL.PublicRead })
                        .GetAwaiter().GetResult();
                    // The result always starts with "OK" or "Error"; this method does not throw.
                    return "OK " + key + " " + r.HttpStatusCode;
                }
            }
            catch (Exception ex)
            {
                return "Error " + ex.Message;
            }
        }

        public static void MoveArchivoS3(string Key, string NuevaKey, string bucket, string dirGeneral)
        {
            using (var s3 = ClienteS3(dirGeneral))
            {
                // S3 has no rename, so the move is a copy followed by a delete. A failed copy
                // throws before the delete and keeps the original; a failed delete leaves the
                // object under both keys.
                s3.CopyObjectAsync(new CopyObjectRequest { SourceBucket = bucket, SourceKey = Key, DestinationBucket = bucket, DestinationKey = NuevaKey, CannedACL = S3CannedACL.PublicRead })
                    .GetAwaiter().GetResult();
                s3.DeleteObjectAsync(bucket, Key).GetAwaiter().GetResult();
            }
        }

        /// <summary>Writes ~/.aws/credentials from the key file and returns what it wrote.</summary>
        public static string CrearProfileAWS()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var lineas = File.ReadLines(Path.Combine(caldatec.clsVariables.strDirGeneral, "param_llaves.txt")).ToList();
            string texto = "[default]\naws_access_key_id = " + lineas[0].Trim() + "\naws_secret_access_key = " + lineas[1].Trim() + "\n";
            Directory.CreateDirectory(Path.Combine(home, ".aws"));
            // Replaces any existing credentials file entirely.
            File.WriteAllText(Path.Combine(home, ".aws", "credentials"), texto);
            return texto;
        }

        // ---------- other ----------

        public static bool UploadFTP(string Archivo, string Server, string Directorio, string Usuario, string pass)
        {
            // The remote file keeps the local file's name.
            return caldatec.paso_6520.UploadFTP(Archivo, Server, Directorio, Usuario, pass, Path.GetFileName(Archivo));
        }

        public static void UploadOVH(string Archivo, string Contenedor, string Carpeta, string Nombre, string Script)
        {
            // Runs the script with python, passing the file, container, folder and name as four
            // quoted arguments.
            ExecuteShellCommand("\"" + Script + "\" \"" + Archivo + "\" \"" + Contenedor + "\" \"" + Carpeta + "\" \"" + Nombre + "\"", "python");
        }

        public static void UploadOVH(string Archivo, string Contenedor, string Carpeta, string Script, bool Mensajes)
        {
            UploadOVH(Archivo, Contenedor, Carpeta, Path.GetFileName(Archivo), Script);
        }

        /// <summary>Runs the program with the arguments and waits for it.</summary>
        public static void ExecuteShellCommand(string argumentos, string programa)
        {
            try
            {
                // With UseShellExecute off, programa is started directly as an executable and its
                // output goes to this process's console.
                using (var p = Process.Start(new ProcessStartInfo { FileName = programa, Arguments = argumentos, UseShellExecute = false }))
                {
                    // Waits with no timeout, and the exit code is not checked.
                    p.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // A program that cannot start is only reported here, so callers cannot tell a
                // failed start from a finished run.
                Console.WriteLine("No se pudo ejecutar {0}: {1}", programa, ex.Message);
            }
        }

        public static void CreateDirectory(string ruta)
        {
            if (!Directory.Exists(ruta)) Directory.CreateDirectory(ruta);
        }

        /// <summary>The first IPv4 address that is not loopback, "" when there is none.</summary>
        public static string GetLocalIPAddress()
        {
            // Interfaces are checked in the order the system lists them, and the first match wins.
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address))
                        return ua.Address.ToString();
            return string.Empty;
        }

        public static void ZipFiles(List<string> Archivos, string Zip)
        {
            // Removing the old archive means the Create mode always starts from an empty zip.
            if (File.Exists(Zip)) File.Delete(Zip);
            using (var zip = ZipFile.Open(Zip, ZipArchiveMode.Create))
            {
                // Entries are stored flat under their file names, so two inputs with the same name
                // give two entries with the same name.
                foreach (string a in Archivos)
                    zip.CreateEntryFromFile(a, Path.GetFileName(a));
            }
        }
    }
}
