/*
 * Converts between a recording's file name, its 15-digit IDRegistro and its separate fields.
 * ConstruirIDRegistro writes the digits and GetFromIDRegistro reads them back, checking the day,
 * hour and minute. GetFromFileName takes the channel and start time from a file name and then
 * builds the id. Only two digits of the year are kept, and they are decoded as years from 2000 on.
 */
using System;
using System.Globalization;
using System.IO;

namespace libsarvmono
{
    /// <summary>
    /// One recording. Its IDRegistro has 15 digits: IDPais (3), year (2), day of year (3),
    /// hour (2), minute (2) and IDMedio (3); for example 503170890600149.
    /// </summary>
    public class clsGrabacion
    {
        public ulong IDRegistro { get; set; }
        public DateTime HoraInicio { get; set; }
        public int IDPais { get; set; }
        public int Canal { get; set; }

        public static ulong ConstruirIDRegistro(int IDPais, DateTime Fecha, int Hora, int Minuto, int IDMedio)
        {
            // Example: 503, 2017-03-30 (day 89), 6, 0, 149 gives "503"+"17"+"089"+"06"+"00"+"149"
            // = 503170890600149. The time of Fecha is ignored in favour of Hora and Minuto. A
            // value wider than its field, such as IDPais 1000, adds digits and shifts every field
            // after it.
            string id = IDPais.ToString("D3") + (Fecha.Year % 100).ToString("D2") + Fecha.DayOfYear.ToString("D3")
                + Hora.ToString("D2") + Minuto.ToString("D2") + IDMedio.ToString("D3");
            return Convert.ToUInt64(id);
        }

        public static clsGrabacion GetFromIDRegistro(ulong IDRegistro)
        {
            // A ulong prints without leading zeros, so an IDPais below 100 yields fewer than 15
            // characters and a null result.
            return GetFromIDRegistro(IDRegistro.ToString());
        }

        /// <summary>Null where the text is no 15-digit id of a possible day and time.</summary>
        public static clsGrabacion GetFromIDRegistro(string IDRegistro)
        {
            // NumberStyles.None rejects signs, spaces and separators, so only exactly 15 plain
            // digits get past this check.
            if (IDRegistro == null || IDRegistro.Length != 15 || !ulong.TryParse(IDRegistro, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id))
                return null;
            int anio = 2000 + int.Parse(IDRegistro.Substring(3, 2));
            int dia = int.Parse(IDRegistro.Substring(5, 3));
            int hora = int.Parse(IDRegistro.Substring(8, 2));
            int minuto = int.Parse(IDRegistro.Substring(10, 2));
            // The day limit follows that year's leap status, so day 366 passes for 2016 but not
            // for 2017; fields cannot be negative because only digits reach here.
            if (dia < 1 || dia > (DateTime.IsLeapYear(anio) ? 366 : 365) || hora > 23 || minuto > 59)
                return null;
            return new clsGrabacion
            {
                IDRegistro = id,
                IDPais = int.Parse(IDRegistro.Substring(0, 3)),
                HoraInicio = new DateTime(anio, 1, 1).AddDays(dia - 1).AddHours(hora).AddMinutes(minuto),
                Canal = int.Parse(IDRegistro.Substring(12, 3))
            };
        }

        /// <summary>
        /// Reads "&lt;IDMedio&gt;_&lt;yyyyMMddHHmm[ss]&gt;" from a file name or path. A name without "_"
        /// gives a recording with IDRegistro 0; parts that do not parse throw FormatException.
        /// </summary>
        public static clsGrabacion GetFromFileName(string Archivo, int IDPais)
        {
            string nombre = Path.GetFileNameWithoutExtension(Archivo);
            int separador = nombre.IndexOf('_');
            // With no underscore, IDRegistro, Canal and HoraInicio keep their default values.
            if (separador < 0)
                return new clsGrabacion { IDPais = IDPais };
            // The name is split at the first underscore; a prefix that is not a number throws
            // FormatException.
            int IDMedio = int.Parse(nombre.Substring(0, separador), CultureInfo.InvariantCulture);
            string fecha = nombre.Substring(separador + 1);
            // A 14-character timestamp includes seconds and any other length is tried as
            // yyyyMMddHHmm. Seconds stay in HoraInicio but are dropped from the id.
            DateTime HoraInicio = DateTime.ParseExact(fecha, fecha.Length == 14 ? "yyyyMMddHHmmss" : "yyyyMMddHHmm", CultureInfo.InvariantCulture);
            return new clsGrabacion
            {
                IDPais = IDPais,
                Canal = IDMedio,
                HoraInicio = HoraInicio,
                IDRegistro = ConstruirIDRegistro(IDPais, HoraInicio, HoraInicio.Hour, HoraInicio.Minute, IDMedio)
            };
        }
    }
}
