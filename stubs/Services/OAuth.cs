// Stands in for the OAuth 2 authorization servers of the Concept2 logbook, Strava and
// TrainingPeaks: authorization codes, access tokens with an expiry, and refresh tokens, kept in
// grants.json in the service's folder so that they outlive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Services
{
	sealed class OAuth
	{
		public const int Lifetime = 3600;

		public sealed class Grant
		{
			public string Kind { get; set; }
			public string Client { get; set; }
			public string Scope { get; set; }
			public string Redirect { get; set; }
			public DateTime Expires { get; set; }
		}

		readonly string file;
		readonly Dictionary<string, Grant> grants;

		public OAuth(string folder)
		{
			Directory.CreateDirectory(folder);
			file = Path.Combine(folder, "grants.json");
			grants = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, Grant>>(File.ReadAllText(file)) : new Dictionary<string, Grant>();
		}

		string Issue(string kind, string client, string scope, string redirect, TimeSpan life)
		{
			// Access tokens are as long as signed ones often are, so a token reply runs past 2 KB.
			var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(kind == "access" ? 1024 : 20)).ToLowerInvariant();
			grants[token] = new Grant { Kind = kind, Client = client, Scope = scope, Redirect = redirect, Expires = DateTime.UtcNow + life };
			return token;
		}

		Grant Find(string token, string kind) =>
			token != null && grants.TryGetValue(token, out var g) && g.Kind == kind && g.Expires > DateTime.UtcNow ? g : null;

		void Save() => File.WriteAllText(file, JsonSerializer.Serialize(grants));

		/// <summary>
		/// The authorize page, once the user has allowed access: sends the browser back to the
		/// redirect URI with a code for the token endpoint.
		/// </summary>
		public Reply Authorize(Request request)
		{
			var q = request.Query;
			if (!q.TryGetValue("client_id", out var client) || !q.TryGetValue("redirect_uri", out var redirect))
				return Reply.Error(400, "invalid_request", "client_id and redirect_uri are required");
			if (q.GetValueOrDefault("response_type") != "code")
				return Reply.Error(400, "unsupported_response_type", "only response_type=code is supported");
			lock (grants)
			{
				var code = Issue("code", client, q.GetValueOrDefault("scope"), redirect, TimeSpan.FromMinutes(10));
				Save();
				var state = q.TryGetValue("state", out var s) ? "&state=" + Uri.EscapeDataString(s) : "";
				return new Reply(302, "", Location: redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code + state);
			}
		}

		/// <summary>
		/// The token endpoint: exchanges a code or a refresh token (each good once) for a new access
		/// token and refresh token.
		/// </summary>
		public Reply Token(Request request)
		{
			var form = request.Form;
			var client = form.GetValueOrDefault("client_id");
			if (string.IsNullOrEmpty(client) || string.IsNullOrEmpty(form.GetValueOrDefault("client_secret")))
				return Reply.Error(401, "invalid_client", "client_id and client_secret are required");
			lock (grants)
			{
				Grant grant;
				string used;
				switch (form.GetValueOrDefault("grant_type"))
				{
					case "authorization_code":
						grant = Find(used = form.GetValueOrDefault("code"), "code");
						if (grant != null && form.TryGetValue("redirect_uri", out var redirect) && redirect != grant.Redirect)
							grant = null;
						break;
					case "refresh_token":
						grant = Find(used = form.GetValueOrDefault("refresh_token"), "refresh");
						break;
					default:
						return Reply.Error(400, "unsupported_grant_type", "grant_type must be authorization_code or refresh_token");
				}
				if (grant == null || grant.Client != client)
					return Reply.Error(400, "invalid_grant", "the code or refresh token is unknown, used or expired");
				grants.Remove(used);
				var access = Issue("access", client, grant.Scope, null, TimeSpan.FromSeconds(Lifetime));
				var refresh = Issue("refresh", client, grant.Scope, null, TimeSpan.FromDays(365));
				Save();
				return Reply.Json(200, new Dictionary<string, object>
				{
					["access_token"] = access,
					["token_type"] = "Bearer",
					["expires_in"] = Lifetime,
					["expires_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Lifetime,
					["refresh_token"] = refresh,
					["scope"] = grant.Scope,
				});
			}
		}

		/// <summary>
		/// The grant of the request's access token (an Authorization: Bearer header or an
		/// access_token parameter), or null when the token is unknown or has expired.
		/// </summary>
		public Grant Check(Request request)
		{
			var auth = request.Headers.GetValueOrDefault("Authorization");
			var token = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : request.Query.GetValueOrDefault("access_token");
			lock (grants)
				return Find(token, "access");
		}
	}
}
