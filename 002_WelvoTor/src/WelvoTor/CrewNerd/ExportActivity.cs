/*
 * Lets the user pick export formats for one stored practice and writes them either to a public
 * "CrewNerd" folder or to the app's attachments folder for an email. OnCreate finds the practice
 * from the index in the intent, restores the checkboxes from the saved format flags, and pairs
 * each single-file format with a suffix and a generator. Pressing the button checks that storage
 * is mounted, deletes old attachment files, and then asks for write permission. The chosen finish
 * step runs at once or later from OnRequestPermissionsResult, writes the checked files through
 * WriteFilesToPath, and closes the activity. PaceFormatter is a separate DecimalFormat that
 * renders a speed as pace text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using WelvoTor.CrewNerd.Converters;

using Android;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Content;
using Android.Runtime;
using Android.Widget;
using Android.Graphics;
using Java.Text;
using Android.Net;
using AndroidX.Core.Content;
using AndroidX.Core.App;
using Android.Preferences;
using AndroidX.AppCompat.App;

namespace WelvoTor.CrewNerd
{
	[Activity(Label = "Export practice data", Icon = "@drawable/crewnerdicon")]
    public class ExportActivity : AppCompatActivity
	{
		#region Constants
		readonly string TAG = typeof(ExportActivity).Name;

		/// <summary>
		/// Request code that OnRequestPermissionsResult matches to route the storage answer;
		/// results with any other code go to the base class.
		/// </summary>
		const int REQUEST_STORAGE = 702;
		#endregion

		#region Fields
		/// <summary>
		/// The live history entry, not a copy; the generators in exportInfoList are bound to its
		/// methods.
		/// </summary>
		Practice practice;
		int practiceIndex;
		CheckBox cbGPX;
		CheckBox cbKML;
		CheckBox cbTCX;
		CheckBox cbSummaryCSV;
		CheckBox cbDetailCSV;
		Button btnExport;
		/// <summary>
		/// Read from the "ExportType" extra; it picks both the button text and which export path
		/// the click runs, and values matching neither case fall through both switches.
		/// </summary>
		ExportTarget exportTarget;

		/// <summary>
		/// Only single-file formats are listed; the detail CSV makes one file per work segment, so
		/// WriteFilesToPath handles it separately.
		/// </summary>
		List<InfoListItem> exportInfoList;
		
		/// <summary>
		/// Holds the step to run once storage permission arrives. It is set only when a runtime
		/// request is made. A second request before the answer replaces the first step. An activity
		/// recreated while the request was shown has no step, so the answer only grants the permission.
		/// </summary>
		Action doWhenStoragePermissionGranted;
		#endregion

		#region Properties
		/// <summary>
		/// App-specific external directory that holds email attachments and is swept by
		/// RemoveStaleAttachmentFiles.
		/// </summary>
		string AttachmentsPath => 
			GetExternalFilesDir("Attachments").AbsolutePath;
		#endregion

		#region Methods
		/// <summary>
		/// Both up-navigation paths only finish, returning to whichever activity started this one.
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

		protected override void OnCreate(Bundle bundle)
		{
			Android.Util.Log.Info(TAG, "ExportActivity: OnCreate");
			base.OnCreate(bundle);

			// Hide notification bar if requested
			if (Model.Instance.Settings.HideStatus)
			{
				Window.SetFlags(Android.Views.WindowManagerFlags.Fullscreen, Android.Views.WindowManagerFlags.Fullscreen);
			}

			SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			// A missing extra yields -1; the index is used once, to look up the practice in the
			// history.
			practiceIndex = Intent.GetIntExtra("PracticeIndex", -1);
			exportTarget = (ExportTarget)Intent.GetIntExtra("ExportType", -1);

			// Remember - this is the actual Practice, not a copy!
			practice = Model.Instance.History.Practices[practiceIndex];

			SetContentView(Resource.Layout.ExportPracticePage);
			FindViewById<TextView>(Resource.Id.textViewHelp).SetTextColor(Color.Goldenrod);
			btnExport = FindViewById<Button>(Resource.Id.buttonExportPractice);
			btnExport.Click += BtnExport_Click;

			cbGPX = FindViewById<CheckBox>(Resource.Id.checkboxFormatGpx);
			cbKML = FindViewById<CheckBox>(Resource.Id.checkboxFormatKml);
			cbTCX = FindViewById<CheckBox>(Resource.Id.checkboxFormatTcx);
			cbSummaryCSV = FindViewById<CheckBox>(Resource.Id.checkboxFormatCsv);
			cbDetailCSV = FindViewById<CheckBox>(Resource.Id.checkboxFormatDetailCsv);

			// Each box starts from its own bit of the saved flags, e.g. saved GPX|TCX checks just
			// those two boxes.
			cbGPX.Checked = (Model.Instance.Settings.ExportFormats & ExportFormats.GPX) != 0;
			cbKML.Checked = (Model.Instance.Settings.ExportFormats & ExportFormats.KML) != 0;
			cbTCX.Checked = (Model.Instance.Settings.ExportFormats & ExportFormats.TCX) != 0;
			cbSummaryCSV.Checked = (Model.Instance.Settings.ExportFormats & ExportFormats.SummaryCSV) != 0;
			cbDetailCSV.Checked = (Model.Instance.Settings.ExportFormats & ExportFormats.DetailCSV) != 0;

			// The handlers are attached after the initial Checked values are set, so restoring the
			// settings does not write them back.
			cbGPX.CheckedChange += (s, e) => CheckBoxChanged();
			cbKML.CheckedChange += (s, e) => CheckBoxChanged();
			cbTCX.CheckedChange += (s, e) => CheckBoxChanged();
			cbSummaryCSV.CheckedChange += (s, e) => CheckBoxChanged();
			cbDetailCSV.CheckedChange += (s, e) => CheckBoxChanged();

			switch (exportTarget)
			{
				case ExportTarget.Email: btnExport.SetText("Compose email...", TextView.BufferType.Normal); break;
				case ExportTarget.USB: btnExport.SetText("Save to public storage...", TextView.BufferType.Normal); break;
			}

			// Each generator runs only when its file is written, so content reflects the practice
			// at export time.
			exportInfoList = new List<InfoListItem>
			{
				new InfoListItem(cbGPX, ".gpx", practice.ExportGpx),
				new InfoListItem(cbKML, ".kml", practice.ExportKml),
				new InfoListItem(cbTCX, ".tcx", practice.ExportTcx),
				new InfoListItem(cbSummaryCSV, ".csv", practice.ExportCsv)
			};
		}

		/// <summary>
		/// Rebuilds the whole flag set from all five boxes and saves it; with every box cleared the
		/// value is 0 and the button is disabled, so an export can't start with nothing selected.
		/// </summary>
		void CheckBoxChanged()
		{
			var formats = (ExportFormats)((cbGPX.Checked ? (int)ExportFormats.GPX : 0)
				| (cbKML.Checked ? (int)ExportFormats.KML : 0)
				| (cbTCX.Checked ? (int)ExportFormats.TCX : 0)
				| (cbSummaryCSV.Checked ? (int)ExportFormats.SummaryCSV : 0)
				| (cbDetailCSV.Checked ? (int)ExportFormats.DetailCSV : 0));
			btnExport.Enabled = formats != 0;
			Model.Instance.Settings.ExportFormats = formats;
		}

		void BtnExport_Click(object sender, EventArgs e)
		{			
			// Disable the button.
			btnExport.Enabled = false;
			// Any state other than mounted shows a dialog that can't be cancelled; its only button
			// closes the activity.
			if (Android.OS.Environment.ExternalStorageState != Android.OS.Environment.MediaMounted)
			{
				// Can't access external storage, so just bail.
				Android.App.AlertDialog alert = new Android.App.AlertDialog.Builder(this).Create();
				alert.SetTitle("Storage error");
				alert.SetMessage("Unable to write to external storage. Please try again later.");
				alert.SetIcon(Android.Resource.Drawable.IcDialogAlert);
				alert.SetButton((int)DialogButtonType.Positive, "Dismiss", delegate (object s, DialogClickEventArgs args)
				{
					Finish();
				});
				alert.SetCancelable(false);
				alert.Show();

				return;
			}

			// Cleanup runs before anything is written, so this export's files are never among
			// those removed.
			RemoveStaleAttachmentFiles();

			// Throw a non-specific progress.
			SetSupportProgressBarIndeterminate(true);
			SetSupportProgressBarIndeterminateVisibility(true);

			switch (exportTarget)
			{
				case ExportTarget.Email:
					DoEmailExport();
					break;
				case ExportTarget.USB:
					DoUsbExport();
					break;
			}
		}

		/// <summary>
		/// Compares each file's creation time with the local clock, e.g. a file created 25 hours
		/// ago is deleted and one created 23 hours ago is kept.
		/// </summary>
		void RemoveStaleAttachmentFiles()
		{
			var filesToDelete = Directory.EnumerateFiles(AttachmentsPath);
			foreach (var file in filesToDelete)
			{
				var created = File.GetCreationTime(file);
				if (DateTime.Now - created > TimeSpan.FromDays(1))
				{
					File.Delete(file);
				}
			}
		}

		/// <summary>
		/// Runs the step at once when the permission is already held; otherwise it stores the step
		/// and returns, and the step runs only later from OnRequestPermissionsResult, so callers
		/// can't assume it has run when this returns.
		/// </summary>
		void CheckExternalStoragePermission(Action doWhenGranted)
		{
			// Although the manifest contains a declaration to use WRITE_EXTERNAL_STORAGE permission, this is apparently not sufficient to actually get it on Android 6+. Instead, we have to request it at runtime.
			if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.WriteExternalStorage) == Permission.Granted)
			{
				Android.Util.Log.Info(TAG, "ExportActivity: Storage permission already granted.");
				// We already have permission
				doWhenGranted();
			}
			else
			{
				// Request storage permission.
				Android.Util.Log.Info(TAG, "ExportActivity: Requesting permission.");
				doWhenStoragePermissionGranted = doWhenGranted;
				ActivityCompat.RequestPermissions(this, new[] { Manifest.Permission.WriteExternalStorage }, REQUEST_STORAGE);
			}
		}

		void DoUsbExport()
		{
			// Need to have write permission to external storage. Trigger the request, and when received call back to FinishUsbExport().
			CheckExternalStoragePermission(FinishUsbExport);
		}

		void FinishUsbExport()
		{
			Android.Util.Log.Info(TAG, "FinishUsbExport called");

			// The public "CrewNerd" directory is created on first use; files with the same name
			// are overwritten.
			var exportPath = Android.OS.Environment.GetExternalStoragePublicDirectory("CrewNerd").AbsolutePath;
			if (!Directory.Exists(exportPath))
			{
				Directory.CreateDirectory(exportPath);
			}

			// File URIs aren't collected here because nothing is handed to another app.
			WriteFilesToPath(exportPath);
			SetSupportProgressBarIndeterminateVisibility(false);
			Finish();
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			Android.Util.Log.Info(TAG, "OnRequestPermissionResult called");
			if (requestCode == REQUEST_STORAGE)
			{
				Android.Util.Log.Info(TAG, "OnRequestPermissionResult result received for storage permission.");

				// Only a single-element result marked Granted counts as consent; an empty array,
				// as from an interrupted request, takes the denial path.
				if ((grantResults.Length == 1) && (grantResults[0] == Permission.Granted))
				{
					Android.Util.Log.Info(TAG, "Permission to write to external storage was granted.");
					doWhenStoragePermissionGranted?.Invoke();
				}
				else
				{
					Android.Util.Log.Info(TAG, "Permission to write to external storage was denied - aborting export");

					// Denial ends the export: dismissing the dialog closes the activity.
					Android.App.AlertDialog alert = new Android.App.AlertDialog.Builder(this).Create();
					alert.SetTitle("Export aborted");
					alert.SetMessage("Aborting export because permission wasn't granted to write to external storage.");
					alert.SetIcon(Android.Resource.Drawable.IcDialogAlert);
					alert.SetButton((int)DialogButtonType.Positive, "Dismiss", delegate (object s, DialogClickEventArgs args)
					{
						Finish();
					});
					alert.SetCancelable(false);
					alert.Show();
				}
			}
			else
			{
				Android.Util.Log.Info(TAG, "OnRequestPermissionResult: 'other' permission result received");
				// Some other permission result
				base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			}
		}

		void DoEmailExport()
		{
			// Need to have write permission to external storage. Trigger the request, and when received call back to FinishEmailExport().
			CheckExternalStoragePermission(FinishEmailExport);
		}

		/// <summary>
		/// Attachments get content URIs from the FileProvider, so the mail app reads them through
		/// URIs rather than file paths.
		/// </summary>
		void FinishEmailExport()
		{
			var uriList = new List<IParcelable>();
			WriteFilesToPath(AttachmentsPath, uriList, true);

			Intent intent = new Intent(Intent.ActionSendMultiple);
			// The "message/rfc822" type limits the chooser to apps that handle email.
			intent.SetType("message/rfc822");
			intent.PutParcelableArrayListExtra(Intent.ExtraStream, uriList);

			// The subject uses the practice start in local time and is also the first line of the
			// body.
			var subject = string.Format("CrewNerd data for practice on {0} at {1}", practice.PracticeStartTime.LocalDateTime.ToShortDateString(), practice.PracticeStartTime.LocalDateTime.ToLongTimeString());

			var sb = new StringBuilder();
			sb.AppendLine(subject);
			// The distance is formatted by DistanceToString and labelled with the units from
			// Settings.
			sb.AppendFormat("Total distance: {0} {1}", DistanceToString.Convert(practice.TotalDistance), Settings.DistanceUnits);
			sb.AppendLine();
			sb.AppendFormat("Boat: {0}", practice.BoatName);
			sb.AppendLine();
			sb.AppendFormat("Athletes: {0}", practice.AthleteNames);
			sb.AppendLine();
			sb.AppendFormat("Notes: {0}", practice.Description);
			sb.AppendLine();

			intent.PutExtra(Intent.ExtraSubject, subject);
			intent.PutExtra(Intent.ExtraText, sb.ToString());

			// The chooser runs as its own activity, so this one can finish right after starting
			// it.
			StartActivity(Intent.CreateChooser(intent, "Select email account..."));
			SetSupportProgressBarIndeterminateVisibility(false);
			Finish();
		}

		/// <summary>
		/// Item1 is the checkbox, Item2 is the suffix added to the practice's exported file name,
		/// and Item3 produces the file's text.
		/// </summary>
		class InfoListItem : Tuple<CheckBox, string, Func<string>>
		{
			public InfoListItem(CheckBox cb, string suffix, Func<string> generator)
				: base(cb, suffix, generator)
			{
			}
		}

		/// <summary>
		/// When uriList is given, one URI per written file is added, as a content URI if
		/// useContentUrl is set and as a file URI otherwise. Detail CSV names use the 1-based
		/// workout position and the segment's interval number, e.g. interval 3 of the second
		/// workout gives "&lt;name&gt;_W2Int3.csv".
		/// </summary>
		void WriteFilesToPath(string path, List<IParcelable> uriList = null, bool useContentUrl = false)
		{
			foreach (var info in exportInfoList)
			{
				if (info.Item1.Checked)
				{
					var filename = Path.Combine(path, practice.ExportedFileName + info.Item2);
					File.WriteAllText(filename, info.Item3());
					Java.IO.File jFile = new Java.IO.File(filename);
					// Marks the file readable with the owner-only flag set.
					jFile.SetReadable(true, true);
					// FileProvider uses the authority string to find the provider that serves
					// these files.
					var uri = (useContentUrl
						? FileProvider.GetUriForFile(this, "com.welvotor.crewnerd.provider", jFile)
						: Android.Net.Uri.FromFile(jFile)
					);

					uriList?.Add(uri);
				}
			}

			if (cbDetailCSV.Checked)
			{
				for (int i = 0; i < practice.Workouts.Count; i++)
				{
					foreach (var seg in practice.Workouts[i].WorkSegments)
					{
						var filename = Path.Combine(path, string.Format("{0}_W{1}Int{2}.csv", practice.ExportedFileName, i + 1, seg.IntervalNumber));
						File.WriteAllText(filename, seg.ExportCsv(practice.PracticeStartTime));
						Java.IO.File jFile = new Java.IO.File(filename);
						jFile.SetReadable(true, true);
						var uri = (useContentUrl
							? FileProvider.GetUriForFile(this, "com.welvotor.crewnerd.provider", jFile)
							: Android.Net.Uri.FromFile(jFile)
						);

						uriList?.Add(uri);
					}
				}

			}
		}
		#endregion
	}

	/// <summary>
	/// Converts the value from display speed units to metres per second, turns that into a pace
	/// string, and appends it to the buffer one char at a time as code points.
	/// </summary>
	class PaceFormatter : DecimalFormat
	{
		public override Java.Lang.StringBuffer Format(double value, Java.Lang.StringBuffer buffer, FieldPosition position)
		{
			var paceString = UIHelpers.PaceStringFromSpeed(UIHelpers.SpeedUnitsToMps((float)value), true, true, false);

			// I'm slightly concerned about this going beyond System.Char, but for now just leave.
			foreach (char c in paceString)
			{
				buffer.AppendCodePoint(c);
			}
			return buffer;
		}
	}
}
