/*
 * Scales an image to exactly the given width and height with linear filtering, ignoring aspect
 * ratio, and writes it as a JPEG at quality 90, replacing any file at Destino. Each SkiaSharp
 * object and the output stream is disposed in reverse order.
 */
using System.IO;
using SkiaSharp;

namespace libsarvmono
{
    public class clsOperacionesImagenes
    {
        public static void ResizeImage(string Origen, string Destino, int Ancho, int Alto)
        {
            using (var original = SKBitmap.Decode(Origen))
            using (var nueva = original.Resize(new SKImageInfo(Ancho, Alto), new SKSamplingOptions(SKFilterMode.Linear)))
            using (var imagen = SKImage.FromBitmap(nueva))
            using (var datos = imagen.Encode(SKEncodedImageFormat.Jpeg, 90))
            using (var salida = File.Create(Destino))
            {
                datos.SaveTo(salida);
            }
        }
    }
}
