/*
 * Calls direct methods on IoT Hub devices from the service side. It can send a firmware update
 * with a serialized FotaInfoModel, a PING with an empty payload, or any named method with a JSON
 * payload from the caller. Each call opens its own ServiceClient from the connection string in
 * AppDefines, applies default timeouts unless the caller passes its own, and closes the client
 * before returning. Blank required arguments give null before any connection is made. A failed
 * invocation gives a result with Status 0 instead of an exception, so callers check for null, then
 * Status.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices;
using EvleVia.Helpers;
using EvleVia.Models;
using Newtonsoft.Json;

namespace EvleVia.Services
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Stili di denominazione", Justification = "<In attesa>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822:Metodi contrassegnabili come statici", Justification = "<In attesa>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored", Justification = "<In attesa>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Code Smell", "S2223:Non-constant static fields should not be visible", Justification = "<In attesa>")]
    public class _IothubHelpersService
    {









        /// <summary>
        /// Sends "fwUpdate" to device uid, with fotaInfoModel serialized by Json.NET as payload.
        /// Both timeouts default to 300 seconds, against 5 seconds in the other two methods.
        /// </summary>
        public async Task<CloudToDeviceMethodResult> InvokeFotaMethod(string uid, FotaInfoModel fotaInfoModel,
            TimeSpan? connTimeout = null, TimeSpan? responseTimeout = null)
        {
            if (string.IsNullOrWhiteSpace(uid) || fotaInfoModel == null)
            {
                return null;
            }

            // Created outside the try, so a bad connection string throws to the caller instead of
            // producing a Status 0 result.
            var serviceClient = ServiceClient.CreateFromConnectionString(AppDefines.IothubServiceConnStr);

            CloudToDeviceMethodResult response = null;

            try
            {
                var timeoutConnection = TimeSpan.FromSeconds(300);
                var timeoutResponse = TimeSpan.FromSeconds(300);

                if (connTimeout.HasValue)
                {
                    timeoutConnection = connTimeout.Value;
                }
                if (responseTimeout.HasValue)
                {
                    timeoutResponse = responseTimeout.Value;
                }

                var methodInvocation = new CloudToDeviceMethod("fwUpdate") { ConnectionTimeout = timeoutConnection, ResponseTimeout = timeoutResponse };
                methodInvocation.SetPayloadJson(JsonConvert.SerializeObject(fotaInfoModel));
                // Waits for the device's reply up to the response timeout; a failing invocation
                // throws, is swallowed below, and leaves response null.
                response = await serviceClient.InvokeDeviceMethodAsync(uid, methodInvocation);

                // Status and payload are only written to the console here; the caller reads them
                // from the returned result.
                Console.WriteLine("Response status: {0}, payload:", response.Status);
                Console.WriteLine(response.GetPayloadAsJson());


            }
            catch (Exception)
            {

            }

            // Replaces a missing reply with a Status 0 result, so past the input checks the method
            // does not return null.
            if (response == null)
            {
                response = new CloudToDeviceMethodResult
                {
                    Status = 0
                };
            }

            // The client is closed on both the success and failure paths; an exception from
            // CloseAsync itself is not caught.
            await serviceClient.CloseAsync();
            return response;



        }
        /// <summary>
        /// Sends "PING" with "{}" as payload; with the 5-second defaults, a device that does not
        /// answer in time yields Status 0.
        /// </summary>
        public async Task<CloudToDeviceMethodResult> InvokePingMethod(string uid,
            TimeSpan? connTimeout = null, TimeSpan? responseTimeout = null)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                return null;
            }
            var serviceClient = ServiceClient.CreateFromConnectionString(AppDefines.IothubServiceConnStr);

            CloudToDeviceMethodResult response = null;

            try
            {
                TimeSpan timeoutConnection = TimeSpan.FromSeconds(5);
                TimeSpan timeoutResponse = TimeSpan.FromSeconds(5);

                if (connTimeout.HasValue)
                {
                    timeoutConnection = connTimeout.Value;
                }
                if (responseTimeout.HasValue)
                {
                    timeoutResponse = responseTimeout.Value;
                }


                var methodInvocation = new CloudToDeviceMethod("PING") { ConnectionTimeout = timeoutConnection, ResponseTimeout = timeoutResponse };

                methodInvocation.SetPayloadJson("{}");

                response = await serviceClient.InvokeDeviceMethodAsync(uid, methodInvocation);

                Console.WriteLine("Response status: {0}, payload:", response.Status);
                Console.WriteLine(response.GetPayloadAsJson());


            }
            catch (Exception)
            {

            }

            if (response == null)
            {
                response = new CloudToDeviceMethodResult
                {
                    Status = 0
                };
            }

            await serviceClient.CloseAsync();
            return response;


        }
        /// <summary>
        /// Invokes MethodName on device uid with the caller's JSON; both timeouts default to 5
        /// seconds.
        /// </summary>
        public async Task<CloudToDeviceMethodResult> InvokeGenericMethod(string uid, string MethodName, string JsonStringPayload = "",
           TimeSpan? connTimeout = null, TimeSpan? responseTimeout = null)
        {
            if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(MethodName))
            {
                return null;
            }
            var serviceClient = ServiceClient.CreateFromConnectionString(AppDefines.IothubServiceConnStr);

            CloudToDeviceMethodResult response = null;

            try
            {
                TimeSpan timeoutConnection = TimeSpan.FromSeconds(5);
                TimeSpan timeoutResponse = TimeSpan.FromSeconds(5);

                if (connTimeout.HasValue)
                {
                    timeoutConnection = connTimeout.Value;
                }
                if (responseTimeout.HasValue)
                {
                    timeoutResponse = responseTimeout.Value;
                }


                var methodInvocation = new CloudToDeviceMethod(MethodName) { ConnectionTimeout = timeoutConnection, ResponseTimeout = timeoutResponse };
                // A null, empty or whitespace payload is sent as "{}"; any other string is passed
                // on as given.
                if (string.IsNullOrWhiteSpace(JsonStringPayload))
                {
                    methodInvocation.SetPayloadJson("{}");
                }
                else
                {
                    methodInvocation.SetPayloadJson(JsonStringPayload);
                }

                response = await serviceClient.InvokeDeviceMethodAsync(uid, methodInvocation);

                Console.WriteLine("Response status: {0}, payload:", response.Status);
                Console.WriteLine(response.GetPayloadAsJson());


            }
            catch (Exception)
            {

            }

            if (response == null)
            {
                response = new CloudToDeviceMethodResult
                {
                    Status = 0
                };
            }

            await serviceClient.CloseAsync();
            return response;


        }
    }


}
