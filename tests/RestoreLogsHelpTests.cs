/*
 * Tests of the main screen's options menu, each starting from a fresh device folder and already in
 * evaluation mode on MainActivity, set up by the constructor. Backup writes a zip laid out like
 * the app's own storage, and Restore drives the restore dialogs for it and returns the result
 * message. The tests check that zips without the Android marker, or with no valid zip content, are
 * refused and change nothing, and that a good backup replaces the workout library and adds its
 * practice. They also check that Send logs attaches the system info and the app's log, and that
 * Help reaches both a content page and a subsection page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using Android.App;
using Android.OS;
using Android.StandIn;
using Android.Widget;
using AndroidX.AppCompat.App;
using Device;
using HtmlHelp;
using WelvoTor.CrewNerd;
using Xunit;
using Intent = Android.Content.Intent;

namespace WelvoTor.Tests
{
	/// <summary>The main screen's options menu: restore a backup, send the logs, read the help.</summary>
	public class RestoreLogsHelpTests
	{
		public RestoreLogsHelpTests()
		{
			EngineTest.UseFreshDeviceFolder();
			Phone.Start();
			Phone.Tap("btnEvaluate");
			Phone.PressDialogButton("Let's Go!");
		}

		/// <summary>
		/// A zip as a backup would be made: the marker entry, the library with two custom
		/// workouts, and a practice of 1 May 2024 with its workout file, in the app's folders.
		/// </summary>
		static string Backup(string name, string marker, DateTimeOffset practice)
		{
			var folder = Path.Combine(DeviceData.Root, "backups");
			Directory.CreateDirectory(folder);
			// The library is loaded from a path the test never writes, then given two custom
			// workouts and saved as WorkoutLibrary.xml so it can be copied into the zip.
			var library = WorkoutLibrary.Load(Path.Combine(folder, "none.xml"));
			foreach (var workout in new[] { "Pyramid", "Long steady" })
				library.WorkoutList.Add(new CustomProvider { Name = workout, Intervals = { new IntervalProvider(CrewNerd.Common.DurationType.Time, 60, 30) } });
			library.Save(Path.Combine(folder, "WorkoutLibrary.xml"));
			var saved = new Practice(practice);
			// One workout, starting a minute after the practice, so the restored practice should
			// hold exactly one workout time.
			saved.AddWorkout(practice.AddMinutes(1));

			var path = Path.Combine(folder, name);
			using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
			{
				// A null marker leaves the marker entry out; the entry's name decides the outcome,
				// with the Android name accepted and another platform's name refused.
				if (marker != null)
					using (var writer = new StreamWriter(zip.CreateEntry(marker).Open()))
						writer.Write("1.0");
				zip.CreateEntryFromFile(Path.Combine(folder, "WorkoutLibrary.xml"), "WorkoutLibrary.xml");
				// Entry names use the practice's UTC ticks in hex, and the workout entry joins
				// practice and workout ticks with an underscore, the same naming the app uses for
				// its stored files.
				using (var stream = zip.CreateEntry($"Practices/{practice.UtcTicks:X}.xml").Open())
					new DataContractSerializer(typeof(Practice)).WriteObject(stream, saved);
				using (var stream = zip.CreateEntry($"Workouts/{practice.UtcTicks:X}_{practice.AddMinutes(1).UtcTicks:X}.xml").Open())
					new DataContractSerializer(typeof(Workout)).WriteObject(stream, new Workout());
			}
			return path;
		}

		static string Restore(string zip)
		{
			Phone.Menu("Restore");
			Assert.Equal("Restore from backup", Phone.Dialog.Title);
			Phone.PressDialogButton("Continue");
			// The file picker is answered with the zip's path.
			Phone.Answer(zip);
			// The message has to be read before Dismiss closes the dialog.
			var message = Phone.Dialog.Message;
			Phone.PressDialogButton("Dismiss");
			Assert.IsType<MainActivity>(Phone.Foreground);
			return message;
		}

		[Fact]
		public void RestoreReplacesTheLibraryAndAddsThePracticeButRefusesOtherZips()
		{
			// The start is given with a zero offset; DateTimeOffset equality compares instants, so
			// the restored practice is matched below regardless of time zone.
			var start = new DateTimeOffset(2024, 5, 1, 9, 30, 0, TimeSpan.Zero);
			Assert.Equal("The selected zip file is not a valid CrewNerd backup.", Restore(Backup("plain.zip", null, start)));
			Assert.StartsWith("Backups created on an iPhone may not be restored on Android", Restore(Backup("iphone.zip", "CrewNerdBackup.iOS.txt", start)));
			var text = Path.Combine(DeviceData.Root, "backups", "notes.zip");
			// A text file with a .zip name must be refused with the same message as a zip that
			// lacks the marker.
			File.WriteAllText(text, "not a zip");
			Assert.Equal("The selected zip file is not a valid CrewNerd backup.", Restore(text));
			// None of the three refused restores may have touched the library.
			Assert.DoesNotContain("Pyramid", Model.Instance.WorkoutLibrary.WorkoutListNames);

			Phone.Menu("Restore");
			Phone.PressDialogButton("Cancel");
			Assert.IsType<MainActivity>(Phone.Foreground);

			Assert.Equal("The restore operation completed successfully!", Restore(Backup("good.zip", "CrewNerdBackup.Android.txt", start)));
			// Entry 0 of the library is skipped, and the two backed-up workouts must follow it in
			// their saved order.
			Assert.Equal(new[] { "Pyramid", "Long steady" }, Model.Instance.WorkoutLibrary.WorkoutListNames.Skip(1));
			Assert.Single(Model.Instance.History.Practices.Single(p => p.PracticeStartTime == start).WorkoutTimes);
		}

		[Fact]
		public void SendLogsAttachesTheSystemInfoAndTheAppsLog()
		{
			Phone.Menu("Send logs");
			// The outgoing request carries the mail intent inside its ExtraIntent extra, and the
			// attachments are the URIs in that intent's ExtraStream.
			var mail = (Intent)Activities.Request.Intent.Extras.Get(Intent.ExtraIntent);
			var files = ((IList<IParcelable>)mail.Extras.Get(Intent.ExtraStream)).Select(uri =>
				new StreamReader(Application.Context.ContentResolver.OpenInputStream((Android.Net.Uri)uri)).ReadToEnd()).ToList();
			// Two attachments: the system information first, then the app's log.
			Assert.Equal(2, files.Count);
			Assert.Contains("Model: Stand-in phone", files[0]);
			Assert.Contains("Total memory: ", files[0]);
			Assert.Contains("CrewNerd version: 1.0", files[0]);
			Assert.Contains("Resolution: 1080 x 1920", files[0]);
			Assert.Contains(" I SendLogsActivity: SendLogsActivity: OnCreate", files[1]);

			// Backing out of the e-mail app closes the screen.
			Phone.Answer("cancel");
			Assert.IsType<MainActivity>(Phone.Foreground);
		}

		[Fact]
		public void HelpOpensASectionPageAndASubsectionPage()
		{
			Phone.Menu("Help");
			Assert.IsType<HtmlHelpActivity>(Phone.Foreground);
			var sections = (SectionListAdapter)Phone.View<ListView>(Resource.Id.list).Adapter;
			// The section adapter's entries are the section titles, in order.
			Assert.Equal(new[] { "Restore", "Send logs", "Help" }, Enumerable.Range(0, sections.Count).Select(i => sections[i]));
			// The rows are there for a screen reader.
			Assert.All(Phone.View<ListView>(Resource.Id.list).Rows, row => Assert.Equal(Android.Views.ImportantForAccessibility.Yes, row.ImportantForAccessibility));

			// Row 1 holds a single page and opens it directly as content.
			Phone.Item("list", 1);
			Assert.IsType<ContentActivity>(Phone.Foreground);
			// The screen dump shows newlines escaped, so they are restored before matching the
			// HTML.
			Assert.Contains("<h2>Send logs</h2><br />\n<p>Send logs writes", Phone.Screen().Replace("\\n", "\n"));
			Phone.Up();

			// Row 2 has subsections, so it opens a list titled with the section's name.
			Phone.Item("list", 2);
			Assert.IsType<SubsectionActivity>(Phone.Foreground);
			Assert.Equal("Help", ((AppCompatActivity)Phone.Foreground).SupportActionBar.Title);
			Phone.Item("list", 1);
			// Tapping a subsection retitles the action bar with that subsection's name and shows
			// its page.
			Assert.Equal("Going back", ((AppCompatActivity)Phone.Foreground).SupportActionBar.Title);
			Assert.Contains("<h3>Going back</h3><br />", Phone.Screen());
		}
	}
}
