/*
 * Reduces each JPEG in a folder to its mean red, green and blue using SkiaSharp, tagged with the
 * frame number taken from its file name. Such lists can then be written out as CSV text. A file
 * that fails to decode, or whose name ends in no number, is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SkiaSharp;

namespace libsarvmono
{
    public class clsHashColorOperations
    {
        /// <summary>One hash per image of the folder, ordered by frame; errors go into Error.</summary>
        public static List<clsHashColor> GetHashesFromDir(string Directorio, ref string Error)
        {
            var lista = new List<clsHashColor>();
            // Only *.jpg files directly in the folder are read, not those in subfolders.
            foreach (string archivo in Directory.GetFiles(Directorio, "*.jpg"))
            {
                try
                {
                    using (var bitmap = SKBitmap.Decode(archivo))
                    {
                        if (bitmap == null) throw new InvalidDataException("no es una imagen");
                        long r = 0, g = 0, b = 0;
                        foreach (SKColor c in bitmap.Pixels)
                        {
                            r += c.Red; g += c.Green; b += c.Blue;
                        }
                        // Max guards against dividing by zero for an image with no pixels.
                        long n = Math.Max(1, bitmap.Width * bitmap.Height);
                        // Integer division truncates each mean, so a channel summing to 767 over 3
                        // pixels gives 255, not 255.67.
                        lista.Add(new clsHashColor { ID = clsHashColor.GetID(archivo), Red = (int)(r / n), Green = (int)(g / n), Blue = (int)(b / n) });
                    }
                }
                catch (Exception ex)
                {
                    // Each failure overwrites Error, so only the last one is kept; a run with no
                    // failures leaves Error as the caller passed it.
                    Error = Path.GetFileName(archivo) + ": " + ex.Message;
                }
            }
            // The files come back in no fixed order, so sorting by frame number is what gives the
            // frame order.
            return lista.OrderBy(o => o.ID).ToList();
        }

        /// <summary>One "ID,Red,Green,Blue" line a frame.</summary>
        public static string ListToCSV(List<clsHashColor> lista)
        {
            var sb = new StringBuilder();
            foreach (var h in lista)
                sb.Append(h.ID).Append(',').Append(h.Red).Append(',').Append(h.Green).Append(',').Append(h.Blue).Append('\n');
            return sb.ToString();
        }
    }
}
