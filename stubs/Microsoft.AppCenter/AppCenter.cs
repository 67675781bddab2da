// Stand-in for the Microsoft.AppCenter packages (AppCenter, Analytics, Crashes): nothing is sent;
// tracked errors and events are printed to stderr ("[appcenter] error: ..."), so failures the app
// swallows stay visible.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>Nothing to start: there is no service to send to.</summary>
        public static void Start(string appSecret, params Type[] services)
        {
        }

        internal static string Describe(IDictionary<string, string> properties)
        {
            return properties == null || properties.Count == 0
                ? ""
                : " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Console.Error.WriteLine($"[appcenter] event: {name}{AppCenter.Describe(properties)}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>A file attached to a tracked error.</summary>
    public class ErrorAttachmentLog
    {
    }

    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null,
            params ErrorAttachmentLog[] attachments)
        {
            Console.Error.WriteLine($"[appcenter] error: {exception}{AppCenter.Describe(properties)}");
        }
    }
}
