// Stand-in for Xamarin.Auth's accounts and requests: Account, AccountStore (the accounts kept in a
// file in the app's files folder), Request and OAuth2Request (which adds the account's access
// token as the access_token parameter) sent with HttpClient, and their Response.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Android.Content;

namespace Xamarin.Auth
{
	public class Account
	{
		public Account(string username, IDictionary<string, string> properties)
		{
			Username = username;
			Properties = new Dictionary<string, string>(properties);
		}

		public string Username { get; set; }

		public Dictionary<string, string> Properties { get; }
	}

	public abstract class AccountStore
	{
		/// <summary>
		/// Accounts go to a plain JSON file here. Xamarin.Auth's Android store instead keeps them
		/// in a file encrypted with a password-protected keystore.
		/// </summary>
		public static AccountStore Create(Context context) => new FileAccountStore(Path.Combine(context.FilesDir.AbsolutePath, "Xamarin.Auth.Accounts.json"));

		public abstract IEnumerable<Account> FindAccountsForService(string serviceId);

		/// <summary>Saves the account, in place of the service's account of the same user name.</summary>
		public abstract void Save(Account account, string serviceId);

		public abstract void Delete(Account account, string serviceId);
	}

	sealed class FileAccountStore : AccountStore
	{
		public sealed record Entry(string Service, string Username, Dictionary<string, string> Properties);

		static readonly object gate = new object();
		readonly string file;

		public FileAccountStore(string file) { this.file = file; }

		List<Entry> Load() => File.Exists(file) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(file)) : new List<Entry>();

		void Change(Action<List<Entry>> change)
		{
			lock (gate)
			{
				var entries = Load();
				change(entries);
				File.WriteAllText(file, JsonSerializer.Serialize(entries));
			}
		}

		public override IEnumerable<Account> FindAccountsForService(string serviceId)
		{
			lock (gate)
				return Load().Where(e => e.Service == serviceId).Select(e => new Account(e.Username, e.Properties)).ToList();
		}

		public override void Save(Account account, string serviceId) => Change(entries =>
		{
			entries.RemoveAll(e => e.Service == serviceId && e.Username == account.Username);
			entries.Add(new Entry(serviceId, account.Username, account.Properties));
		});

		public override void Delete(Account account, string serviceId) =>
			Change(entries => entries.RemoveAll(e => e.Service == serviceId && e.Username == account.Username));
	}

	public class Request
	{
		static readonly HttpClient http = new HttpClient();
		readonly string method;
		readonly Uri url;
		readonly IDictionary<string, string> parameters;
		HttpRequestMessage prepared;

		public Request(string method, Uri url, IDictionary<string, string> parameters = null, Account account = null)
		{
			this.method = method;
			this.url = url;
			this.parameters = parameters ?? new Dictionary<string, string>();
			Account = account;
		}

		public virtual Account Account { get; set; }

		internal static Dictionary<string, string> ParseQuery(string query) =>
			query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
				.ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");

		/// <summary>The URL with the parameters of a GET added to its query.</summary>
		protected virtual Uri GetPreparedUrl()
		{
			if (method != "GET" || parameters.Count == 0)
				return url;
			var query = ParseQuery(url.Query);
			foreach (var kv in parameters)
				query[kv.Key] = kv.Value;
			return new UriBuilder(url) { Query = string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value))) }.Uri;
		}

		/// <summary>The request that GetResponseAsync sends, made once, so callers may add to it first.</summary>
		protected virtual HttpRequestMessage GetPreparedWebRequest()
		{
			if (prepared == null)
			{
				prepared = new HttpRequestMessage(new HttpMethod(method), GetPreparedUrl());
				if (method != "GET" && parameters.Count > 0)
					prepared.Content = new FormUrlEncodedContent(parameters);
			}
			return prepared;
		}

		public virtual async Task<Response> GetResponseAsync() => new Response(await http.SendAsync(GetPreparedWebRequest()));
	}

	public class OAuth2Request : Request
	{
		public OAuth2Request(string method, Uri url, IDictionary<string, string> parameters, Account account)
			: base(method, url, parameters, account)
		{
		}

		protected override Uri GetPreparedUrl()
		{
			var url = base.GetPreparedUrl();
			var token = Uri.EscapeDataString(Account.Properties["access_token"]);
			return new UriBuilder(url) { Query = (url.Query.Length > 1 ? url.Query.Substring(1) + "&" : "") + "access_token=" + token }.Uri;
		}
	}

	public class Response
	{
		readonly HttpResponseMessage response;

		internal Response(HttpResponseMessage response) { this.response = response; }

		public virtual HttpStatusCode StatusCode => response.StatusCode;

		public virtual Task<string> GetResponseTextAsync() => response.Content.ReadAsStringAsync();
	}
}
