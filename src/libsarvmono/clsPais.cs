/*
 * Returns a fixed list of five countries, each pairing the three-digit IDPais that starts an
 * IDRegistro with a two-letter code. Each call builds a new list.
 */
using System.Collections.Generic;

namespace libsarvmono
{
    public class clsPais
    {
        public int IDPais { get; set; }
        public string NameSmall { get; set; }

        public static List<clsPais> ListaPaises()
        {
            return new List<clsPais>
            {
                new clsPais { IDPais = 502, NameSmall = "AR" },
                new clsPais { IDPais = 503, NameSmall = "CL" },
                new clsPais { IDPais = 504, NameSmall = "CO" },
                new clsPais { IDPais = 505, NameSmall = "MX" },
                new clsPais { IDPais = 506, NameSmall = "PE" }
            };
        }
    }
}
