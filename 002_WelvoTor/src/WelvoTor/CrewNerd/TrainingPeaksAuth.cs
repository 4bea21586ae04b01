/*
 * Connects or disconnects a TrainingPeaks account through an OAuth2 login activity, and uploads a
 * workout file with the saved token. Opening the activity deletes an account that is already
 * saved; otherwise it starts the login UI, and a successful login saves the account with a local
 * timestamp. UploadAsync builds the request body once: the workout text is gzipped, base64-encoded
 * and wrapped in JSON with the filename. It then refreshes the token near expiry and posts the
 * body. A 401 carried as the inner exception triggers one forced refresh and one retry, and every
 * result comes back as a string.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;

using AndroidX.AppCompat.App;

using Newtonsoft.Json.Linq;


using System.IO.Compression;
using System;
using System.IO;
using System.Net;
using Xamarin.Auth;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace WelvoTor.CrewNerd
{
	[Activity(Label = "TrainingPeaks Login", Icon = "@drawable/crewnerdicon", Exported = false)]
	public class TrainingPeaksAuth : AppCompatActivity
	{
		public static readonly string TAG = typeof(TrainingPeaksAuth).Name;
		/// <summary>
		/// Upload, refresh, login and disconnect all read and write the single account saved under
		/// this name.
		/// </summary>
		private const string ServiceName = "TrainingPeaks";
		private const string ClientId = "<TRAININGPEAKS_CLIENT_ID>";
		private const string ClientSecret = "<TRAININGPEAKS_CLIENT_SECRET>";
		/// <summary>
		/// Holds the local save time in DateTime ticks. It is set at login and on each refresh, and
		/// it is the base for the expiry check.
		/// </summary>
		private const string TimestampKey = "timestamp";
		private const string AuthorizeUrl = "https://oauth.trainingpeaks.com/oauth/authorize";
		private const string AccessTokenUrl = "https://oauth.trainingpeaks.com/oauth/token";
		private const string UploadUrl = "https://api.trainingpeaks.com/v1/file";
		private Xamarin.Auth.OAuth2Authenticator authenticator;

		/// <summary>
		/// Returns null when no account is saved; OnCreate relies on that null to start a login.
		/// </summary>
		public static Account GetAccount(Context context)
		{
			return AccountStore.Create(context).FindAccountsForService(ServiceName).FirstOrDefault();
		}

		/// <summary>
		/// Needs a saved account, because a null is not checked. A missing timestamp counts as
		/// expired. Example: saved at 08:00 with expires_in 3600 gives 09:00, minus the margin
		/// 08:55.
		/// </summary>
		public static bool IsTokenExpired(Context context)
		{
			Account account = GetAccount(context);
			if (!account.Properties.ContainsKey(TimestampKey))
				return true;

			DateTime timestamp = new(long.Parse(account.Properties[TimestampKey]));
			double expiresInSeconds = double.Parse(account.Properties["expires_in"]);
			DateTime expirationDate = timestamp + TimeSpan.FromSeconds(expiresInSeconds) - TimeSpan.FromMinutes(5);
			return DateTime.Now > expirationDate;
		}

		/// <summary>
		/// Posts the saved refresh_token as a form. Only a 200 reply replaces the tokens and the
		/// timestamp and saves them; any other status keeps the old values.
		/// </summary>
		private async static Task RefreshTokenAsync(Context context)
		{
			Account account = GetAccount(context);
			System.Text.StringBuilder content = new();
			content.Append("client_id=" + System.Uri.EscapeUriString(ClientId) + "&");
			content.Append("client_secret=" + System.Uri.EscapeUriString(ClientSecret) + "&");
			content.Append("grant_type=refresh_token&");
			content.Append("refresh_token=" + System.Uri.EscapeDataString(account.Properties["refresh_token"]));

			byte[] postBytes = new System.Text.ASCIIEncoding().GetBytes(content.ToString());
			var request = System.Net.WebRequest.CreateHttp(AccessTokenUrl);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			// ContentLength must equal the number of bytes written to the request stream.
			request.ContentLength = postBytes.Length;
			using (Stream requestStream = await request.GetRequestStreamAsync())
				await requestStream.WriteAsync(postBytes, 0, postBytes.Length);

			using var webResponse = await request.GetResponseAsync();
			var response = webResponse as System.Net.HttpWebResponse;
			if (response.StatusCode == System.Net.HttpStatusCode.OK)
			{
				using Stream responseStream = response.GetResponseStream();
				using MemoryStream responseBytes = new();
				await responseStream.CopyToAsync(responseBytes);

				JObject dict = JObject.Parse(System.Text.Encoding.Default.GetString(responseBytes.ToArray()));
				account.Properties["access_token"] = dict.Value<string>("access_token");
				account.Properties["expires_in"] = dict.Value<string>("expires_in");
				account.Properties["refresh_token"] = dict.Value<string>("refresh_token");
				// The new timestamp makes the next expiry check measure from this refresh.
				account.Properties[TimestampKey] = System.DateTime.Now.Ticks.ToString();
				AccountStore.Create(context).Save(account, ServiceName);
			}
		}

		/// <summary>
		/// The body is built before the loop, so a retry sends the same bytes. Nothing is polled
		/// afterwards: a 200 from the post ends the upload.
		/// </summary>
		public async static Task<string> UploadAsync(Context context, string pwx, string filename)
		{
			byte[] rawBody = PrepareBody(pwx, filename);
			bool retrying = false;
			string result;
			while (true)
			{
				try
				{
					// On the retry pass the refresh is forced, because the server has already
					// rejected the current token.
					if (IsTokenExpired(context) || retrying)
						await RefreshTokenAsync(context);
					await DoUploadAsync(account: GetAccount(context), body: rawBody);
					result = "OK";
				}
				catch (System.Exception ex)
				{
					// Only the first 401 leads to a retry; any later failure becomes the returned
					// message.
					if (IsUnauthorizedError(ex) && !retrying)
					{
						retrying = true;
						continue;
					}
					result = GetErrorString(ex);
				}
				break;
			}
			return result;
		}

		/// <summary>
		/// Detects a 401 only when it arrives as a WebException in InnerException.
		/// </summary>
		private static bool IsUnauthorizedError(System.Exception ex)
		{
			bool isUnauthorized = false;
			if (ex.InnerException != null)
			{
				if (ex.InnerException is System.Net.WebException webException)
				{
					if (webException.Response is System.Net.HttpWebResponse httpResponse)
					{
						if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
						{
							isUnauthorized = true;
						}
					}
				}
			}
			return isUnauthorized;
		}

		/// <summary>
		/// Uses the inner exception's message when there is one, otherwise the outer message.
		/// </summary>
		private static string GetErrorString(System.Exception ex)
		{
			if (ex.InnerException != null)
				return ex.InnerException.Message;
			else
				return ex.Message;
		}

		/// <summary>
		/// Encodes the text as UTF-8, gzips it, base64-encodes the result and places it in the Data
		/// field, with the filename in the Filename field.
		/// </summary>
		static byte[] PrepareBody(string pwx, string filename)
		{
			byte[] pwxBytes = new System.Text.UTF8Encoding().GetBytes(pwx);
			using var compressedStream = new System.IO.MemoryStream();
			var gzipStream = new GZipStream(compressedStream, CompressionMode.Compress);
			gzipStream.Write(pwxBytes, 0, pwxBytes.Length);
			// Closing the gzip stream writes its final block and trailer into compressedStream.
			// ToArray must come after this, or the data would be cut short; MemoryStream.ToArray
			// still works once the stream is closed.
			gzipStream.Close();
			var bodyBytes = compressedStream.ToArray();
			var bodyText = string.Format("{{ \"UploadClient\": \"CrewNerd\", \"Filename\": \"{0}\", \"Data\": \"{1}\" }}",
				filename,
				Convert.ToBase64String(bodyBytes));
			return System.Text.Encoding.Default.GetBytes(bodyText);
		}

		/// <summary>
		/// Only a 200 counts as success here. Any other status throws, and UploadAsync turns that
		/// into its result string.
		/// </summary>
		private async static Task DoUploadAsync(Account account, byte[] body)
		{
			TrainingPeaksRequest request = new(method: "POST", url: new(UploadUrl), parameters: null, account: account);
			request.SetBody(body);
			var webResult = await request.GetResponseAsync();
			var responseText = await webResult.GetResponseTextAsync();
			Log.Info(TAG, $"DoUploadAsync: status={webResult.StatusCode}, response body = '{responseText}'");
			if (webResult.StatusCode != System.Net.HttpStatusCode.OK)
				throw new System.Exception($"Upload failed with status={webResult.StatusCode}, response='{responseText}'");
		}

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

		/// <summary>
		/// Works as a toggle: a saved account is deleted and a dialog is shown; without one, the
		/// login starts.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			if (Model.Instance.Settings.HideStatus)
				Window.SetFlags(flags: Android.Views.WindowManagerFlags.Fullscreen, mask: Android.Views.WindowManagerFlags.Fullscreen);
			var account = GetAccount(this);
			if (account != null)
			{
				AccountStore.Create(this).Delete(account, ServiceName);
				_ = new AndroidX.AppCompat.App.AlertDialog.Builder(this)
					.SetTitle("Disconnect Succeeded")
					.SetMessage($"CrewNerd is now disconnected from your TrainingPeaks account.")
					.SetPositiveButton("Dismiss", (s, a) => { Finish(); })
					.Show();
				// Returning here keeps a disconnect from also launching a login.
				return;
			}
			// ShowErrors is not set here, so the library's default error handling applies.
			authenticator = new OAuth2Authenticator(
					ClientId,
					ClientSecret,
					"file:write",
					authorizeUrl: new Uri(AuthorizeUrl),
					redirectUrl: new Uri("https://welvotor.example"),
					accessTokenUrl: new Uri(AccessTokenUrl),
					getUsernameAsync: null,
					isUsingNativeUI: false)
			{
				AllowCancel = true,
				Title = "TrainingPeaks Login"
			};

			authenticator.Completed += AuthenticatorCompleted;
			authenticator.Error += AuthenticatorError;

			// The login UI is its own activity, and its outcome arrives only through the handlers
			// attached above.
			StartActivity(authenticator.GetUI(this));
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
		}


		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			// Xamarin.Essentials receives the permission results before the base class.
			Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		/// <summary>
		/// Every login error closes the activity; no error message is ignored.
		/// </summary>
		private void AuthenticatorError(object sender, AuthenticatorErrorEventArgs e)
		{
			Finish();
		}

		private void AuthenticatorCompleted(object sender, AuthenticatorCompletedEventArgs e)
		{
			if (e.IsAuthenticated && e.Account != null)
			{
				// The timestamp gives the expiry check its start. The dialog is skipped if the
				// activity is already finishing.
				e.Account.Properties.Add(TimestampKey, System.DateTime.Now.Ticks.ToString());
				AccountStore.Create(this).Save(e.Account, ServiceName);
				if (!IsFinishing)
				{
					_ = new AndroidX.AppCompat.App.AlertDialog.Builder(this)
										.SetTitle("Login Suceeded")
										.SetMessage($"You may now upload your workouts to TrainingPeaks using the share icon on the workout detail page.")
										.SetPositiveButton("Dismiss", (s, a) => { Finish(); })
										.Show();
				}
			}
			else
			{
				// A cancelled or failed login closes the activity and saves nothing.
				Finish();
			}
		}
	}
}
