/*
 * Keeps one text log per run step. Start points a static path at Logs/Log-<paso>.txt under the
 * user-profile SERVER_SARV_MONO folder, replaces any old file with one holding "Iniciado", and
 * ignores failures. WriteLog echoes each timestamped message to the console and appends it there,
 * so Start must run first.
 */
using System;
using System.IO;

namespace caldatec
{
    public class clsLog
    {
        private static string ArchivoLog;
        public clsLog()
        { }

        public static void Start(string paso)
        {
            try
            {
                string strDirGeneral = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SERVER_SARV_MONO");
                string strDirLogs = Path.Combine(strDirGeneral, "Logs");
                ArchivoLog = Path.Combine(strDirLogs, "Log-" + paso + ".txt");
                if (File.Exists(ArchivoLog))
                {
                    File.Delete(ArchivoLog);
                }
                File.WriteAllText(ArchivoLog, @"Iniciado");                
            }
            catch (Exception ex)
            { }
        }
        public static void WriteLog(string Mensaje)
        {
            try
            {
                // Each entry begins with its newline, so the first entry lands on the line after
                // "Iniciado".
                var linea = string.Format("\n{0}-{1} : {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), Mensaje);
                Console.WriteLine(linea);
                File.AppendAllText(ArchivoLog, linea);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error escribiendo a Log: {0}", ex.Message);
            }
            
        }
	}
}
