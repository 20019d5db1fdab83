using System.IO;
using System.Text.RegularExpressions;

namespace libsarvmono
{
    /// <summary>The colour hash of one frame: its number and its average colour.</summary>
    public class clsHashColor
    {
        public int ID { get; set; }
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }

        /// <summary>The frame number that ends the file name: img00090.jpg and 503170890600149_90.jpg give 90.</summary>
        public static int GetID(string Archivo)
        {
            string nombre = Path.GetFileNameWithoutExtension(Archivo);
            return int.Parse(Regex.Match(nombre, @"(\d+)$").Groups[1].Value);
        }
    }
}
