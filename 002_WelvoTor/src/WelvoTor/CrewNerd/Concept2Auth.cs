/*
 * Handles the logbook account: an OAuth2 login screen, token expiry checks and refresh, and bulk
 * upload of workout results. The account, with its access token, refresh token, expires_in and a
 * creation timestamp, sits in the Xamarin.Auth AccountStore under one service name, and every
 * static method reads it back from there rather than holding it. UploadAsync checks expiry,
 * refreshes when needed, posts through DoUploadAsync and reads the per-result status array back
 * into a summary. On a 401 it refreshes once and retries. Opening the activity is a toggle: with
 * an account stored it disconnects, otherwise it runs the login flow and saves the new account
 * with a timestamp.
 */
using Android.App;
using Android.Util;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using Android.OS;
using Xamarin.Auth;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using System;
using System.Text;
using System.Net;
using Android.Content;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// Activity that either deletes the stored account or shows the OAuth2 login UI, chosen each
    /// time it is created.
    /// </summary>
    [Activity(Label = "Concept2 Logbook Login", Icon = "@drawable/crewnerdicon")]
    public class Concept2Auth : AppCompatActivity
    {
        public static readonly string TAG = typeof(Concept2Auth).Name;

        /// <summary>
        /// Store key for every lookup, save and delete, so all methods here work on the same
        /// account entry.
        /// </summary>
        private const string ServiceName = "Concept2Logbook";
        private const string ClientId = "YOUR_CONCEPT2_CLIENT_ID";
        private const string ClientSecret = "YOUR_CONCEPT2_CLIENT_SECRET";
        /// <summary>
        /// Account property holding the creation or refresh time as a DateTime tick count in string
        /// form. It is written on login and refresh and read by IsTokenExpired.
        /// </summary>
        private const string TimestampKey = "timestamp";

        private const string AuthorizeUrlDev = @"https://log-dev.concept2.com/oauth/authorize";
        private const string AccessTokenUrlDev = @"https://log-dev.concept2.com/oauth/access_token";
        private const string UploadUrlDev = "https://log-dev.concept2.com/api/users/me/results/bulk";

        private const string AuthorizeUrlProd = @"https://log.concept2.com/oauth/authorize";
        private const string AccessTokenUrlProd = @"https://log.concept2.com/oauth/access_token";
        private const string UploadUrlProd = "https://log.concept2.com/api/users/me/results/bulk";

        private OAuth2Authenticator authenticator;

        /// <summary>
        /// Read from settings on every access, so changing UseDevCloud switches the login, token
        /// and upload endpoints for later calls without restarting.
        /// </summary>
        private static string AuthorizeUrl =>
            Model.Instance.Settings.UseDevCloud ? AuthorizeUrlDev : AuthorizeUrlProd;

        private static string AccessTokenUrl =>
            Model.Instance.Settings.UseDevCloud ? AccessTokenUrlDev : AccessTokenUrlProd;

        private static string UploadUrl =>
            Model.Instance.Settings.UseDevCloud ? UploadUrlDev : UploadUrlProd;

        /// <summary>
        /// Returns the first account stored under ServiceName, or null when there is none; OnCreate
        /// uses the null case to choose login over disconnect.
        /// </summary>
        public static Account GetAccount(Context context)
        {
            return AccountStore.Create(context).FindAccountsForService(ServiceName).FirstOrDefault();
        }

        public static bool IsTokenExpired(Context context)
        {
            var account = GetAccount(context);
            // A missing timestamp counts as expired, so the caller refreshes before using the
            // token.
            if (!account.Properties.ContainsKey(TimestampKey))
            {
                return true;
            }

            // Check to see if the token expires in 1 minute or less
            var dtCreated = new DateTime(long.Parse(account.Properties[TimestampKey]));
            // Expiry is pulled one minute earlier to leave a margin. Example: expires_in "3600"
            // gives creation + 3600 s − 60 s, so the token counts as expired from 59 minutes after
            // it was issued.
            var dtExpired = dtCreated + TimeSpan.FromSeconds(double.Parse(account.Properties["expires_in"])) - TimeSpan.FromMinutes(1);
            return DateTime.Now > dtExpired;
        }

        /// <summary>
        /// Posts a form-encoded refresh_token grant to the token endpoint for the stored account.
        /// On 200 it overwrites the access token, expiry and refresh token, resets the timestamp
        /// and saves the account. Otherwise the stored account is left unchanged, and any exception
        /// flows up to UploadAsync's catch.
        /// </summary>
        private static async Task RefreshTokenAsync(Context context)
        {
            var account = GetAccount(context);

            var requestBody = new StringBuilder();
            requestBody.Append("client_id=" + Uri.EscapeUriString(ClientId) + "&");
            requestBody.Append("client_secret=" + Uri.EscapeUriString(ClientSecret) + "&");
            requestBody.Append("grant_type=refresh_token&scope=results:write&");
            // Reads the stored refresh token, so the account must already hold one from login or
            // an earlier refresh.
            requestBody.Append("refresh_token=" + Uri.EscapeDataString(account.Properties[@"refresh_token"]));

            var encoding = new ASCIIEncoding();
            byte[] postBytes = encoding.GetBytes(requestBody.ToString());

            var request = WebRequest.CreateHttp(AccessTokenUrl);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // ASCII encoding yields one byte per character, so the byte array length is the exact
            // Content-Length.
            request.ContentLength = postBytes.Length;
            using (var requestStream = await request.GetRequestStreamAsync())
            {
                await requestStream.WriteAsync(postBytes, 0, postBytes.Length);
            }

            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        var responseBytes = new System.IO.MemoryStream();
                        await responseStream.CopyToAsync(responseBytes);
                        var payload = JObject.Parse(Encoding.Default.GetString(responseBytes.ToArray()));
                        account.Properties[@"access_token"] = payload.Value<string>("access_token");
                        account.Properties[@"expires_in"] = payload.Value<string>("expires_in");
                        account.Properties[@"refresh_token"] = payload.Value<string>("refresh_token");
                        // Resets the timestamp to now so IsTokenExpired measures the new
                        // expires_in from the refresh, not from the first login.
                        account.Properties[TimestampKey] = DateTime.Now.Ticks.ToString();
                        AccountStore.Create(context).Save(account, ServiceName);
                    }
                }
            }
        }

        /// <summary>
        /// Uploads a JSON array of workouts and returns text for the user: "OK", a success/failure
        /// summary, or an error message. Errors raised inside the loop are returned as strings
        /// rather than thrown. The body is encoded once before the loop, so a retry resends the
        /// same bytes.
        /// </summary>
        public static async Task<string> UploadAsync(AppCompatActivity host, Context context, JArray workouts)
        {
            var requestEncoding = new UTF8Encoding();
            var rawBody = requestEncoding.GetBytes(workouts.ToString());

            // Allows a single forced refresh. The first 401 sets the flag and loops, refreshing
            // the token even if it looks unexpired. A second 401 falls through to the error
            // message.
            bool retrying = false;
            while (true)
            {
                try
                {
                    if (IsTokenExpired(context) || retrying)
                    {
                        // Refresh the access token
                        await RefreshTokenAsync(context);
                    }

                    // Get the account with the new token
                    var account = GetAccount(context);

                    // Do the upload
                    var responseText = await DoUploadAsync(host, account, rawBody);
                    var successfulResults = 0;
                    var failedResults = 0;
                    var messages = new List<string>();
                    // The response must be a JSON array with one object per submitted result;
                    // status_code 201 counts as created.
                    foreach (var entry in JArray.Parse(responseText))
                    {
                        if (entry is JObject item && item.ContainsKey("status_code"))
                        {
                            var statusCode = item.Value<int>("status_code");
                            if (statusCode == 201)
                            {
                                successfulResults++;
                            }
                            else
                            {
                                failedResults++;
                                messages.Add($"({statusCode}): {item.Value<string>("message")}");
                            }
                        }
                        else
                        {
                            // Unexpected response format
                            Log.Error(TAG, "Unexpected response format - missing status_code");
                            // Malformed entries are counted as failed but add no message line, so
                            // the failure count can exceed the listed messages.
                            failedResults++;
                        }
                    }

                    // Example: 2 successes and 1 failure with code 409 give "2 results uploaded
                    // successfully", then "1 result failed to upload:", then "(409): " followed by
                    // the server message, separated by CRLF.
                    if (failedResults > 0)
                    {
                        var response = string.Empty;
                        if (successfulResults > 0)
                        {
                            response = string.Format("{0} result{1} uploaded successfully\r\n", successfulResults, successfulResults > 1 ? "s" : "");
                        }

                        response += string.Format("{0} result{1} failed to upload:\r\n", failedResults, failedResults > 1 ? "s" : "");
                        response += string.Join("\r\n", messages);
                        return response;
                    }

                    // Also returned for an empty response array, since no entry means no failure.
                    return "OK";
                }
                catch (Exception ex)
                {
                    // Only the first unauthorized error triggers a retry.
                    if (IsUnauthorizedError(ex) && !retrying)
                    {
                        retrying = true;
                        continue;
                    }

                    return GetErrorString(ex);
                }
            }
        }

        /// <summary>
        /// Only looks at the inner exception: it must be a WebException carrying an HttpWebResponse
        /// with status 401. The exception DoUploadAsync throws itself has no inner exception, so it
        /// never counts as unauthorized.
        /// </summary>
        private static bool IsUnauthorizedError(Exception ex)
        {
            var retVal = false;
            if (ex.InnerException != null)
            {
                if (ex.InnerException is WebException webException)
                {
                    if (webException.Response is HttpWebResponse webResponse)
                    {
                        if (webResponse.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            retVal = true;
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Prefers the inner exception's message, since wrapped exceptions carry the more specific
        /// cause there.
        /// </summary>
        private static string GetErrorString(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return ex.InnerException.Message;
            }

            return ex.Message;
        }

        /// <summary>
        /// Sends the encoded body as a POST to the upload URL with the account. Any status other
        /// than 200 is thrown as a plain Exception holding the status and body text, which
        /// UploadAsync returns as its error string.
        /// </summary>
        private static async Task<string> DoUploadAsync(AppCompatActivity host, Account account, byte[] body)
        {
            var request = new Concept2Request(host, "POST", new Uri(UploadUrl), null, account);
            request.SetBody(body);

            var response = await request.GetResponseAsync();
            var responseText = await response.GetResponseTextAsync();
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception($"Upload failed with status={response.StatusCode}, response='{responseText}'");
            }

            return responseText;
        }

        /// <summary>
        /// Both up-navigation paths just close the activity.
        /// </summary>
        public override bool OnSupportNavigateUp()
        {
            Finish();
            return true;
        }

        public override bool OnNavigateUp()
        {
            Finish();
            return true;
        }

        /*
         * On Create
         */
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Hide the status bar if needed
            if (Model.Instance.Settings.HideStatus)
            {
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            // Check to see if the user already has an account
            var account = GetAccount(this);
            // An existing account means the user is connected, so opening this activity deletes it
            // and confirms the disconnect; the dialog's button closes the activity.
            if (account != null)
            {
                AccountStore.Create(this).Delete(account, ServiceName);
                new AndroidX.AppCompat.App.AlertDialog.Builder(this)
                    .SetTitle("Disconnect Succeeded")
                    .SetMessage("CrewNerd is now disconnected from your Concept2 Logbook account.")
                    .SetPositiveButton("Dismiss", (s, a) => { Finish(); })
                    .Show();
            }
            else
            {
                // Configure the OAuth2 authentication
                authenticator = new OAuth2Authenticator(
                    ClientId, ClientSecret, @"results:write",
                    new Uri(AuthorizeUrl), new Uri(@"https://rowingapp.example/auth/"), new Uri(AccessTokenUrl))
                {
                    AllowCancel = true,
                    Title = "Concept2 Logbook Login",
                };

                // Adds response_type=code to the authorize request, asking for the
                // authorization-code flow.
                authenticator.CreateRequestQueryParameters(new Dictionary<string, string>
                {
                    { @"response_type", @"code" }
                });

                // Handlers are attached before the login UI starts, so results and errors reach
                // this activity.
                authenticator.Completed += AuthenticatorCompleted;
                authenticator.Error += AuthenticatorError;

                // Show login screen
                StartActivity(authenticator.GetUI(this));

                // Show back button
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            }
        }

        /// <summary>
        /// Passes permission results to Xamarin.Essentials as well as to the base class.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /*
         * On error return, close the activity unless the access token was simply missing from the response.
         */
        private void AuthenticatorError(object sender, AuthenticatorErrorEventArgs e)
        {
            // Every error closes the activity except one whose message is exactly this
            // missing-access-token text; in that case the activity stays open.
            if (e.Message != "Expected access_token in access token response, but did not receive one.")
            {
                Finish();
            }
        }

        /*
         * When authentication completes, close the activity and return to the main activity.
         */
        private void AuthenticatorCompleted(object sender, AuthenticatorCompletedEventArgs e)
        {
            // A timestamp is stored with the new account so IsTokenExpired can measure expires_in
            // from the login.
            if (e.IsAuthenticated && e.Account != null)
            {
                e.Account.Properties.Add(TimestampKey, DateTime.Now.Ticks.ToString());
                AccountStore.Create(this).Save(e.Account, ServiceName);

                // The success dialog is shown only if the activity is not already closing.
                if (!IsFinishing)
                {
                    new AndroidX.AppCompat.App.AlertDialog.Builder(this)
                        .SetTitle("Login Suceeded")
                        .SetMessage(@"You may now upload your workouts to the Concept2 Logbook using the share icon on the workout detail page.")
                        .SetPositiveButton("Dismiss", (s, a) => { Finish(); })
                        .Show();
                }
            }
            else
            {
                // A cancelled or failed login closes the activity without saving anything.
                Finish();
            }
        }
    }
}
