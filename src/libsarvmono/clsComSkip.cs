/*
 * Runs the comskip program on a video and reads the start and end seconds of each block from the
 * EDL file it writes. Each block is kept as a start and a duration in a clsSkipAnalisis. The same
 * intervals can be stored in dbphash.tbl_comskip, one row per interval under the recording's
 * IDRegistro, and read back ordered by start. The settings file, the output and the EDL all live
 * in a temporary folder named after IDRegistro, which is deleted once the EDL has been read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;

namespace libsarvmono
{
    /// <summary>Blocks of a video as Debian's comskip reports them, and their copy in dbphash.tbl_comskip.</summary>
    public class clsComSkip
    {
        public static clsSkipAnalisis get_Analisis(string Video, ulong IDRegistro)
        {
            var analisis = new clsSkipAnalisis { IDRegistro = IDRegistro };
            // The folder name depends only on IDRegistro, so two analyses of the same recording
            // running at once share one folder.
            string carpeta = Path.Combine(Path.GetTempPath(), "comskip_" + IDRegistro);
            Directory.CreateDirectory(carpeta);
            try
            {
                string ini = Path.Combine(carpeta, "comskip.ini");
                // The settings ask comskip for the EDL output only, which is the one file read
                // below.
                File.WriteAllText(ini, "output_edl=1\noutput_comskip=0\n");
                // ExecuteShellCommand prints start failures instead of throwing, so a missing
                // comskip leaves no EDL and an empty analysis.
                clsUtilidades.ExecuteShellCommand("--ini=\"" + ini + "\" --output=\"" + carpeta + "\" \"" + Video + "\"", "comskip");
                // comskip names the EDL after the video, e.g. /v/15_202401011105.mpg gives
                // 15_202401011105.edl in the temporary folder.
                string edl = Path.Combine(carpeta, Path.GetFileNameWithoutExtension(Video) + ".edl");
                if (File.Exists(edl))
                {
                    foreach (string linea in File.ReadAllLines(edl))
                    {
                        var partes = linea.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // Lines with fewer than two fields are skipped, and any third field is
                        // ignored; "12.5\t40.0\t0" gives Inicio 12.5 and Duracion 27.5.
                        if (partes.Length < 2) continue;
                        // The invariant culture reads "12.5" the same on any locale; a field that
                        // is not a number throws out of this method, and the finally block still
                        // removes the folder.
                        double inicio = double.Parse(partes[0], CultureInfo.InvariantCulture);
                        double fin = double.Parse(partes[1], CultureInfo.InvariantCulture);
                        analisis.Intervalos.Add(new clsSkipIntervalo { Inicio = inicio, Duracion = fin - inicio });
                    }
                }
            }
            finally
            {
                Directory.Delete(carpeta, true);
            }
            return analisis;
        }

        public static void InsertAnalisisDB(clsSkipAnalisis analisis, string ArchivoLlaves)
        {
            using (var connection = new MySqlConnection(clsUtilidades.ConexionLlaves(ArchivoLlaves)))
            {
                connection.Open();
                foreach (var intervalo in analisis.Intervalos)
                {
                    // One INSERT runs per interval, outside any transaction: an empty list writes
                    // nothing, and a second call for the same analysis writes the rows again.
                    using (var command = new MySqlCommand("INSERT INTO dbphash.tbl_comskip (IDRegistro, Inicio, Duracion) VALUES (@IDRegistro, @Inicio, @Duracion)", connection))
                    {
                        command.Parameters.AddWithValue("@IDRegistro", analisis.IDRegistro);
                        command.Parameters.AddWithValue("@Inicio", intervalo.Inicio);
                        command.Parameters.AddWithValue("@Duracion", intervalo.Duracion);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        public static clsSkipAnalisis get_AnalisisDB(ulong IDRegistro, string ArchivoLlaves)
        {
            var analisis = new clsSkipAnalisis { IDRegistro = IDRegistro };
            using (var connection = new MySqlConnection(clsUtilidades.ConexionLlaves(ArchivoLlaves)))
            using (var command = new MySqlCommand("SELECT Inicio, Duracion FROM dbphash.tbl_comskip WHERE IDRegistro=@IDRegistro ORDER BY Inicio", connection))
            {
                command.Parameters.AddWithValue("@IDRegistro", IDRegistro);
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        analisis.Intervalos.Add(new clsSkipIntervalo { Inicio = reader.GetDouble(0), Duracion = reader.GetDouble(1) });
                }
            }
            return analisis;
        }
    }
}
