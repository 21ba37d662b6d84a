using System;
using System.Net;
using System.Text;
using Evvarix.Helpers;
using Newtonsoft.Json;

namespace SyreTra
{
    /// <summary>
    /// Finds places for a free text through a geocoding web service that answers in the Google
    /// Geocoding JSON form. The service's address is the setting [Location] GeoCodeUrl (an API key
    /// may be part of it); the text is added as the query parameter "address".
    /// </summary>
    public static class GeoCode
    {
        /// <summary>
        /// Synchronous. Without an address, or when the service cannot be reached or answers with
        /// something else, the response has no results.
        /// </summary>
        public static GoogleGeoCodeResponse Address(string address)
        {
            string url = Settings.GetInstance().Read<string>("Location", "GeoCodeUrl", "");
            if (url == "")
                return new GoogleGeoCodeResponse();
            url += (url.Contains("?") ? "&" : "?") + "address=" + Uri.EscapeDataString(address ?? "");
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    return JsonConvert.DeserializeObject<GoogleGeoCodeResponse>(client.DownloadString(url)) ?? new GoogleGeoCodeResponse();
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance().Error("GeoCode: " + ex.Message);
                return new GoogleGeoCodeResponse();
            }
        }
    }

    public class GoogleGeoCodeResponse
    {
        public GoogleGeoCodeResponseResults[] results { get; set; } = new GoogleGeoCodeResponseResults[0];
    }

    public class GoogleGeoCodeResponseResults
    {
        public string formatted_address { get; set; }
        public GoogleGeoCodeGeometry geometry { get; set; }
    }

    public class GoogleGeoCodeGeometry
    {
        public GoogleGeoCodeLocation location { get; set; }
    }

    /// <summary>
    /// Latitude and longitude as the service writes them (text with a decimal point).
    /// </summary>
    public class GoogleGeoCodeLocation
    {
        public string lat { get; set; }
        public string lng { get; set; }
    }
}
