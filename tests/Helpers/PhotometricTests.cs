/*
 * Checks the Photometric colour conversions against fixed values: the Planckian locus and its
 * inverse, the refusal of a CCT for points far off the locus or without chromaticity, sRGB white,
 * and the HSV round trip.
 */
using System;
using Evvarix.Helpers;
using Xunit;

namespace SyreTra.Tests.Helpers
{
    public class PhotometricTests
    {
        [Fact]
        public void PlanckianLocusMatchesPublishedValuesAndInvertsToTheSameCCT()
        {
            CIECoords a = Photometric.CCT2xy(2856);
            Assert.Equal(0.4476, a.x, 3);
            Assert.Equal(0.4074, a.y, 3);
            Assert.Equal(0.44754, Photometric.CCT2xy(2856, 5, Observer.O2deg).x);

            foreach (double cct in new[] { 2856.0, 4000.0, 6500.0 })
            {
                // Each CCT goes to xy and back; the result must be within 3 K and on the locus,
                // with duv at most 0.0001.
                CCTDuv back = Photometric.xy2CCTDuv(Photometric.CCT2xy(cct, Observer.O2deg), Observer.O2deg);
                Assert.InRange(back.CCT, cct - 3, cct + 3);
                Assert.InRange(back.duv, 0, 1e-4);
            }
        }

        [Fact]
        public void PointFarFromTheLocusOrBlackHasNoCCT()
        {
            // saturated green: duv far beyond 0.05
            CCTDuv r = Photometric.xy2CCTDuv(new CIECoords(0.30, 0.60), Observer.O2deg, true);
            // The CCT is NaN rather than a nearest value, but duv still tells how far off the
            // locus the point is.
            Assert.True(double.IsNaN(r.CCT));
            Assert.True(r.duv > 0.05);

            // a black pixel: RGB 0,0,0 has no chromaticity
            CIECoords black = Photometric.RGB2xy(new RGB(0, 0, 0), RGBWorkingSpace.sRGB);
            Assert.True(double.IsNaN(Photometric.xy2CCTDuv(black, Observer.O2deg).CCT));
        }

        [Fact]
        public void SRGBWhiteIsD65()
        {
            CIECoords w = Photometric.RGB2xy(new RGB(255, 255, 255), RGBWorkingSpace.sRGB);
            Assert.Equal(0.3127, w.x, 4);
            Assert.Equal(0.3290, w.y, 4);
        }

        [Fact]
        public void RGBToHSVAndBackGivesTheSameColour()
        {
            // The grey 90, 90, 90 has no hue, so the zero-saturation path is covered too.
            foreach (RGB c in new[] { new RGB(200, 100, 50), new RGB(10, 250, 128), new RGB(77, 0, 255), new RGB(90, 90, 90) })
            {
                RGB back = Photometric.HSV2RGB(Photometric.RGB2HSV(c));
                Assert.Equal(c.ToArray(), back.ToArray());
            }
        }
    }
}
