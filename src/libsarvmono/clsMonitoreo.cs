/*
 * Holds only settable properties and no logic, so every value comes from the code that fills it.
 * Red, Green and Blue match the colour fields of clsHashColor, and Similitud and Similitud2 are
 * two separate doubles.
 */
using System;

namespace libsarvmono
{
    /// <summary>One version found in a recording, as the matcher writes it.</summary>
    public class clsMonitoreo
    {
        public int IDVersion { get; set; }
        public double Duracion { get; set; }
        public DateTime FechaHora { get; set; }
        public int IDCanal { get; set; }
        public int IDPais { get; set; }
        public int Cuadrante { get; set; }
        public double Similitud { get; set; }
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public string IDentificador { get; set; }
        public double AnalisisSegundos { get; set; }
        public double Similitud2 { get; set; }
    }
}
