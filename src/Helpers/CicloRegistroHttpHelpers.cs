/*
 * Pairs and unpairs a UID with a CicloId through the CicloRegistro HTTP endpoint. Both public
 * methods serialize a CicloRegistroModel to JSON and pass it to CicloRegistroRequest, which sends
 * POST to pair or DELETE to unpair, both to AppDefines.CicloRegistroUrlRequest. Each call creates
 * and disposes its own HttpClient, so instances hold no state.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using EvleVia.Models;

namespace EvleVia.Helpers
{
    public class CicloRegistroHttpHelpers
    {
        public CicloRegistroHttpHelpers()
        {

        }

        private async Task<CicloRegistroResponseModel> CicloRegistroRequest(HttpMethod httpMethod=null, string url=null, string jsonPayload=null)
        {
            // A null method or a blank URL returns null instead of a model, so callers must handle
            // both null and a model left at its defaults.
            if (httpMethod == null || string.IsNullOrWhiteSpace(url)) { return null; }
            var responseModel = new CicloRegistroResponseModel();
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var request = new HttpRequestMessage(httpMethod, url);
                    request.Headers.Accept.TryParseAdd("application/json");
                    request.Headers.Add("Authorization", AppDefines.CicloRegistroToken);

                    HttpContent content;
                    if (jsonPayload!=null)
                    {
                        content = new StringContent(jsonPayload);
                    } else
                    {
                        // An empty body is still attached when there is no payload, so every
                        // request carries a Content-Type header.
                        content = new StringContent(string.Empty);
                    }

                    // This replaces StringContent's default text/plain; charset=utf-8, so the
                    // header reads application/json with no charset.
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    request.Content = content;
                    // A send that runs past 60 seconds is cancelled, and the catch below absorbs
                    // the resulting exception.
                    client.Timeout = TimeSpan.FromSeconds(60);

                    var response = await client?.SendAsync(request);
                    responseModel.StatusCode = (int)response?.StatusCode;
                    // The body is read whatever the status, so a 4xx or 5xx reply still returns
                    // its text; callers must check StatusCode themselves.
                    responseModel.Message = await response?.Content?.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {

            }

            // After an exception, only the fields set before the throw are filled in.
            return responseModel;
        }
        

        public async Task<CicloRegistroResponseModel> CicloRegistroPair(string uid, string cicloId)
        {
            var model = new CicloRegistroModel()
            {
                CicloId = cicloId,
                UID = uid,
            };
            var body = JsonConvert.SerializeObject(model);
            return await CicloRegistroRequest(HttpMethod.Post, AppDefines.CicloRegistroUrlRequest, body);
        }

        public async Task<CicloRegistroResponseModel> CicloRegistroDeletePairing(string uid, string cicloId)
        {
            var model = new CicloRegistroModel()
            {
                CicloId = cicloId,
                UID = uid,
            };
            var body = JsonConvert.SerializeObject(model);
            // Uses the same URL and JSON body as pairing; only the HTTP method tells the two calls
            // apart.
            return await CicloRegistroRequest(HttpMethod.Delete, AppDefines.CicloRegistroUrlRequest, body);
        }
    }
}
