/*
 * Pairs a season with its sunrise and sunset times as doubles; the constructor assigns all three
 * fields.
 */
namespace Evvarix.Helpers
{
    public struct SeasonSunRiseFall
    {
        public Season season;
        public double timeSunrise;
        public double timeSunset;

        public SeasonSunRiseFall(Season _season, double _rise, double _fall)
        {
            this.season = _season;
            this.timeSunrise = _rise;
            this.timeSunset = _fall;
        }
    }
}
