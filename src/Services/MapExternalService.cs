/*
 * Opens a placemark in a map app, shares a location link through the system share sheet, and
 * reverse-geocodes coordinates through a web API. Reverse geocoding runs in two steps:
 * BigDataReverseGeocoding waits up to 15 seconds for a one-slot static semaphore, then calls
 * BigDataReverseGeocodingString, which does the HTTP GET and returns the raw JSON. The public
 * method deserializes that JSON, and it returns null on a timeout or any failure. The semaphores
 * are static, so every instance shares them.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvleVia.Helpers;
using Newtonsoft.Json;
using EvleVia.Models;
using Xamarin.Essentials;

namespace EvleVia.Services
{
    public class MapExternalService
    {
        private static SemaphoreSlim GapiSemaphore;
        private static SemaphoreSlim BigDataSemaphore;

        /// <summary>
        /// Each static semaphore is created only while it is still null, with a count of one, so
        /// only one caller at a time can hold it across all instances. BigDataReverseGeocoding is
        /// an instance method, so this constructor has always run before that method waits on the
        /// semaphore.
        /// </summary>
        public MapExternalService()
        {
            // The limit of concurrent calls is placed on the Semaphore constructor, in - thread mode
            if (GapiSemaphore == null)
            {
                GapiSemaphore = new SemaphoreSlim(1);
            }

            if (BigDataSemaphore == null)
            {
                BigDataSemaphore = new SemaphoreSlim(1);
            }
        }

        public async Task NavigateToNorribex(Placemark placemark)
        {
            // Only latitude and longitude are copied, so placemark.Location must not be null.
            Location location = new Location(placemark.Location.Latitude, placemark.Location.Longitude);
            // NavigationMode.None opens the map at the pin without starting directions, and
            // FeatureName labels the pin.
            MapLaunchOptions options = new MapLaunchOptions { NavigationMode = NavigationMode.None, Name = placemark.FeatureName };
            await Map.OpenAsync(location, options);
        }

        public async Task NavigateUsingGoogleMapsToNorribex(Placemark placemark)
        {
            double latitude = placemark.Location.Latitude;
            double longitude = placemark.Location.Longitude;
            string placeName = placemark.FeatureName;
            // If the Google Maps URL scheme cannot be opened, the method falls back to the
            // platform map app through NavigateToNorribex.
            if (await Launcher.CanOpenAsync("comgooglemaps://"))
            {
                 // Invariant formatting keeps a dot as the decimal separator even on comma-decimal
                 // cultures, giving for example q=45.5,9.2(Name), where the name in parentheses
                 // labels the pin.
                 await Launcher.OpenAsync(FormattableString.Invariant($"comgooglemaps://?q={latitude},{longitude}({placeName})"));
            }
            else
            {
                await NavigateToNorribex(placemark);
            }
        }

        public async Task ShareLocationToContact(Placemark placemark)
        {
            // The format "0.000000#" gives six to seven decimals, so 45.1 becomes "45.100000" and
            // 9.12345678 becomes "9.1234568".
            var latitude = placemark.Location.Latitude.ToString("0.000000#", CultureInfo.InvariantCulture);
            var longitude = placemark.Location.Longitude.ToString("0.000000#", CultureInfo.InvariantCulture);

            var location = new ShareTextRequest
            {
                Uri = "https://maps.google.com/maps?daddr=" + latitude + "," + longitude,
                Title = "EvleVia " + placemark.FeatureName + " Position"
            };
            await Share.RequestAsync(location);
        }

        /// <summary>
        /// The caller's URL is shared unchanged, and the placemark only supplies the title.
        /// </summary>
        public async Task ShareContinuousLocationToContact(Placemark placemark, string url)
        {
            var location = new ShareTextRequest
            {
                Uri = url,
                Title = "EvleVia " + placemark.FeatureName + " position"
            };
            await Share.RequestAsync(location);
        }

        /// <summary>
        /// Returns the response body on a 200 status with non-empty content. Any other status, an
        /// empty body, the timeout or an exception gives an empty string, so this method does not
        /// throw.
        /// </summary>
        private async Task<string> BigDataReverseGeocodingString(double lat, double lng)
        {
            // Passing the app language lets the service return locality names in that language.
            var lang = AppLanguageService.GetCurrentLanguage();

            var latitude = lat.ToString("0.000000#", CultureInfo.InvariantCulture);
            var longitude = lng.ToString("0.000000#", CultureInfo.InvariantCulture);

            var requestUri = $"https://api.bigdatacloud.net/data/reverse-geocode-client?latitude={latitude}&longitude={longitude}&localityLanguage={lang}";

            try
            {
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                    // A 10-second request limit fits inside the 15-second semaphore wait, so a
                    // queued caller can usually outlast one in-flight request.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    
                    var response = await client.SendAsync(request);

                    if (response?.StatusCode == HttpStatusCode.OK)
                    {
                        var resultString = await response.Content.ReadAsStringAsync();

                        if (resultString != null && resultString != string.Empty)
                        {
                            try
                            {
                                return resultString; 
                            }
                            catch (Exception)
                            {
                                //do nothing
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //do nothing
            }

            return string.Empty;
        }

        public async Task<BigDataReverseGeocodeResponseModel> BigDataReverseGeocoding(double lat, double lng)
        {
            BigDataReverseGeocodeResponseModel geocodeResponse = null;

            // WaitAsync returns false when the 15 seconds pass. Returning here skips the finally
            // block, so a slot that was never acquired is not released.
            if (!await BigDataSemaphore.WaitAsync(15000))
            {
                return null;
            }

            try
            {
                try
                {
                    // An empty string from the helper deserializes to null, so a failed request
                    // also ends as a null result.
                    geocodeResponse = JsonConvert.DeserializeObject<BigDataReverseGeocodeResponseModel>(await BigDataReverseGeocodingString(lat, lng));

                }
                catch (Exception)
                {
                    //do nothing
                }
            }
            finally
            {
                // Releasing in finally frees the slot for the next caller even if the request or
                // the parsing failed.
                BigDataSemaphore.Release();
            }

            return geocodeResponse;
        }
    }
}
