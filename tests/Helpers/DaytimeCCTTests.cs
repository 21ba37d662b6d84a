/*
 * Checks DaytimeCCT's colour temperature curve, both by direct getCCT calls at chosen times and
 * through Enable's time lapse, which reports each new value and sun event to OnNewCCT while the
 * test goes on. Record keeps those reports in a locked list, and the tests poll it with Poll.Until
 * for up to 60 s. Day length is measured by sampling the curve, not read from the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evvarix.Helpers;
using Xunit;

namespace SyreTra.Tests.Helpers
{
    public class DaytimeCCTTests
    {
        private static readonly DateTime Winter = new DateTime(2024, 1, 15);
        private static readonly DateTime Summer = new DateTime(2024, 7, 15);

        private static List<Tuple<int, DaySpecialEvent>> Record(DaytimeCCT dt)
        {
            var seen = new List<Tuple<int, DaySpecialEvent>>();
            // The callback can fire while the test reads the list, so every access to seen takes
            // the same lock.
            dt.OnNewCCT = (s, cct, t, ev) => { lock (seen) seen.Add(Tuple.Create(cct, ev)); };
            return seen;
        }

        [Fact]
        public void CctRisesFromMorningToNoonAndFallsToEvening()
        {
            var dt = new DaytimeCCT();

            int night = dt.getCCT(Winter.AddHours(3));
            int morning = dt.getCCT(Winter.AddHours(8));
            int noon = dt.getCCT(Winter.AddHours(12));
            int evening = dt.getCCT(Winter.AddHours(16));

            Assert.Equal(DaytimeCCT.MIN_CCT, night);
            Assert.True(night < morning && morning < noon && evening < noon && evening > night);
        }

        [Fact]
        public void TimeLapseRaisesChangingCctsAndSunEventsInOrder()
        {
            var dt = new DaytimeCCT();
            var seen = Record(dt);

            // true, true turns on both the daytime CCT and the time lapse, starting at 5 h on the
            // winter day, before sunrise.
            dt.Enable(true, true, Winter.AddHours(5));
            Assert.True(dt.IsEnabled && dt.IsTimeLapse);
            Poll.Until(() => { lock (seen) return seen.Any(e => e.Item2 == DaySpecialEvent.SUNSET); }, 60000);
            dt.Enable(false);

            DaySpecialEvent[] events;
            // NONE marks plain CCT updates, so only sun events are kept for the order check.
            lock (seen) events = seen.Select(e => e.Item2).Where(e => e != DaySpecialEvent.NONE).ToArray();
            Assert.Equal(new[] { DaySpecialEvent.SUNRISE, DaySpecialEvent.NOON, DaySpecialEvent.SUNSET }, events);
            lock (seen) Assert.True(seen.Select(e => e.Item1).Distinct().Count() > 5);
        }

        [Fact]
        public void SunHeightDayLengthDependsOnLatitudeAndSeason()
        {
            Func<double, DateTime, double> dayHours = (lat, date) =>
            {
                var dt = new DaytimeCCT { latitude = lat, algorithm = DTAlgorithm.SUNHEIGHT };
                // 144 samples ten minutes apart; a sample counts as daylight when it is above
                // MIN_CCT, and dividing by 6 gives hours, for example 36 samples give 6 h.
                return Enumerable.Range(0, 24 * 6).Count(i => dt.getCCT(date.AddMinutes(10 * i)) > DaytimeCCT.MIN_CCT) / 6.0;
            };

            double northWinter = dayHours(60, Winter), northSummer = dayHours(60, Summer);
            double tropicWinter = dayHours(10, Winter), tropicSummer = dayHours(10, Summer);

            Assert.InRange(northWinter, 5, 7.5);
            Assert.InRange(northSummer, 16.5, 19.5);
            Assert.InRange(tropicSummer - tropicWinter, 0.5, 2);
        }

        [Fact]
        public void DisableStopsTheEvents()
        {
            var dt = new DaytimeCCT();
            var seen = Record(dt);
            dt.Enable(true, true, Winter.AddHours(5));
            Poll.Until(() => { lock (seen) return seen.Count >= 2; }, 60000);

            // Enable with no arguments turns off both modes; the 300 ms wait lets a report already
            // under way land before the count is taken.
            dt.Enable();
            Thread.Sleep(300);
            int count;
            lock (seen) count = seen.Count;
            Thread.Sleep(1000);

            Assert.False(dt.IsEnabled || dt.IsTimeLapse);
            lock (seen) Assert.Equal(count, seen.Count);
        }

        [Fact]
        public void DirectIndirectGivesSunAndSkyCct()
        {
            var dt = new DaytimeCCT();
            int[] cct = new int[2];
            double[] sunColour = new double[2];

            dt.Enable(true, true, Winter.AddHours(9));
            dt.getDirectIndirect(ref cct, ref sunColour);
            dt.Enable(false);

            // At 9 h in winter the first entry must lie strictly between the limits, and the
            // second must lie above it, up to MAX_CCT.
            Assert.InRange(cct[0], DaytimeCCT.MIN_CCT + 1, DaytimeCCT.MAX_CCT - 1);
            Assert.InRange(cct[1], cct[0] + 1, DaytimeCCT.MAX_CCT);
            Assert.Equal(1.0, sunColour[0] + sunColour[1], 6);
        }
    }
}
