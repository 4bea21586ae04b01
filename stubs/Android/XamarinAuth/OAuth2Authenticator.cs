// Stand-in for Xamarin.Auth's OAuth 2 sign-in: the authenticator with its Completed and Error
// events, and its login screen. The screen shows the authorize URL with Allow and Cancel; Allow
// asks the authorize URL for a code (the services send it back to the redirect URL) and exchanges
// it at the token URL, so Completed carries the token response as the account's properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Widget;

namespace Xamarin.Auth
{
	public delegate Task<string> GetUsernameAsyncFunc(IDictionary<string, string> accountProperties);

	public class AuthenticatorCompletedEventArgs : EventArgs
	{
		public AuthenticatorCompletedEventArgs(Account account) { Account = account; }

		public Account Account { get; }

		public bool IsAuthenticated => Account != null;
	}

	public class AuthenticatorErrorEventArgs : EventArgs
	{
		public AuthenticatorErrorEventArgs(string message) { Message = message; }

		public string Message { get; }
	}

	public static class WebViewConfiguration
	{
		public static class Android
		{
			public static string UserAgent { get; set; }
		}
	}

	public abstract class Authenticator
	{
		public string Title { get; set; }

		public bool AllowCancel { get; set; } = true;

		public bool ShowErrors { get; set; } = true;

		public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

		public event EventHandler<AuthenticatorErrorEventArgs> Error;

		/// <summary>The intent that starts the login screen for this authenticator.</summary>
		public Intent GetUI(Context context)
		{
			WebAuthenticatorActivity.starting = this;
			return new Intent(context, typeof(WebAuthenticatorActivity));
		}

		public Intent AuthenticationUIPlatformSpecificEmbeddedBrowser(Context context) => GetUI(context);

		internal abstract string AuthorizeUrlShown { get; }

		internal abstract Task<Account> SignInAsync();

		internal void OnSucceeded(Account account) => Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(account));

		internal void OnCancelled() => Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(null));

		internal void OnError(string message) => Error?.Invoke(this, new AuthenticatorErrorEventArgs(message));
	}

	sealed class AuthException : Exception
	{
		public AuthException(string message) : base(message) { }
	}

	public class OAuth2Authenticator : Authenticator
	{
		readonly string clientId, clientSecret, scope;
		readonly Uri authorizeUrl, redirectUrl, accessTokenUrl;
		readonly GetUsernameAsyncFunc getUsernameAsync;
		readonly string state = Guid.NewGuid().ToString("N");
		Dictionary<string, string> requestParameters;

		/// <summary>
		/// isUsingNativeUI is ignored, so the same login screen is always used; in Xamarin.Auth it
		/// chooses the system browser over the embedded one.
		/// </summary>
		public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl,
			GetUsernameAsyncFunc getUsernameAsync = null, bool isUsingNativeUI = false)
		{
			this.clientId = clientId;
			this.clientSecret = clientSecret;
			this.scope = scope;
			this.authorizeUrl = authorizeUrl;
			this.redirectUrl = redirectUrl;
			this.accessTokenUrl = accessTokenUrl;
			this.getUsernameAsync = getUsernameAsync;
		}

		/// <summary>The authorize URL's query: the client, redirect, code flow, scope and state, then the custom ones.</summary>
		public Dictionary<string, string> CreateRequestQueryParameters(IDictionary<string, string> custom_query_parameters = null)
		{
			var query = new Dictionary<string, string>
			{
				["client_id"] = clientId,
				["redirect_uri"] = redirectUrl.AbsoluteUri,
				["response_type"] = "code",
				["scope"] = scope,
				["state"] = state,
			};
			foreach (var kv in custom_query_parameters ?? new Dictionary<string, string>())
				query[kv.Key] = kv.Value;
			return requestParameters = query;
		}

		internal override string AuthorizeUrlShown => authorizeUrl.AbsoluteUri + "?" +
			string.Join("&", (requestParameters ?? CreateRequestQueryParameters()).Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));

		internal override async Task<Account> SignInAsync()
		{
			using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
			using var page = await http.GetAsync(AuthorizeUrlShown);
			var back = page.Headers.Location;
			if (back == null || !back.AbsoluteUri.StartsWith(redirectUrl.AbsoluteUri))
				throw new AuthException($"The authorize page did not return to {redirectUrl} ({(int)page.StatusCode})");
			var answer = Request.ParseQuery(back.Query);
			if (answer.TryGetValue("error", out var error))
				throw new AuthException("Error authenticating: " + error);
			if (answer.GetValueOrDefault("state") != state)
				throw new AuthException("Invalid state from server. Possible forgery!");
			var form = new Dictionary<string, string>
			{
				["grant_type"] = "authorization_code",
				["code"] = answer.GetValueOrDefault("code"),
				["redirect_uri"] = redirectUrl.AbsoluteUri,
				["client_id"] = clientId,
			};
			if (clientSecret != null)
				form["client_secret"] = clientSecret;
			using var reply = await http.PostAsync(accessTokenUrl, new FormUrlEncodedContent(form));
			var data = JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.EnumerateObject()
				.ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText());
			if (data.TryGetValue("error", out error))
				throw new AuthException("Error authenticating: " + error);
			if (!data.ContainsKey("access_token"))
				throw new AuthException("Expected access_token in access token response, but did not receive one.");
			return new Account(getUsernameAsync == null ? "" : await getUsernameAsync(data), data);
		}
	}

	/// <summary>
	/// The login screen: the title, the authorize URL, and Allow and Cancel buttons. Allow signs in
	/// through the services; the back key cancels as Cancel does.
	/// </summary>
	[Activity(Label = "Sign in")]
	public class WebAuthenticatorActivity : Activity
	{
		internal static Authenticator starting;
		Authenticator authenticator;
		Button allow;
		TextView status;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			authenticator = starting;
			var page = new LinearLayout(this);
			page.Add(new TextView(this) { Text = authenticator.Title });
			page.Add(new TextView(this) { Text = authenticator.AuthorizeUrlShown });
			page.Add(allow = new Button(this) { Text = "Allow" });
			allow.Click += (s, e) => Allow();
			if (authenticator.AllowCancel)
			{
				var cancel = new Button(this) { Text = "Cancel" };
				cancel.Click += (s, e) => OnBackPressed();
				page.Add(cancel);
			}
			page.Add(status = new TextView(this));
			SetContentView(page);
		}

		public override void OnBackPressed()
		{
			if (!authenticator.AllowCancel)
				return;
			Finish();
			authenticator.OnCancelled();
		}

		async void Allow()
		{
			allow.Enabled = false;
			Account account;
			try
			{
				account = await authenticator.SignInAsync();
			}
			catch (Exception e) when (e is AuthException || e is HttpRequestException || e is JsonException)
			{
				// The screen stays, so the user may try again or cancel.
				allow.Enabled = true;
				// The error goes into the status line under the buttons; Xamarin.Auth shows it in
				// a dialog.
				if (authenticator.ShowErrors)
					status.Text = "Authentication Error: " + e.Message;
				authenticator.OnError(e.Message);
				return;
			}
			Finish();
			authenticator.OnSucceeded(account);
		}
	}
}
