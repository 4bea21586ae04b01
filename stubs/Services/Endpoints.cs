// Stands in for the endpoints the app calls on each replaced host: sign-in and token refresh, the
// Concept2 logbook's bulk results, Strava's uploads and their status, TrainingPeaks' file upload,
// Sportlyzer's login and workout upload, and the live-tracking table's inserts. What they accept
// is stored under the data folder, one file per item (the table one JSON line per record).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Services
{
	public sealed class Request
	{
		public Request(string method, string host, string target, Dictionary<string, string> headers, byte[] body)
		{
			Method = method;
			Host = host;
			var q = target.IndexOf('?');
			Path = q < 0 ? target : target.Substring(0, q);
			Query = ParseForm(q < 0 ? "" : target.Substring(q + 1));
			Headers = headers;
			Body = body;
		}

		public string Method { get; }
		public string Host { get; }
		public string Path { get; }
		public Dictionary<string, string> Query { get; }
		public Dictionary<string, string> Headers { get; }
		public byte[] Body { get; }

		public Dictionary<string, string> Form => ParseForm(Encoding.UTF8.GetString(Body));

		static Dictionary<string, string> ParseForm(string text)
		{
			var values = new Dictionary<string, string>();
			foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				var kv = pair.Split('=', 2);
				values[Unescape(kv[0])] = kv.Length > 1 ? Unescape(kv[1]) : "";
			}
			return values;
		}

		static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
	}

	public sealed record Reply(int Status, string Body, string ContentType = "application/json", string Location = null)
	{
		public static Reply Json(int status, object value) => new Reply(status, JsonSerializer.Serialize(value));

		public static Reply Error(int status, string error, string message) =>
			Json(status, new Dictionary<string, string> { ["error"] = error, ["message"] = message });
	}

	sealed class Endpoints
	{
		const string StravaReady = "Your activity is ready.";
		static readonly string[] hosts =
		{
			"log.concept2.com", "log-dev.concept2.com", "www.strava.com", "oauth.trainingpeaks.com", "api.trainingpeaks.com",
			"api.sportlyzer.com", "rowing-telemetry.example",
		};
		static readonly string[] concept2Required = { "type", "date", "distance", "time", "weight_class" };
		static readonly string[] concept2Types = { "rower", "skierg", "bike", "dynamic", "slides", "paddle", "water", "snow", "rollerski", "multierg" };
		static readonly XNamespace tcx = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2";

		readonly string data;
		readonly string sportlyzerEmail, sportlyzerPassword;
		readonly OAuth concept2, concept2Dev, strava, trainingPeaks;
		readonly Dictionary<string, JsonObject> stravaUploads = new Dictionary<string, JsonObject>();
		readonly Dictionary<string, string> stravaActivities = new Dictionary<string, string>();
		readonly HashSet<string> sportlyzerAgreements = new HashSet<string>();

		public Endpoints(string data, string sportlyzerEmail, string sportlyzerPassword)
		{
			this.data = data;
			this.sportlyzerEmail = sportlyzerEmail;
			this.sportlyzerPassword = sportlyzerPassword;
			concept2 = new OAuth(System.IO.Path.Combine(data, "concept2"));
			concept2Dev = new OAuth(System.IO.Path.Combine(data, "concept2-dev"));
			strava = new OAuth(System.IO.Path.Combine(data, "strava"));
			trainingPeaks = new OAuth(System.IO.Path.Combine(data, "trainingpeaks"));
		}

		public static bool Replaces(string host) => hosts.Contains(host);

		public Reply Handle(Request r) => r.Host switch
		{
			"log.concept2.com" => Concept2(r, concept2, "concept2"),
			"log-dev.concept2.com" => Concept2(r, concept2Dev, "concept2-dev"),
			"www.strava.com" => Strava(r),
			"oauth.trainingpeaks.com" or "api.trainingpeaks.com" => TrainingPeaks(r),
			"api.sportlyzer.com" => Sportlyzer(r),
			"rowing-telemetry.example" => Telemetry(r),
			_ => new Reply(502, "not a replaced host", "text/plain"),
		};

		static Reply NotFound(Request r) => Reply.Json(404, new { message = "Not Found: " + r.Method + " " + r.Path });

		static Reply Unauthorized => Reply.Json(401, new { message = "Authorization Error: the access token is missing, unknown or expired" });

		/// <summary>Stores one item as folder/N.extension, N counting the items there; returns N.</summary>
		string Store(string folder, string extension, byte[] content)
		{
			var dir = System.IO.Path.Combine(data, folder);
			lock (this)
			{
				Directory.CreateDirectory(dir);
				var id = (Directory.GetFiles(dir, "*" + extension).Length + 1).ToString();
				File.WriteAllBytes(System.IO.Path.Combine(dir, id + extension), content);
				return id;
			}
		}

		Reply Concept2(Request r, OAuth oauth, string folder)
		{
			if (r.Method == "GET" && r.Path == "/oauth/authorize")
				return oauth.Authorize(r);
			if (r.Method == "POST" && r.Path == "/oauth/access_token")
				return oauth.Token(r);
			if (r.Method != "POST" || r.Path != "/api/users/me/results/bulk")
				return NotFound(r);
			if (oauth.Check(r) == null)
				return Unauthorized;
			JsonElement results;
			try { results = JsonDocument.Parse(r.Body).RootElement; }
			catch (JsonException e) { return Reply.Json(400, new { message = "The body is not JSON: " + e.Message }); }
			if (results.ValueKind != JsonValueKind.Array)
				return Reply.Json(422, new { message = "The body must be an array of results." });
			var answers = new List<object>();
			foreach (var result in results.EnumerateArray())
			{
				JsonElement value = default;
				var missing = concept2Required.FirstOrDefault(f => result.ValueKind != JsonValueKind.Object || !result.TryGetProperty(f, out value) || value.ValueKind == JsonValueKind.Null);
				var message = missing != null ? $"The {missing.Replace('_', ' ')} field is required."
					: !concept2Types.Contains(result.GetProperty("type").ToString()) ? "The selected type is invalid."
					: result.GetProperty("weight_class").ToString() is not ("H" or "L") ? "The selected weight class is invalid."
					: null;
				if (message != null)
					answers.Add(new { status_code = 422, message });
				else
					answers.Add(new { status_code = 201, data = new { id = int.Parse(Store(folder + "/results", ".json", Encoding.UTF8.GetBytes(result.GetRawText()))) } });
			}
			return Reply.Json(200, answers);
		}

		Reply Strava(Request r)
		{
			if (r.Method == "GET" && (r.Path == "/oauth/mobile/authorize" || r.Path == "/oauth/authorize"))
				return strava.Authorize(r);
			if (r.Method == "POST" && r.Path == "/oauth/token")
				return strava.Token(r);
			if (!r.Path.StartsWith("/api/v3/uploads"))
				return NotFound(r);
			if (strava.Check(r) == null)
				return Unauthorized;
			if (r.Method == "GET")
			{
				lock (stravaUploads)
					return stravaUploads.TryGetValue(r.Path.Substring("/api/v3/uploads/".Length), out var status) ? new Reply(200, status.ToJsonString()) : NotFound(r);
			}
			var form = Multipart(r);
			if (form == null || !form.TryGetValue("file", out var file) || file.Data.Length == 0)
				return Reply.Json(400, new { message = "Bad Request", errors = new[] { new { resource = "Upload", field = "file", code = "not a file" } } });
			// Only tcx is accepted here, whereas Strava's upload API also takes fit and gpx and
			// the gzipped forms of all three.
			if (!form.TryGetValue("data_type", out var type) || Encoding.UTF8.GetString(type.Data) != "tcx")
				return Reply.Json(400, new { message = "Bad Request", errors = new[] { new { resource = "Upload", field = "data_type", code = "invalid" } } });
			var id = Store("strava/uploads", ".tcx", file.Data);
			var upload = new JsonObject
			{
				["id"] = long.Parse(id),
				["id_str"] = id,
				["external_id"] = file.FileName,
				["error"] = null,
				["status"] = "Your activity is still being processed.",
				["activity_id"] = null,
			};
			lock (stravaUploads)
				stravaUploads[id] = upload;
			var reply = upload.ToJsonString();
			Task.Run(() => ProcessStravaUpload(id, file.FileName, file.Data));
			return new Reply(201, reply);
		}

		/// <summary>
		/// Reads an uploaded TCX: an activity with timed trackpoints becomes a new activity, unless
		/// one with the same start (the activity Id) came before.
		/// </summary>
		void ProcessStravaUpload(string id, string fileName, byte[] content)
		{
			string error = null, activity = null;
			try
			{
				var doc = XDocument.Load(new MemoryStream(content));
				var element = doc.Root.Name == tcx + "TrainingCenterDatabase" ? doc.Descendants(tcx + "Activity").FirstOrDefault() : null;
				var start = (string)element?.Element(tcx + "Id");
				if (element == null || start == null)
					error = "Improperly formatted data: not a TCX activity";
				else if (!doc.Descendants(tcx + "Trackpoint").Any(t => t.Element(tcx + "Time") != null))
					error = "The file has no timed trackpoints";
				else
				{
					lock (stravaActivities)
					{
						if (stravaActivities.TryGetValue(start, out var earlier))
							error = $"{fileName} duplicate of activity {earlier}";
						else
							stravaActivities[start] = activity = (stravaActivities.Count + 1).ToString();
					}
				}
			}
			catch (XmlException e)
			{
				error = "Improperly formatted data: " + e.Message;
			}
			lock (stravaUploads)
			{
				var upload = stravaUploads[id];
				upload["error"] = error;
				upload["status"] = error == null ? StravaReady : "There was an error processing your activity.";
				upload["activity_id"] = activity == null ? null : long.Parse(activity);
				File.WriteAllText(System.IO.Path.Combine(data, "strava/uploads", id + ".json"), upload.ToJsonString());
			}
		}

		static Dictionary<string, (string FileName, byte[] Data)> Multipart(Request r)
		{
			var type = r.Headers.GetValueOrDefault("Content-Type") ?? "";
			var boundary = Regex.Match(type, @"boundary=""?([^"";]+)").Groups[1].Value;
			if (!type.StartsWith("multipart/form-data") || boundary == "")
				return null;
			var parts = new Dictionary<string, (string, byte[])>();
			// Latin-1 maps each byte to one char, so the file's bytes come back unchanged.
			foreach (var part in Encoding.Latin1.GetString(r.Body).Split("--" + boundary).Skip(1))
			{
				var split = part.IndexOf("\r\n\r\n");
				if (part.StartsWith("--") || split < 0)
					continue;
				var head = part.Substring(0, split);
				var name = Regex.Match(head, @"[;\s]name=""?([^"";\r\n]+)").Groups[1].Value;
				var file = Regex.Match(head, @"filename=""?([^"";\r\n]*)").Groups[1].Value;
				parts[name] = (file, Encoding.Latin1.GetBytes(part.Substring(split + 4, Math.Max(0, part.Length - split - 6))));
			}
			return parts;
		}

		Reply TrainingPeaks(Request r)
		{
			if (r.Host == "oauth.trainingpeaks.com")
			{
				if (r.Method == "GET" && r.Path == "/oauth/authorize")
					return trainingPeaks.Authorize(r);
				return r.Method == "POST" && r.Path == "/oauth/token" ? trainingPeaks.Token(r) : NotFound(r);
			}
			if (r.Method != "POST" || r.Path != "/v1/file")
				return NotFound(r);
			if (trainingPeaks.Check(r) == null)
				return Unauthorized;
			try
			{
				var upload = JsonDocument.Parse(r.Body).RootElement;
				var fileName = upload.GetProperty("Filename").GetString();
				using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(upload.GetProperty("Data").GetString())), CompressionMode.Decompress);
				var file = new MemoryStream();
				gzip.CopyTo(file);
				XDocument.Load(new MemoryStream(file.ToArray()));
				var id = Store("trainingpeaks/files", ".pwx", file.ToArray());
				return Reply.Json(200, new { Id = int.Parse(id), Filename = fileName });
			}
			catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException || e is FormatException || e is InvalidDataException || e is XmlException)
			{
				return Reply.Json(400, new { message = "The file could not be read: " + e.Message });
			}
		}

		Reply Sportlyzer(Request r)
		{
			var q = r.Query;
			if (q.GetValueOrDefault("partner") != "crewnerd")
				return Reply.Json(200, new { status = "error", error = "Unknown partner" });
			if (r.Method == "GET" && r.Path == "/auth")
			{
				if (string.IsNullOrEmpty(q.GetValueOrDefault("secret")))
					return Reply.Json(200, new { status = "error", error = "The partner secret is missing" });
				if (sportlyzerEmail == null || q.GetValueOrDefault("email") != sportlyzerEmail || q.GetValueOrDefault("password") != sportlyzerPassword)
					return Reply.Json(200, new { status = "denied", error = "Wrong e-mail or password" });
				var agreement = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
				lock (sportlyzerAgreements)
					sportlyzerAgreements.Add(agreement);
				return Reply.Json(200, new { status = "accepted", user = "1", agreement });
			}
			if (r.Method != "POST" || r.Path != "/workout")
				return NotFound(r);
			lock (sportlyzerAgreements)
			{
				if (q.GetValueOrDefault("user") != "1" || !sportlyzerAgreements.Contains(q.GetValueOrDefault("agreement") ?? ""))
					return Reply.Json(200, new { status = "error", error = "Invalid user or agreement" });
			}
			try { JsonDocument.Parse(r.Body); }
			catch (JsonException e) { return Reply.Json(200, new { status = "error", error = "The workout is not JSON: " + e.Message }); }
			return Reply.Json(200, new { status = "ok", workout = int.Parse(Store("sportlyzer/workouts", ".json", r.Body)) });
		}

		Reply Telemetry(Request r)
		{
			if (r.Method != "POST" || !r.Path.StartsWith("/tables/"))
				return NotFound(r);
			if (!r.Headers.ContainsKey("ZUMO-API-VERSION"))
				return Reply.Json(400, new { error = "No API version was specified in the request (ZUMO-API-VERSION)." });
			if (string.IsNullOrEmpty(r.Query.GetValueOrDefault("D087E8EB_115D_4718_BDB7_EB8E5FF61DBC")))
				return Reply.Json(401, new { error = "The insert token is missing." });
			if (JsonNode.Parse(r.Body) is not JsonObject record)
				return Reply.Json(400, new { error = "The record must be a JSON object." });
			if (!record.Any(p => p.Key.Equals("id", StringComparison.OrdinalIgnoreCase) && p.Value != null))
				record["id"] = Guid.NewGuid().ToString("N");
			var line = record.ToJsonString();
			var dir = System.IO.Path.Combine(data, "telemetry");
			lock (this)
			{
				Directory.CreateDirectory(dir);
				File.AppendAllText(System.IO.Path.Combine(dir, r.Path.Substring("/tables/".Length) + ".jsonl"), line + "\n");
			}
			return new Reply(201, line);
		}
	}
}
