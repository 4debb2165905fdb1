using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Calralio.AsBuilt
{
    public sealed class DeviceCode
    {
        public string Code;
        public string UserCode;
        public string VerificationUri;
        public int IntervalSeconds;
        public int ExpiresInSeconds;
    }

    /// <summary>
    /// The OAuth Device Flow: no embedded browser, no loopback listener.
    /// https://docs.github.com/apps/oauth-apps/building-oauth-apps/authorizing-oauth-apps#device-flow
    /// </summary>
    public static class DeviceFlow
    {
        public const string Scopes = "repo read:org";

        public static async Task<DeviceCode> StartAsync(string clientId, CancellationToken ct)
        {
            Dictionary<string, object> r = await PostFormAsync("https://github.com/login/device/code",
                new Dictionary<string, string>
                {
                    { "client_id", clientId },
                    { "scope", Scopes }
                }, ct).ConfigureAwait(false);

            string err = Json.Str(r, "error");
            if (!string.IsNullOrEmpty(err))
                throw new PushRefusedException("GitHub refused to start sign-in: "
                    + (Json.Str(r, "error_description") ?? err)
                    + ". Check the OAuth client id and that Device Flow is enabled on the OAuth App.");

            return new DeviceCode
            {
                Code = Json.Str(r, "device_code"),
                UserCode = Json.Str(r, "user_code"),
                VerificationUri = Json.Str(r, "verification_uri") ?? "https://github.com/login/device",
                IntervalSeconds = Math.Max(5, Json.Int(r, "interval", 5)),
                ExpiresInSeconds = Json.Int(r, "expires_in", 900)
            };
        }

        /// <summary>
        /// Blocks until the user approves, until the code expires, or until <paramref name="ct"/> is
        /// cancelled. Yields the access token.
        /// </summary>
        public static async Task<string> WaitForTokenAsync(string clientId, DeviceCode code, CancellationToken ct)
        {
            // Kept locally because slow_down responses raise it for the rest of this wait.
            int interval = code.IntervalSeconds;
            // The deadline is measured from when polling starts, not from when the code was
            // issued.
            DateTime deadline = DateTime.UtcNow.AddSeconds(code.ExpiresInSeconds);

            while (DateTime.UtcNow < deadline)
            {
                // Waits before each poll, including the first, so the request rate never exceeds
                // the interval; cancelling ct ends the wait with an exception.
                await Task.Delay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false);

                Dictionary<string, object> r = await PostFormAsync(
                    "https://github.com/login/oauth/access_token",
                    new Dictionary<string, string>
                    {
                        { "client_id", clientId },
                        { "device_code", code.Code },
                        { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" }
                    }, ct).ConfigureAwait(false);

                string tok = Json.Str(r, "access_token");
                if (!string.IsNullOrEmpty(tok)) return tok;

                string why = Json.Str(r, "error");
                switch (why)
                {
                    case "authorization_pending":
                        break;
                    case "slow_down":
                        // GitHub asked us to back off; the new interval is mandatory, not a hint.
                        interval = Math.Max(interval + 5, Json.Int(r, "interval", interval + 5));
                        break;
                    case "expired_token":
                        throw new PushRefusedException("The sign-in code expired. Start sign-in again.");
                    case "access_denied":
                        throw new PushRefusedException("Sign-in was cancelled on GitHub.");
                    default:
                        throw new PushRefusedException("GitHub sign-in failed: "
                            + (Json.Str(r, "error_description") ?? why ?? "unknown error"));
                }
            }

            // Reached only after the local deadline passes without a token.
            throw new PushRefusedException("The sign-in code expired. Start sign-in again.");
        }

        private static async Task<Dictionary<string, object>> PostFormAsync(string url,
            Dictionary<string, string> form, CancellationToken ct)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                req.Headers.TryAddWithoutValidation("User-Agent", "AsBuilt");
                req.Content = new FormUrlEncodedContent(form);

                using (HttpResponseMessage resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    // The body is parsed whatever the HTTP status, since the OAuth errors used
                    // above arrive in the JSON body.
                    return Json.ReadObject(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
        }

        /// <summary>
        /// Shared across calls; each request is capped at 30 seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }
}
