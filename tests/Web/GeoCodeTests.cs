/*
 * Checks that GeoCode.Address sends the address as a query to the geocoding URL held in settings
 * and maps the JSON reply into a response with its results. A loopback peer plays the service, so
 * the request it records can be inspected as well as the parsed answer.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace SyreTra.Tests.Web
{
    /// <summary>
    /// Tests in the same xunit collection run one after another, so tests writing the shared
    /// settings file never overlap.
    /// </summary>
    [Collection("settings.ini")]
    public class GeoCodeTests
    {
        private const string Answer = @"{ ""status"": ""OK"", ""results"": [
            { ""formatted_address"": ""Dornbirn, Austria"", ""geometry"": { ""location"": { ""lat"": 47.4124, ""lng"": 9.7438 } } },
            { ""formatted_address"": ""Dornbirn Markt, Austria"", ""geometry"": { ""location"": { ""lat"": 47.4139, ""lng"": 9.7420 } } } ] }";

        [Fact]
        public void AddressAsksTheConfiguredServiceAndReadsItsResults()
        {
            using (SettingsIni ini = new SettingsIni())
            using (LoopbackHttpPeer peer = new LoopbackHttpPeer(path => path == "/geocode/json" ? Answer : null))
            {
                ini.Write("Location", "GeoCodeUrl", peer.BaseUrl + "geocode/json?key=test");
                GoogleGeoCodeResponse response = GeoCode.Address("Dornbirn Markt");

                Assert.Equal(2, response.results.Length);
                Assert.Equal("Dornbirn Markt, Austria", response.results[1].formatted_address);
                Assert.Equal(47.4139, Double.Parse(response.results[1].geometry.location.lat, CultureInfo.InvariantCulture));
                Assert.Equal(9.7438, Double.Parse(response.results[0].geometry.location.lng, CultureInfo.InvariantCulture));
                // "address=" is eight characters long, so Substring(8) leaves the escaped value;
                // Single() also proves exactly one request was made.
                Assert.Equal("Dornbirn Markt", Uri.UnescapeDataString(peer.Requests.Single().Query.Split('&').Single(p => p.StartsWith("address=")).Substring(8)));

                // an unreachable service gives no results
                ini.Write("Location", "GeoCodeUrl", peer.BaseUrl + "nothing");
                // The peer answers any path other than /geocode/json with 404 and an empty body,
                // and the result is an empty array, not null.
                Assert.Empty(GeoCode.Address("Dornbirn").results);
            }
        }
    }
}
