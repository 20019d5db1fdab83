/*
 * All comskip intervals of one recording; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace libsarvmono
{
    public class clsSkipAnalisis
    {
        public ulong IDRegistro { get; set; }
        public List<clsSkipIntervalo> Intervalos { get; set; } = new List<clsSkipIntervalo>();
    }
}
