using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using AndroidX.AppCompat.App;
using Device;
using Newtonsoft.Json.Linq;
using Services;
using WelvoTor.CrewNerd;
using Xamarin.Auth;
using Xunit;

namespace WelvoTor.Tests
{
	/// <summary>
	/// The services, run in this process: started on first use, which must come before the
	/// process's first https request, as UseFromThisProcess needs.
	/// </summary>
	static class LocalServices
	{
		public static readonly Server Server;

		static LocalServices()
		{
			EngineTest.UseFreshDeviceFolder();
			Server = Server.Start(Path.Combine(Android.OS.DeviceData.Root, "services"));
			Server.UseFromThisProcess();
		}
	}

	/// <summary>Links the app to the training logs through the services, run in this process.</summary>
	public class LinkTests
	{
		static readonly Server services;

		// Before the test's first https request.
		static LinkTests()
		{
			services = LocalServices.Server;
		}

		static void LinkConcept2()
		{
			Phone.Start();
			if (Concept2Auth.GetAccount(Application.Context) is Account linked)
				AccountStore.Create(Application.Context).Delete(linked, "Concept2Logbook");
			Phone.Launch(nameof(Concept2Auth));
			Assert.IsType<WebAuthenticatorActivity>(Phone.Foreground);
			Phone.Tap("Allow");
			Assert.Equal("Login Suceeded", Phone.Dialog.Title);
			Phone.PressDialogButton("Dismiss");
		}

		[Fact]
		public void Concept2LinkStoresTheTokenAndOpeningAgainUnlinks()
		{
			LinkConcept2();
			var account = Concept2Auth.GetAccount(Application.Context);
			Assert.Equal(40, account.Properties["access_token"].Length);
			Assert.False(Concept2Auth.IsTokenExpired(Application.Context));

			Phone.Launch(nameof(Concept2Auth));
			Assert.Equal("Disconnect Succeeded", Phone.Dialog.Title);
			Assert.Null(Concept2Auth.GetAccount(Application.Context));
		}

		[Fact]
		public async Task ExpiredTokenIsRefreshedBeforeTheUpload()
		{
			LinkConcept2();
			var account = Concept2Auth.GetAccount(Application.Context);
			var linked = account.Properties["access_token"];
			account.Properties["timestamp"] = DateTime.Now.AddHours(-2).Ticks.ToString();
			AccountStore.Create(Application.Context).Save(account, "Concept2Logbook");

			var result = new JObject { ["type"] = "water", ["date"] = "2024-05-01 07:30:00", ["distance"] = 2000, ["time"] = 5400, ["weight_class"] = "H" };
			var host = (AppCompatActivity)Phone.Foreground;
			Assert.Equal("OK", await Concept2Auth.UploadAsync(host, host, new JArray(result)));

			Assert.NotEqual(linked, Concept2Auth.GetAccount(Application.Context).Properties["access_token"]);
			var stored = JObject.Parse(File.ReadAllText(Path.Combine(services.Data, "concept2", "results", "1.json")));
			Assert.Equal(2000, (int)stored["distance"]);
		}
	}
}
