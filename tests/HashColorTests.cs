/*
 * Makes a 0.4-second clip with ffmpeg, 0.2 s of red followed by 0.2 s of blue at 25 fps, which
 * gives ten frames. It extracts the frames, adds a fake JPEG and hashes the folder. It then checks
 * that the ten frames come back in order, the fake file is reported in Error, and the CSV has one
 * line per frame. ffmpeg must be on the PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    public class HashColorTests
    {
        [Fact]
        public void HashesOfFramesMadeWithFfmpeg()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hash_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string video = Path.Combine(dir, "v.mpg");
            var p = Process.Start("ffmpeg", "-loglevel error -y -f lavfi -i color=c=red:s=64x48:r=25:d=0.2 -f lavfi -i color=c=blue:s=64x48:r=25:d=0.2 "
                + "-filter_complex [0][1]concat=n=2:v=1 " + video);
            p.WaitForExit();
            string frames = Path.Combine(dir, "frames");
            clsFFMPEG.ExtraerImagenes(video, frames, "img", "ffmpeg");
            // Plain text under a .jpg name fails to decode, so it is skipped and named in Error.
            File.WriteAllText(Path.Combine(frames, "img00099.jpg"), "not an image");

            string error = "OK";
            var lista = clsHashColorOperations.GetHashesFromDir(frames, ref error);

            Assert.Equal(10, lista.Count);
            Assert.Contains("img00099.jpg", error);
            Assert.Equal(1, lista[0].ID);
            // Frame 1 is red and frame 10 is blue; the loose thresholds leave room for JPEG colour
            // drift.
            Assert.True(lista[0].Red > 200 && lista[0].Blue < 50);
            Assert.True(lista[9].Blue > 200 && lista[9].Red < 50);
            string[] lineas = clsHashColorOperations.ListToCSV(lista).TrimEnd('\n').Split('\n');
            Assert.Equal(10, lineas.Length);
            Assert.StartsWith("10,", lineas[9]);
            // Reached only when every assertion passes; a failing test leaves the temporary folder
            // in place.
            Directory.Delete(dir, true);
        }
    }
}
