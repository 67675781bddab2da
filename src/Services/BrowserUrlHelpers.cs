/*
 * Opens URIs in a browser through Xamarin.Essentials in three styles: the platform's preferred
 * in-app browser, the same browser with toolbar and control colours taken from app resources, and
 * an external browser. OpenExternalBrowser chains them. It tries the external browser first, falls
 * back to the plain in-app one and then the styled one whenever the previous attempt throws, and
 * ignores a final failure.
 */
using System;
using System.Threading.Tasks;
using EvleVia.Helpers;
using Xamarin.Essentials;
using Browser = Xamarin.Essentials.Browser;

namespace EvleVia.Services
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Stili di denominazione", Justification = "<In attesa>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822:Metodi contrassegnabili come statici", Justification = "<In attesa>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored", Justification = "<In attesa>")]
    public static class BrowserUrlHelpers
    {

        public static async Task OpenBrowser(Uri uri)
        {
            await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
        }

        public static async Task OpenBrowserCustom(Uri uri)
        {
            // Each colour resource is unboxed as Xamarin.Forms.Color and then converted to
            // System.Drawing.Color. A null or non-Color value makes this throw before the browser
            // opens.
            await Browser.OpenAsync(uri, new BrowserLaunchOptions
            {
                LaunchMode = BrowserLaunchMode.SystemPreferred,
                TitleMode = BrowserTitleMode.Show,
                PreferredToolbarColor = (System.Drawing.Color)(Xamarin.Forms.Color)ResourcesHelpers.GetResourceValue("PageBackgroundColor"),
                PreferredControlColor = (System.Drawing.Color)(Xamarin.Forms.Color)ResourcesHelpers.GetResourceValue("TitleColor")


            });
        }


        public static async Task OpenExternalBrowser(Uri uri)
        {
            try
            {
                await Browser.OpenAsync(uri, BrowserLaunchMode.External);
            }
            catch (Exception)
            {
                try
                {
                    await OpenBrowser(uri);

                }
                catch (Exception)
                {
                    try
                    {
                        // Last fallback; its exception is dropped, so the caller cannot tell that
                        // the URI was never opened.
                        await OpenBrowserCustom(uri);
                    }
                    catch (Exception)
                    {

                        //ignore

                    }
                }
            }


        }







    }
}
