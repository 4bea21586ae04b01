// Stand-in for the Azure Mobile Apps client (Microsoft.WindowsAzure.MobileServices): inserts a
// record as JSON with POST <app>/tables/<table>, the table being the record type's [DataTable]
// name or else its class name; extra parameters go in the query string.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Microsoft.WindowsAzure.MobileServices
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DataTableAttribute : Attribute
	{
		public DataTableAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	public interface IMobileServiceTable<T>
	{
		Task InsertAsync(T instance, IDictionary<string, string> parameters);
	}

	public class MobileServiceClient
	{
		static readonly HttpClient http = new HttpClient();
		static readonly JsonSerializerOptions json = new JsonSerializerOptions
		{
			NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		};

		readonly Uri mobileAppUri;

		public MobileServiceClient(string mobileAppUri, string applicationKey)
		{
			this.mobileAppUri = new Uri(mobileAppUri);
		}

		public IMobileServiceTable<T> GetTable<T>() =>
			new Table<T>(this, typeof(T).GetCustomAttribute<DataTableAttribute>()?.Name ?? typeof(T).Name);

		sealed class Table<T> : IMobileServiceTable<T>
		{
			readonly MobileServiceClient client;
			readonly string name;

			public Table(MobileServiceClient client, string name)
			{
				this.client = client;
				this.name = name;
			}

			public async Task InsertAsync(T instance, IDictionary<string, string> parameters)
			{
				var query = parameters == null || parameters.Count == 0 ? string.Empty :
					"?" + string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
				var request = new HttpRequestMessage(HttpMethod.Post, new Uri(client.mobileAppUri, "tables/" + name + query))
				{
					Content = new StringContent(JsonSerializer.Serialize(instance, instance.GetType(), json), Encoding.UTF8, "application/json"),
				};
				request.Headers.Add("ZUMO-API-VERSION", "2.0.0");
				// The reply body is never read, so the instance is not updated with the server's
				// values such as its id, as the Mobile Apps client does.
				using var response = await http.SendAsync(request).ConfigureAwait(false);
				response.EnsureSuccessStatusCode();
			}
		}
	}
}
