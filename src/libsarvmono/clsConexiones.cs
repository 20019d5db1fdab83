using System.IO;
using System.Linq;

namespace libsarvmono
{
    public class clsConexiones
    {
        /// <summary>Connection to the central server of the key file (lines 3 to 5); dbphash by default.</summary>
        public static string Conexion1(string database)
        {
            var l = File.ReadLines(Path.Combine(caldatec.clsVariables.strDirGeneral, "param_llaves.txt")).ToList();
            return "server=" + l[2] + ";uid=" + l[3] + ";pwd=" + l[4] + ";database=" + (string.IsNullOrEmpty(database) ? "dbphash" : database) + ";";
        }
    }
}
