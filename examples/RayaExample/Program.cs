/*
 * Console sample that drives the core in the same order as the add-in. It handles a logout
 * shortcut first, then runs a reachability probe and a device-code sign-in when no token is
 * stored. It then refreshes the token, makes one optional panel API call and runs an update check.
 * Exit code 1 means the service was unreachable or sign-in failed. A refused endpoint or an
 * ApiException is only printed, and the run still ends with 0.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using TalmeNex.Raya.Core;
using TalmeNex.Raya.Core.Api;
using TalmeNex.Raya.Core.Auth;

namespace RayaExample
{
    /// <summary>
    /// Uses the core the way the Revit add-in does: probe, sign in, one panel request, update check.
    /// Usage: RayaExample [endpoint [bodyJson [method]]] | logout
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "logout")
            {
                await DeviceCodeAuth.LogoutAsync();
                Console.WriteLine("Logged out.");
                return 0;
            }

            // A saved language wins; otherwise the UI culture's two-letter code is resolved, and
            // the result picks the offline page's wording.
            string lang = LanguageStore.Load() ?? RayaLanguage.Resolve(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            RayaHttp.SetUserAgent("Raya-Example/1.0.4");

            if (!await RayaHttp.ReachableAsync(3))
            {
                Console.WriteLine("Service unreachable: " + RayaHttp.LastProbeError);
                Console.WriteLine(OfflineSplash.Html(lang));
                return 1;
            }

            if (!DeviceCodeAuth.IsLoggedIn)
            {
                Console.WriteLine("Signing in...");
                if (!await DeviceCodeAuth.LoginAsync(Environment.MachineName + " (Example)"))
                {
                    Console.WriteLine("Sign-in failed or expired.");
                    return 1;
                }
            }
            // Runs after both a fresh sign-in and an existing one, so a stored token close to
            // expiry is renewed before the panel call.
            await DeviceCodeAuth.RefreshIfNeededAsync();
            Console.WriteLine("Signed in.");

            if (args.Length > 0)
            {
                string endpoint = args[0];
                // With only an endpoint given, the body defaults to an empty JSON object and the
                // method to POST.
                string body = args.Length > 1 ? args[1] : "{}";
                string method = args.Length > 2 ? args[2] : "POST";
                // Checked here so a disallowed endpoint is reported without sending anything.
                if (!RayaConfig.IsAllowedEndpoint(endpoint))
                    Console.WriteLine("Invalid endpoint");
                else
                {
                    try { Console.WriteLine(await ApiProxy.ExecuteAsync(endpoint, body, method, DeviceCodeAuth.CurrentToken, CancellationToken.None)); }
                    catch (ApiException e) { Console.WriteLine("Error " + e.StatusCode + ": " + e.Message); }
                }
            }

            // Runs whether or not a panel call was made; null means nothing is offered, for
            // example when the version was skipped or was already offered today.
            var update = await RayaUpdate.CheckAsync("revit", "1.0.4");
            if (update != null)
                Console.WriteLine("Update offered: " + update.Version + " (" + update.DownloadUrl + ", " + update.FileSizeBytes + " bytes): " + update.ReleaseNotes);
            return 0;
        }
    }
}
