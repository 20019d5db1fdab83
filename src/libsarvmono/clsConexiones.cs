using System.IO;
using System.Linq;

namespace libsarvmono
{
    public class clsConexiones
    {
        /// <summary>Connection to the central server of the key file (lines 3 to 5); dbphash by default.</summary>
        public static string Conexion1(string database)
        {
            var lineas = File.ReadLines(Path.Combine(caldatec.clsVariables.strDirGeneral, "param_llaves.txt")).ToList();
            return "server=" + lineas[2] + ";uid=" + lineas[3] + ";pwd=" + lineas[4] + ";database=" + (string.IsNullOrEmpty(database) ? "dbphash" : database) + ";";
        }
    }
}
