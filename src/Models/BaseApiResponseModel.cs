/*
 * Packs the outcome of an HTTP call into a Json-serializable shape. The constructor that takes a
 * response message sets result to "OK" and error to empty on a success status. Otherwise it leaves
 * result empty and puts the status code name, or "null response" when there is no message, into
 * error. The response body is kept as its HttpContent object.
 */
using System.Net.Http;
using Newtonsoft.Json;

namespace EvleVia.Models
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class BaseApiResponseModel
    {
        /// <summary>
        /// Each of the four fields carries its own NullValueHandling.Include, so a null value here
        /// is written as null when serialized.
        /// </summary>
        [JsonProperty(Required =Required.Default, NullValueHandling = NullValueHandling.Include)]
        public string error;

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Include)]
        public string result;

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Include)]
        public int statusCode = -1;

        /// <summary>
        /// Refers to the response's own HttpContent object. It is set only when the response has
        /// content, so it stays null for a null message or a message without content.
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Include)]
        public HttpContent responseContent;

        /// <summary>
        /// Leaves error and result null and statusCode at -1.
        /// </summary>
        public BaseApiResponseModel()
        {

        }

        public BaseApiResponseModel(HttpResponseMessage httpResponseMessage)
        {
            // Comparing with true makes a null message count as a failure.
            if (httpResponseMessage?.IsSuccessStatusCode==true)
            {
                result = "OK";
                error = "";
            }
            else
            {
                result = "";
                // A failed reply stores the enum name of its status code, such as "NotFound",
                // while a missing reply stores a fixed text.
                if (httpResponseMessage!=null)
                {
                    error = httpResponseMessage.StatusCode.ToString();
                }
                else
                {
                    error = "null response";
                }
            }

            // -1 without a reply; for example a 404 reply gives statusCode 404.
            statusCode = (int?)httpResponseMessage?.StatusCode ?? -1;

            if (httpResponseMessage?.Content!=null)
            {
                responseContent = httpResponseMessage.Content;
            }
        }
    }
}
