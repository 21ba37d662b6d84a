using System;
using System.Threading;

namespace Evvarix.Helpers
{
    /// <summary>
    /// Daytime cycle: the colour temperature follows the time of day, warm at night, cool at noon.
    /// SUNHEIGHT follows the sun's height at the latitude for the date; EVVARIX is the standard
    /// day, rising linearly from 6:00 to noon and falling to 18:00. Times are solar times: the
    /// local clock less one hour in daylight saving time.
    /// </summary>
    public class DaytimeCCT
    {
        /// <summary>
        /// NeoLink sequence numbers that start the cycle instead of a sequence. Sequence numbers
        /// are indices into the sequence list, so the two highest byte values stay free.
        /// </summary>
        public enum ModusType
        {
            CT_transl_Seqno = 254,
            CT_transg_Seqno = 255
        }

        public const int MIN_CCT = 2500;
        public const int MAX_CCT = 7000;
        // Real time: one event a minute. Time-lapse: every 250 ms the clock moves on 30 minutes,
        // so a whole day passes in 12 seconds.
        private const int REALTIME_INTERVAL_MS = 60000;
        private const int TIMELAPSE_INTERVAL_MS = 250;
        private const double TIMELAPSE_MINUTES_PER_TICK = 30.0;

        public DaytimeCycleNewCCTEventHandler OnNewCCT;
        public double latitude;
        public DTAlgorithm algorithm = DTAlgorithm.EVVARIX;

        public bool IsEnabled { get; private set; }
        public bool IsTimeLapse { get; private set; }

        private readonly Timer _timer;
        private DateTime _clock;

        public DaytimeCCT()
        {
            _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Enable(true) runs the cycle in real time, Enable(true, true, start) in time-lapse from
        /// start; Enable(false) and Enable() stop it.
        /// </summary>
        public void Enable(bool on = false, bool timeLapse = false, DateTime start = default(DateTime))
        {
            IsTimeLapse = on && timeLapse;
            IsEnabled = on;
            _clock = (IsTimeLapse && start != default(DateTime)) ? start : DateTime.Now;
            if (on)
                _timer.Change(IsTimeLapse ? TIMELAPSE_INTERVAL_MS : REALTIME_INTERVAL_MS, Timeout.Infinite);
            else
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// CCT for now, or for the time-lapse clock while the time-lapse runs.
        /// </summary>
        public int getCCT()
        {
            return getCCT(IsTimeLapse ? _clock : DateTime.Now);
        }

        public int getCCT(DateTime t)
        {
            return (int)Math.Round(MIN_CCT + (MAX_CCT - MIN_CCT) * getSun(t));
        }

        /// <summary>
        /// Index 0 is the direct (sun) light, index 1 the indirect (sky) light. The sky turns cool
        /// earlier in the morning and stays cool longer in the evening than the low sun. sunColour
        /// holds the share of each: the sun's at index 0, the sky's at index 1.
        /// </summary>
        public void getDirectIndirect(ref int[] cct, ref double[] sunColour)
        {
            double s = getSun(IsTimeLapse ? _clock : DateTime.Now);
            cct[0] = (int)Math.Round(MIN_CCT + (MAX_CCT - MIN_CCT) * s);
            cct[1] = (int)Math.Round(MIN_CCT + (MAX_CCT - MIN_CCT) * (1.0 - (1.0 - s) * (1.0 - s)));
            sunColour[0] = s;
            sunColour[1] = 1.0 - s;
        }

        /// <summary>
        /// Sun factor 0 (night) .. 1 (sun in the zenith, or noon of the standard day).
        /// </summary>
        private double getSun(DateTime t)
        {
            double h = SolarHours(t);
            if (algorithm == DTAlgorithm.SUNHEIGHT)
            {
                double decl = Declination(t);
                double lat = latitude * Math.PI / 180.0;
                double hourAngle = (h - 12.0) * 15.0 * Math.PI / 180.0;
                return Math.Max(0.0, Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle));
            }
            SeasonSunRiseFall day = getSunRiseFall(t);
            double noon = (day.timeSunrise + day.timeSunset) / 2.0;
            return Math.Max(0.0, 1.0 - Math.Abs(h - noon) / (noon - day.timeSunrise));
        }

        /// <summary>
        /// Sunrise and sunset of the date in solar hours. With SUNHEIGHT the polar night gives
        /// sunrise = sunset = 12, the polar day 0 and 24.
        /// </summary>
        private SeasonSunRiseFall getSunRiseFall(DateTime t)
        {
            if (algorithm != DTAlgorithm.SUNHEIGHT)
                return new SeasonSunRiseFall(Season.STANDARD, 6.0, 18.0);
            double cosH0 = -Math.Tan(latitude * Math.PI / 180.0) * Math.Tan(Declination(t));
            double halfDay = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosH0))) * 180.0 / Math.PI / 15.0;
            int q = (t.Month + (latitude < 0 ? 6 : 0)) % 12 / 3;
            return new SeasonSunRiseFall(q == 0 ? Season.WINTER : (Season)q, 12.0 - halfDay, 12.0 + halfDay);
        }

        private static double Declination(DateTime t)
        {
            return -23.44 * Math.PI / 180.0 * Math.Cos(2.0 * Math.PI * (t.DayOfYear + 10) / 365.0);
        }

        private static double SolarHours(DateTime t)
        {
            return t.TimeOfDay.TotalHours - (t.IsDaylightSavingTime() ? 1.0 : 0.0);
        }

        /// <summary>
        /// Moves the clock on and raises OnNewCCT once for each special point of the day passed
        /// since the last tick, or once with NONE.
        /// </summary>
        private void OnTimer(object state)
        {
            if (!IsEnabled)
                return;
            DateTime prev = _clock;
            DateTime next = IsTimeLapse ? prev.AddMinutes(TIMELAPSE_MINUTES_PER_TICK) : DateTime.Now;
            _clock = next;
            int cct = getCCT(next);
            bool raised = false;
            for (DateTime d = prev.Date; d <= next.Date; d = d.AddDays(1))
            {
                SeasonSunRiseFall day = getSunRiseFall(d);
                double dst = d.IsDaylightSavingTime() ? 1.0 : 0.0;
                double[] hours = { 0.0, day.timeSunrise, (day.timeSunrise + day.timeSunset) / 2.0, day.timeSunset };
                DaySpecialEvent[] events = { DaySpecialEvent.MIDNIGHT, DaySpecialEvent.SUNRISE, DaySpecialEvent.NOON, DaySpecialEvent.SUNSET };
                for (int i = 0; i < hours.Length; i++)
                {
                    DateTime at = d.AddHours(i == 0 ? 0.0 : hours[i] + dst);
                    if (at > prev && at <= next)
                    {
                        OnNewCCT?.Invoke(this, cct, next, events[i]);
                        raised = true;
                    }
                }
            }
            if (!raised)
                OnNewCCT?.Invoke(this, cct, next, DaySpecialEvent.NONE);
            if (IsEnabled)
                _timer.Change(IsTimeLapse ? TIMELAPSE_INTERVAL_MS : REALTIME_INTERVAL_MS, Timeout.Infinite);
        }
    }
}
