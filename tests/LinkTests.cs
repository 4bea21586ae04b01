using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Widget;
using Device;
using Newtonsoft.Json.Linq;
using Services;
using WelvoTor.CrewNerd;
using Xamarin.Auth;
using Xunit;
using static WelvoTor.Tests.ExportTests;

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
			Server = Server.Start(Path.Combine(Android.OS.DeviceData.Root, "services"), "rower@example.com", "secret");
			Server.UseFromThisProcess();
		}
	}

	/// <summary>
	/// Links the app to the training logs from the main menu and uploads rowed workouts through
	/// the export screens, to the services run in this process.
	/// </summary>
	public class LinkTests : EngineTest
	{
		static readonly Server services;

		// Before the test's first https request.
		static LinkTests()
		{
			services = LocalServices.Server;
		}

		public LinkTests()
		{
			Phone.Start();
			Phone.Tap("btnEvaluate");
			Phone.PressDialogButton("Let's Go!");
			Model.IsTrial = false;
		}

		/// <summary>Links the service from the main menu, unlinking it first if an earlier test linked it.</summary>
		static void Link(string service)
		{
			Phone.Menu(service);
			if (Phone.Dialog?.Title == "Disconnect Succeeded")
			{
				Phone.PressDialogButton("Dismiss");
				Phone.Menu(service);
			}
			// The sign-in page is loaded over https.
			Assert.Contains("\"https://", Phone.Screen());
			Phone.Tap("Allow");
			Assert.Equal("Login Suceeded", Phone.Dialog.Title);
			Phone.PressDialogButton("Dismiss");
		}

		/// <summary>Rows intervals and uploads them alone; returns the title of the dialog that ends the upload.</summary>
		static string Upload(string button, out Workout workout)
		{
			workout = RowIntervals();
			ChooseWorkouts(button, AllButNewest);
			return Upload();
		}

		static string Upload()
		{
			Phone.Tap("btnStartExport");
			// Strava's status polling waits between its requests.
			for (var until = DateTime.Now.AddSeconds(30); Phone.Dialog?.Title == "Uploading data" && DateTime.Now < until;)
				Phone.Settle();
			return Phone.Dialog.Title;
		}

		/// <summary>The text of the newest item the service stored in that folder.</summary>
		static string Stored(string folder, string extension)
		{
			var dir = Path.Combine(services.Data, folder);
			return File.ReadAllText(Path.Combine(dir, Directory.GetFiles(dir, "*" + extension).Length + extension));
		}

		[Fact]
		public void Concept2UploadRefreshesAnExpiredTokenAndOpeningTheLinkAgainUnlinks()
		{
			Link("Concept2 Logbook");
			var account = Concept2Auth.GetAccount(Application.Context);
			var linked = account.Properties["access_token"];
			account.Properties["timestamp"] = DateTime.Now.AddHours(-2).Ticks.ToString();
			AccountStore.Create(Application.Context).Save(account, "Concept2Logbook");

			// A comment typed on the practice screen, with letters beyond ASCII.
			var workout = RowIntervals();
			OpenExportMenu();
			Phone.Back();
			Phone.Type("Notes", "Café à l'aube");
			Phone.Back();
			ChooseWorkouts("Concept2 Logbook", AllButNewest);
			Assert.Equal("Upload Successful", Upload());
			Phone.PressDialogButton("Dismiss");
			Assert.NotEqual(linked, Concept2Auth.GetAccount(Application.Context).Properties["access_token"]);
			var result = JObject.Parse(Stored("concept2/results", ".json"));
			Assert.Equal("water", (string)result["type"]);
			Assert.Equal("Café à l'aube", (string)result["comments"]);
			Assert.Equal("VariableInterval", (string)result["workout_type"]);
			Assert.Equal((int)Math.Round(workout.WorkSegments.Sum(s => s.Distance)), (int)result["distance"]);
			Assert.InRange((int)result["time"], 395, 405);
			var intervals = result["workout"]["intervals"];
			Assert.Equal(2, intervals.Count());
			Assert.InRange((int)intervals[0]["rest_time"], 95, 105);
			// Strokes before a speed is known carry no pace, not an overflowed one.
			Assert.All(result["stroke_data"], p => Assert.InRange((int)p["p"], 0, 1300));

			Phone.Back();
			Phone.Menu("Concept2 Logbook");
			Assert.Equal("Disconnect Succeeded", Phone.Dialog.Title);
			Phone.PressDialogButton("Dismiss");
			OpenExportMenu();
			Assert.False(Phone.View<Button>(CrewNerd.Resource.Id.concept2Button).Enabled);
		}

		[Fact]
		public void StravaUploadIsReadyAndItsTcxParses()
		{
			Link("Strava");
			Assert.Equal("Upload Successful", Upload("Strava", out _));
			var status = JObject.Parse(Stored("strava/uploads", ".json"));
			Assert.Equal("Your activity is ready.", (string)status["status"]);
			var ns = Load(Stored("strava/uploads", ".tcx"), "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2", out var tcx);
			Assert.Equal(2, tcx.SelectNodes("//x:Lap", ns).Count);
		}

		[Fact]
		public void TrainingPeaksGetsAPwxWithEverySegmentAndASampleForEachFix()
		{
			Link("TrainingPeaks");
			Assert.Equal("Upload Successful", Upload("TrainingPeaks", out var workout));
			var ns = Load(Stored("trainingpeaks/files", ".pwx"), "http://www.peaksware.com/PWX/1/0", out var pwx);
			Assert.Equal(4, pwx.SelectNodes("/x:pwx/x:workout/x:segment", ns).Count);
			Assert.Equal(Fixes(workout), pwx.SelectNodes("/x:pwx/x:workout/x:sample", ns).Count);
		}

		[Fact]
		public void SportlyzerRefusesAWrongPasswordThenTakesEveryFix()
		{
			Phone.SetPreference("SportlyzerUserName", "rower@example.com");
			Phone.SetPreference("SportlyzerPassword", "wrong");
			Assert.Equal("Upload Failed", Upload("Sportlyzer", out var workout));
			Phone.PressDialogButton("Dismiss");

			Phone.SetPreference("SportlyzerPassword", "secret");
			Assert.Equal("Upload Successful", Upload());
			Assert.Equal(Fixes(workout), JObject.Parse(Stored("sportlyzer/workouts", ".json"))["waypoints"].Count());
		}
	}
}
