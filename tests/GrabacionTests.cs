/*
 * Tests how clsGrabacion encodes and decodes ids and how clsHashColor reads frame numbers. The
 * round trip builds 503170890600149 from 2017-03-30 06:00 on channel 149 and decodes it back
 * again. The theory lists ids that GetFromIDRegistro must reject. The file-name cases cover both
 * timestamp lengths, a name without an underscore and two names that throw.
 */
using System;
using libsarvmono;
using Xunit;

namespace caldatec.Tests
{
    public class GrabacionTests
    {
        [Fact]
        public void IDRegistroRoundTrip()
        {
            ulong id = clsGrabacion.ConstruirIDRegistro(503, new DateTime(2017, 3, 30), 6, 0, 149);
            Assert.Equal(503170890600149UL, id);
            var g = clsGrabacion.GetFromIDRegistro(id);
            Assert.Equal(503, g.IDPais);
            Assert.Equal(149, g.Canal);
            Assert.Equal(new DateTime(2017, 3, 30, 6, 0, 0), g.HoraInicio);
        }

        [Theory]
        [InlineData("50317089060014")]   // 14 digits
        [InlineData("503173670600149")]  // day 367
        [InlineData("503170892500149")]  // hour 25
        [InlineData("503170890660149")]  // minute 66
        [InlineData("50317089060014x")]
        [InlineData("170890600149")]     // 12 digits: no country
        public void IdsThatDoNotDecode(string id)
        {
            Assert.Null(clsGrabacion.GetFromIDRegistro(id));
        }

        [Fact]
        public void TwelveDigitIdDecodesWithCountryInFront()
        {
            // Putting "503" in front of the 12 digits makes a full 15-digit id, which decodes.
            var g = clsGrabacion.GetFromIDRegistro("503" + "170890600149");
            Assert.Equal(503170890600149UL, g.IDRegistro);
        }

        [Fact]
        public void FileNames()
        {
            var g = clsGrabacion.GetFromFileName("/x/VideosBase/15_202401011105.mpg", 503);
            // The expected id comes from ConstruirIDRegistro itself, so this checks the parsing
            // rather than the digit layout.
            Assert.Equal(clsGrabacion.ConstruirIDRegistro(503, new DateTime(2024, 1, 1), 11, 5, 15), g.IDRegistro);
            Assert.Equal(15, g.Canal);

            var n = clsGrabacion.GetFromFileName("16_20161124070007.mp4", 502);
            Assert.Equal(new DateTime(2016, 11, 24, 7, 0, 7), n.HoraInicio);
            // 2016 is a leap year, so November 24 is day 329, giving 502 16 329 07 00 016; the 7
            // seconds are dropped from the id.
            Assert.Equal(502163290700016UL, n.IDRegistro);

            // A name without an underscore gives id 0, even though this name is itself a valid id.
            Assert.Equal(0UL, clsGrabacion.GetFromFileName("503170890600149.mp3", 503).IDRegistro);
            Assert.Throws<FormatException>(() => clsGrabacion.GetFromFileName("ab_202401011105.mpg", 503));
            // "2024-01-01" is 10 characters, so it is read as yyyyMMddHHmm and fails.
            Assert.Throws<FormatException>(() => clsGrabacion.GetFromFileName("15_2024-01-01.mpg", 503));
        }

        [Fact]
        public void FrameIds()
        {
            Assert.Equal(90, clsHashColor.GetID("img00090.jpg"));
            Assert.Equal(90, clsHashColor.GetID("/a/503170890600149_90.jpg"));
        }
    }
}
