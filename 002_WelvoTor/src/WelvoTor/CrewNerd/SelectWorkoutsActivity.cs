/*
 * Lets the user tick workouts of one stored practice and export them as files or upload them to an
 * online service. OnCreate picks the practice by the index in the launching intent and fills a
 * list of flags, all true at first, which the adapter, the click handler and every export routine
 * share. The start button dispatches on the export type: file types go through an email-or-folder
 * dialog, and a chosen folder comes back through OnActivityResult before files are written.
 * Uploads show a wait dialog and then a result dialog, both held in activeDialog, which OnPause
 * dismisses.
 */
#define TRACE

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using AndroidX.DocumentFile.Provider;
using Java.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelvoTor.CrewNerd.Converters;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xam.Plugin.Mixpanel.Android;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using ActionBar = AndroidX.AppCompat.App.ActionBar;

namespace WelvoTor.CrewNerd
{
    [Activity(Label = "Select workouts", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Exported = false, Icon = "@drawable/crewnerdicon")]
    public class SelectWorkoutsActivity : AppCompatActivity
    {
        /// <summary>
        /// Pairs the folder-picker launch in DoUsbExport with the check in OnActivityResult;
        /// results carrying any other code go only to the base handler.
        /// </summary>
        private const int ChooseExportFolderRequestCode = 88;
        /// <summary>
        /// FileProvider authority used to turn temp files in CacheDir into content URIs for the
        /// email intent; GetUriForFile needs a provider registered under this name whose paths
        /// cover the cache directory.
        /// </summary>
        private const string Authority = "com.welvotor.crewnerd.provider";
        private readonly string TAG = typeof(SelectWorkoutsActivity).Name;

        private Practice practice;
        /// <summary>
        /// Decides both which action the start button runs and which files WriteFilesToUri writes.
        /// </summary>
        private ExportType exportType;
        private int practiceIndex;
        /// <summary>
        /// The dialog currently shown, if any. Each new dialog overwrites it, OnPause dismisses and
        /// clears it, and the upload methods test it for null after their await to decide whether
        /// to show a result.
        /// </summary>
        private AlertDialog activeDialog;
        /// <summary>
        /// One flag per workout, in the same order as practice.Workouts. The adapter reads it to
        /// draw check marks, ListItemClick writes it, and every export passes the whole list to the
        /// practice's export functions.
        /// </summary>
        private List<bool> SelectedWorkouts;
        private Android.Widget.Button btnStartExport;

        protected override void OnCreate(Bundle bundle)
        {
            Log.Info(TAG, "SelectWorkoutsActivity: OnCreate");
            base.OnCreate(bundle);

            // With HideStatus set, the window goes full screen and the status bar is hidden.
            if (Model.Instance.Settings.HideStatus)
                Window.SetFlags(Android.Views.WindowManagerFlags.Fullscreen, Android.Views.WindowManagerFlags.Fullscreen);

            // The -1 defaults are not checked here, so the caller must pass both extras, with an
            // index that exists in History.Practices.
            practiceIndex = Intent.GetIntExtra("PracticeIndex", -1);
            exportType = (ExportType)Intent.GetIntExtra("ExportType", -1);
            practice = Model.Instance.History.Practices[practiceIndex];
			// Every workout starts selected; with three workouts the list is [true, true, true],
			// so an export works without touching the list.
			SelectedWorkouts = new List<bool>(practice.Workouts.Count);
			for (int i = 0; i < practice.Workouts.Count; i++)
				SelectedWorkouts.Add(true);

            SetContentView(Resource.Layout.select_workouts);

            SupportActionBar.NavigationMode = ActionBar.NavigationModeStandard;
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var workoutList = FindViewById<Android.Widget.ListView>(Resource.Id.workoutList);
            // The adapter gets this same list instance, so toggles made in ListItemClick show
            // whenever a row is redrawn.
            workoutList.Adapter = new SelectWorkoutsListAdapter(this, practice.Workouts, SelectedWorkouts);
            btnStartExport = FindViewById<Android.Widget.Button>(Resource.Id.btnStartExport);
            btnStartExport.Click += BtnStartExport_Click;

            workoutList.RequestFocus();
            workoutList.ItemClick += ListItemClick;
        }

        protected override void OnPause()
        {
            base.OnPause();

            // Dismissing here keeps a dialog from outliving the paused window. Clearing the field
            // also makes a pending upload skip its result dialog, because it checks activeDialog
            // for null after the await.
            if (activeDialog != null)
            {
                if (activeDialog.IsShowing)
                    activeDialog.Dismiss();
                activeDialog = null;
            }
        }

        /// <summary>
        /// Both up-navigation paths end the activity and report Canceled to the caller.
        /// </summary>
        public override bool OnSupportNavigateUp()
        {
            SetResult(Android.App.Result.Canceled);
            Finish();
            return true;
        }

        public override bool OnNavigateUp()
        {
            SetResult(Android.App.Result.Canceled);
            Finish();
            return true;
        }

        /// <summary>
        /// Logs the export type to analytics when a client exists, then dispatches on it; an export
        /// type not listed in the switch does nothing.
        /// </summary>
        private void BtnStartExport_Click(object sender, System.EventArgs e)
        {
            if (Model.Instance.MixpanelAPI != null)
                Model.Instance.MixpanelAPI.TrackMap("ExportPractice", new System.Collections.Generic.Dictionary<string, Java.Lang.Object>()
                {
                    {"Type", exportType.ToString()}
                });

            switch (exportType)
            {
                case ExportType.Sportlyzer:
                    SendToSportlyzer();
                    break;
                case ExportType.TrainingPeaks:
                    SendToTrainingPeaks();
                    break;
                case ExportType.Concept2:
                    SendToConcept2();
                    break;
                case ExportType.Strava:
                    SendToStrava();
                    break;
                // The five file types share the delivery choice; which files get written is
                // decided later in WriteFilesToUri from exportType.
                case ExportType.TCX:
                case ExportType.KML:
                case ExportType.GPX:
                case ExportType.CSV:
                case ExportType.AllFiles:
                    ChooseFileDelivery();
                    break;
            }
        }

        /// <summary>
        /// Email is the negative button and USB the positive one; cancelling the dialog just closes
        /// it and leaves the activity open for another try.
        /// </summary>
        private void ChooseFileDelivery()
        {
            activeDialog = new AlertDialog.Builder(this)
                .SetTitle("Choose delivery method")
                .SetIcon(Resource.Drawable.crewnerdicon)
                .SetMessage("Select how to deliver the exported file.")
                .SetNegativeButton("Email", (s, e) => { DoFileExport(ExportTarget.Email); })
                .SetPositiveButton("USB", (s, e) => { DoFileExport(ExportTarget.USB); })
                .SetCancelable(true)
                .Create();
            activeDialog.Show();
        }

        private void DoFileExport(ExportTarget exportTarget)
        {
            if (Model.Instance.MixpanelAPI != null)
                Model.Instance.MixpanelAPI.TrackMap("FileExport", new System.Collections.Generic.Dictionary<string, Java.Lang.Object>()
                {
                    {"Via", exportTarget.ToString()}
                });

            // Only USB delivery needs mounted external storage, because email writes temp files
            // into CacheDir. Dismissing this error ends the activity with Canceled.
            if (Android.OS.Environment.ExternalStorageState != Android.OS.Environment.MediaMounted && exportTarget == ExportTarget.USB)
            {
                activeDialog = new AlertDialog.Builder(this)
                    .SetTitle("Storage error")
                    .SetMessage("Unable to write to external storage. Please try again later.")
                    .SetIcon(Resource.Drawable.crewnerdicon)
                    .SetPositiveButton("Dismiss", (s, args) =>
                    {
                        activeDialog = null;
                        SetResult(global::Android.App.Result.Canceled);
                        Finish();
                    })
                    .SetCancelable(false)
                    .Create();
                activeDialog.Show();
                return;
            }

            // Shows the indeterminate progress indicator while files are produced.
            SetSupportProgressBarIndeterminate(true);
            SetSupportProgressBarIndeterminateVisibility(true);

            switch (exportTarget)
            {
                // Email path: files are written and the chooser is started synchronously, then the
                // activity finishes with Ok without waiting for the mail app.
                case ExportTarget.Email:
                    DoEmailExport();
                    SetSupportProgressBarIndeterminateVisibility(false);
                    SetResult(global::Android.App.Result.Ok);
                    Finish();
                    break;
                // USB path: only the folder picker starts here. Files are written when
                // OnActivityResult receives the chosen tree URI, and the indicator is turned off
                // there on success.
                case ExportTarget.USB:
                    DoUsbExport();
                    break;
            }
        }

        private void DoUsbExport()
        {
            // Opens the system picker for a document tree, in which the user can choose or create
            // the folder the files go into.
            var opendocIntent = new Intent("android.intent.action.OPEN_DOCUMENT_TREE");
            StartActivityForResult(Intent.CreateChooser(opendocIntent, "Select (or create) output folder for export"), ChooseExportFolderRequestCode);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            // Handles only the folder request when it returns Ok with data; a cancelled picker
            // leaves the activity open with no dialog.
            if (requestCode == ChooseExportFolderRequestCode && resultCode == global::Android.App.Result.Ok && data != null)
            {
                try {
                    // A null uriList makes the writers create files in the chosen tree instead of
                    // temp files.
                    WriteFilesToUri(data.Data, null);
                    SetSupportProgressBarIndeterminateVisibility(false);
                    activeDialog = new AlertDialog.Builder(this)
                        .SetIcon(Resource.Drawable.crewnerdicon)
                        .SetCancelable(false)
                        .SetPositiveButton("Dismiss", (s, e) => 
                        {
                            activeDialog = null;
                            SetResult(Android.App.Result.Ok);
                            Finish();
                        })
                        .SetTitle("Export completed")
                        .SetMessage("Your workout data was exported to public storage successfully.")
                        .Create();
                    activeDialog.Show();
                }
                catch (Exception ex)
                {
                    activeDialog = new AlertDialog.Builder(this)
                        .SetIcon(Resource.Drawable.crewnerdicon)
                        .SetCancelable(false)
                        .SetPositiveButton("Dismiss", (s, e) => 
                        {
                            activeDialog = null;
                            SetResult(Android.App.Result.Ok);
                            Finish();
                        })
                        .SetTitle("Export failed")
                        .SetMessage("Unable to store the exported data: " + ex.Message)
                        .Create();
                    activeDialog.Show();
                }
            }
            // The base handler is called for every result, whether handled above or not.
            base.OnActivityResult(requestCode, resultCode, data);
        }

        private void DoEmailExport()
        {
            // WriteFilesToUri fills this with one content URI per temp file, in the order the
            // files are written, and the list becomes the attachments.
            List<Android.OS.IParcelable> uriList = new List<Android.OS.IParcelable>();
            WriteFilesToUri(null, uriList);

            var intent = new Intent(Android.Content.Intent.ActionSendMultiple);
            // The message/rfc822 type limits the chooser to apps that handle email.
            intent.SetType("message/rfc822");
            intent.PutParcelableArrayListExtra(Android.Content.Intent.ExtraStream, uriList);
            intent.AddFlags(ActivityFlags.NewTask);

            // The subject uses the local date and time of the practice start. The body repeats it,
            // then lists distance in the user's units, boat, athletes and notes, one per line.
            var msgSubject = string.Format("CrewNerd data for practice on {0} at {1}", practice.PracticeStartTime.LocalDateTime.ToShortDateString(), practice.PracticeStartTime.LocalDateTime.ToLongTimeString());
            var sb = new StringBuilder();
            sb.AppendLine(msgSubject);
            // AppendFormat does not end the line, hence the AppendLine after each field.
            sb.AppendFormat("Total distance: {0} {1}", DistanceToString.Convert(practice.TotalDistance), Settings.DistanceUnits);
            sb.AppendLine();
            sb.AppendFormat("Boat: {0}", practice.BoatName);
            sb.AppendLine();
            sb.AppendFormat("Athletes: {0}", practice.AthleteNames);
            sb.AppendLine();
            sb.AppendFormat("Notes: {0}", practice.Description);
            sb.AppendLine();
            intent.PutExtra(Android.Content.Intent.ExtraSubject, msgSubject);
            intent.PutExtra(Android.Content.Intent.ExtraText, sb.ToString());
            StartActivity(Intent.CreateChooser(intent, "Select email account..."));
        }

        /// <summary>
        /// A set baseUri with a null uriList writes into that tree; a null baseUri with a list
        /// writes temp files and collects their URIs. Example: AllFiles with one selected workout
        /// holding two work segments writes gpx, kml, tcx and csv plus two interval CSVs, six files
        /// in all. An export type not listed writes nothing.
        /// </summary>
        private void WriteFilesToUri(global::Android.Net.Uri baseUri, List<Android.OS.IParcelable> uriList)
        {
            switch (exportType)
            {
                case ExportType.GPX:
                    WriteFileToUri(baseUri, practice.ExportGpx, ".gpx", "application/gpx+xml", uriList);
                    break;
                case ExportType.KML:
                    WriteFileToUri(baseUri, practice.ExportKml, ".kml", "application/vnd.google-earth.kml+xml", uriList);
                    break;
                case ExportType.TCX:
                    WriteFileToUri(baseUri, practice.ExportTcx, ".tcx", "application/vnd.garmin.tcx+xml", uriList);
                    break;
                case ExportType.CSV:
                    WriteFileToUri(baseUri, practice.ExportCsv, ".csv", "text/csv", uriList);
                    WriteIntervalFilesToUri(baseUri, ".csv", "text/csv", uriList);
                    break;
                case ExportType.AllFiles:
                    WriteFileToUri(baseUri, practice.ExportGpx, ".gpx", "application/gpx+xml", uriList);
                    WriteFileToUri(baseUri, practice.ExportKml, ".kml", "application/vnd.google-earth.kml+xml", uriList);
                    WriteFileToUri(baseUri, practice.ExportTcx, ".tcx", "application/vnd.garmin.tcx+xml", uriList);
                    WriteFileToUri(baseUri, practice.ExportCsv, ".csv", "text/csv", uriList);
                    WriteIntervalFilesToUri(baseUri, ".csv", "text/csv", uriList);
                    break;
            }
        }

        /// <summary>
        /// exportFunction receives the selection flags and returns the file text, which is written
        /// as UTF-8 bytes; a non-null uriList selects temp-file mode.
        /// </summary>
        private void WriteFileToUri(global::Android.Net.Uri baseUri, Func<List<bool>, string> exportFunction, string fileSuffix, string mimeType, List<Android.OS.IParcelable> uriList)
        {
            Stream outputStream;

            if (uriList != null)
            {
                // Create a temp file for emailing
                var tempFile = Java.IO.File.CreateTempFile(practice.ExportedFileName + "-", fileSuffix, CacheDir);
                // The temp file is only marked for deletion when the VM exits, so it stays in the
                // cache directory while the mail app reads it.
                tempFile.DeleteOnExit();
                var uriForFile = FileProvider.GetUriForFile(this, Authority, tempFile);
                outputStream = ContentResolver.OpenOutputStream(uriForFile, "w");
                uriList.Add(uriForFile);
            }
            else
            {   // Create file for export
                // In the chosen tree the file name is exactly ExportedFileName plus the suffix, so
                // all files of one practice share a base name.
                var outputDir = DocumentFile.FromTreeUri(this, baseUri);
                var outputFile = outputDir.CreateFile(mimeType, practice.ExportedFileName + fileSuffix);
                outputStream = ContentResolver.OpenOutputStream(outputFile.Uri, "w");
            }
            // The stream is closed even if the export function or the write throws; the exception
            // then reaches the caller.
            try
            {
                var outputData = UTF8Encoding.UTF8.GetBytes(exportFunction(SelectedWorkouts));
                outputStream.Write(outputData, 0, outputData.Length);
            }
            finally
            {
                outputStream.Close();
            }
        }

        /// <summary>
        /// Writes one CSV per work segment of every selected workout; unselected workouts are
        /// skipped entirely. Example: the second workout (i = 1) with interval number 3 becomes
        /// "&lt;base&gt;_W2Int3.csv" in the folder, or "&lt;base&gt;_W2Int3-&lt;generated&gt;.csv"
        /// as a temp file.
        /// </summary>
        private void WriteIntervalFilesToUri(global::Android.Net.Uri baseUri, string fileSuffix, string mimeType, List<Android.OS.IParcelable> uriList)
        {
            DocumentFile outputDir = null;

            for (int i = 0; i < practice.Workouts.Count; i++)
            {
                if (!SelectedWorkouts[i])
                    continue;

                foreach (var segment in practice.Workouts[i].WorkSegments)
                {
                    Stream outputStream;
                    if (uriList != null)
                    {
                        // Create a temp file for emailing
                        var tempFile = Java.IO.File.CreateTempFile(string.Format("{0}_W{1}Int{2}-", practice.ExportedFileName, i + 1, segment.IntervalNumber), fileSuffix, CacheDir);
                        tempFile.DeleteOnExit();
                        var uriForFile = FileProvider.GetUriForFile(this, Authority, tempFile);
                        outputStream = ContentResolver.OpenOutputStream(uriForFile, "w");
                        uriList.Add(uriForFile);
                    }
                    else
                    {   // Create file for export
                        // outputDir is rebuilt from baseUri for each segment written to the tree.
                        if (baseUri != null)
                            outputDir = DocumentFile.FromTreeUri(this, baseUri);
                        var outputFile = outputDir.CreateFile(mimeType, string.Format("{0}_W{1}Int{2}.csv", practice.ExportedFileName, i + 1, segment.IntervalNumber));
                        outputStream = ContentResolver.OpenOutputStream(outputFile.Uri, "w");
                    }
                    try
                    {
                        // Each segment formats its own CSV, relative to the practice start time.
                        var outputData = UTF8Encoding.UTF8.GetBytes(segment.ExportCsv(practice.PracticeStartTime));
                        outputStream.Write(outputData, 0, outputData.Length);
                    }
                    finally
                    {
                        outputStream.Close();
                    }
                }
            }
        }

		/// <summary>
		/// Rows are CheckedTextViews from the adapter's layout. The toggled state is copied into
		/// SelectedWorkouts at the row's position, and the button is enabled when any workout is
		/// ticked.
		/// </summary>
		private void ListItemClick(object sender, Android.Widget.AdapterView.ItemClickEventArgs e)
		{
			var view = e.View as Android.Widget.CheckedTextView;
			view.Checked = !view.Checked;

			SelectedWorkouts[e.Position] = view.Checked;
            // For CSV the button stays enabled with nothing ticked: the practice-level CSV is
            // still written with all flags false, while the interval loop then writes nothing.
            btnStartExport.Enabled = SelectedWorkouts.Any(i => i) || exportType == ExportType.CSV;
		}

        /// <summary>
        /// Shows a wait dialog that cannot be cancelled, builds the payload from the selected
        /// workouts and awaits the upload. A result of "OK" counts as success, and any other string
        /// is shown as the failure message.
        /// </summary>
        private async void SendToConcept2()
        {
            activeDialog = new AlertDialog.Builder(this)
                .SetTitle("Uploading data")
                .SetMessage("Please wait while your data is uploaded to the Concept2 Logbook")
                .SetIcon(Resource.Drawable.crewnerdicon)
                .SetCancelable(false)
                .Create();
            // Clearing the field on dismiss is what the null check after the upload relies on. It
            // is cleared only while it still holds this dialog: the listener can run after the
            // result dialog has taken its place.
            activeDialog.DismissEvent += (s, e) => { if (activeDialog == s) activeDialog = null; };
            activeDialog.Show();

            JArray data = practice.ExportConcept2(SelectedWorkouts);

            var result = await Concept2Auth.UploadAsync(this, this, data);
            // Null here means the field was cleared during the upload, by OnPause or the dismiss
            // listener, so no result dialog appears and the activity stays open.
            if (activeDialog != null)
            {
                if (activeDialog.IsShowing)
                    activeDialog.Dismiss();

                activeDialog = new AlertDialog.Builder(this)
                    .SetIcon(Resource.Drawable.crewnerdicon)
                    .SetCancelable(false)
                    .SetPositiveButton("Dismiss", (s, e) =>
                    {
                        // Dismissing the result finishes the activity with Ok, whether the upload
                        // succeeded or not.
                        activeDialog = null;
                        SetResult(global::Android.App.Result.Ok);
                        Finish();
                    })
                    .SetTitle(result == "OK" ? "Upload Successful" : "Upload failed")
                    .SetMessage(result == "OK" ? "Your workout data was uploaded successfully." : result)
                    .Create();
                activeDialog.Show();
            }
        }

        /// <summary>
        /// Same flow as the Concept2 upload, but the payload is PWX text sent under the practice's
        /// export file name with a .pwx suffix.
        /// </summary>
        private async void SendToTrainingPeaks()
        {
            activeDialog = new AlertDialog.Builder(this)
            .SetTitle("Uploading data")
            .SetMessage("Please wait while your data is uploaded to TrainingPeaks.com")
            .SetIcon(Resource.Drawable.crewnerdicon)
            .SetCancelable(false)
            .Create();
            activeDialog.DismissEvent += (s, e) =>
            {
                if (activeDialog == s)
                    activeDialog = null;
            };
            activeDialog.Show();

            var fileContents = practice.ExportPwx(SelectedWorkouts);
            var fileName = practice.ExportedFileName + ".pwx";

            var result = await TrainingPeaksAuth.UploadAsync(this, fileContents, fileName);
            if (activeDialog != null)
            {
                if (activeDialog.IsShowing)
                    activeDialog.Dismiss();

                activeDialog = new AlertDialog.Builder(this)
                    .SetIcon(Resource.Drawable.crewnerdicon)
                    .SetCancelable(false)
                    .SetPositiveButton("Dismiss", (s, e) =>
                    {
                        activeDialog = null;
                        SetResult(global::Android.App.Result.Ok);
                        Finish();
                    })
                    .SetTitle(result == "OK" ? "Upload Successful" : "Upload failed")
                    .SetMessage(result == "OK" ? "Your workout data was uploaded successfully." : result)
                    .Create();
                activeDialog.Show();
            }
        }

        /// <summary>
        /// Same flow again, but the practice and the flags go straight to the upload call, which
        /// builds its own payload.
        /// </summary>
        private async void SendToStrava()
        {
            activeDialog = new AlertDialog.Builder(this)
                .SetTitle("Uploading data")
                .SetMessage("Please wait while your data is uploaded to Strava")
                .SetIcon(Resource.Drawable.crewnerdicon)
                .SetCancelable(false)
                .Create();
            activeDialog.DismissEvent += (s, e) =>
            {
                if (activeDialog == s)
                    activeDialog = null;
            };
            activeDialog.Show();

            var result = await StravaAuth.UploadAsync(this, practice, SelectedWorkouts);

            if (activeDialog != null)
            {
                if (activeDialog.IsShowing)
                    activeDialog.Dismiss();

                activeDialog = new AlertDialog.Builder(this)
                    .SetIcon(Resource.Drawable.crewnerdicon)
                    .SetCancelable(false)
                    .SetPositiveButton("Dismiss", (s, e) =>
                    {
                        activeDialog = null;
                        SetResult(global::Android.App.Result.Ok);
                        Finish();
                    })
                    .SetTitle(result == "OK" ? "Upload Successful" : "Upload failed")
                    .SetMessage(result == "OK" ? "Your workout data was uploaded successfully." : result)
                    .Create();
                activeDialog.Show();
            }
        }

        /// <summary>
        /// Two steps: an authorizing GET returns an agreement and a user id, then one POST is made
        /// per JSON string from ExportSportlyzer. No dismiss listener is attached here, so after
        /// the awaits only OnPause can have cleared activeDialog.
        /// </summary>
        private async void SendToSportlyzer()
        {
            activeDialog = new AlertDialog.Builder(this)
                .SetTitle("Uploading data")
                .SetMessage("Please wait while your data is uploaded to Sportlyzer.com")
                .SetIcon(Resource.Drawable.crewnerdicon)
                .SetCancelable(false)
                .Create();
            activeDialog.Show();

            const string authPartnerString = "YOUR_SPORTLYZER_PARTNER_SECRET";
            // The user name and password from settings are escaped so that characters such as & or
            // = cannot break the query string.
            string authUrl = string.Format("https://api.sportlyzer.com/auth?partner=crewnerd&secret={0}&email={1}&password={2}", authPartnerString, Uri.EscapeDataString(Model.Instance.Settings.SportlyzerUserName), Uri.EscapeDataString(Model.Instance.Settings.SportlyzerPassword));

            // The same encoding decodes every response and encodes every workout body.
            var encoding = Encoding.Default;
            var httpClient = new WebClient();
            try
            {
                var response = await httpClient.DownloadDataTaskAsync(authUrl);
                var json = JObject.Parse(encoding.GetString(response));
                // Any status other than exactly "accepted" (ordinal, case-sensitive) aborts with
                // the server's error text; a missing status yields null, which also fails the
                // comparison.
                if (string.CompareOrdinal(json.Value<string>("status"), "accepted") != 0)
                    throw new WebException(json.Value<string>("error"));
                var agreementHash = json.Value<string>("agreement");
                var userId = json.Value<string>("user");
                // Uploads are awaited one after another; the first failure stops the rest, and
                // workouts already sent stay uploaded.
                foreach (var json_to_send in practice.ExportSportlyzer(SelectedWorkouts))
                {
                    var uploadUrl = string.Format("https://api.sportlyzer.com/workout?partner=crewnerd&user={0}&agreement={1}", userId, agreementHash);
                    var uploadResponse = await httpClient.UploadDataTaskAsync(uploadUrl, "POST", encoding.GetBytes(json_to_send));
                    var uploadJson = JObject.Parse(encoding.GetString(uploadResponse));
                    // Each workout's reply must report the status "ok", compared the same way.
                    if (string.CompareOrdinal(uploadJson.Value<string>("status"), "ok") != 0)
                        throw new WebException(uploadJson.Value<string>("error"));
                }

                if (activeDialog != null)
                {
                    if (activeDialog.IsShowing)
                        activeDialog.Dismiss();

                    activeDialog = new AlertDialog.Builder(this)
                        .SetTitle("Upload Successful")
                        .SetMessage("Your workout data was uploaded successfully.")
                        .SetIcon(Resource.Drawable.crewnerdicon)
                        .SetCancelable(false)
                        .SetPositiveButton("Dismiss", (s, e) =>
                        {
                            activeDialog = null;
                            SetResult(global::Android.App.Result.Ok);
                            Finish();
                        })
                        .Create();
                    activeDialog.Show();
                }
            }
            catch (WebException ex)
            {
                if (activeDialog != null)
                {
                    if (activeDialog.IsShowing)
                        activeDialog.Dismiss();

                    activeDialog = new AlertDialog.Builder(this)
                        .SetTitle("Upload Failed")
                        .SetMessage(string.Format("Upload failed: {0}", ex.Message))
                        .SetIcon(Resource.Drawable.crewnerdicon)
                        .SetCancelable(false)
                        .SetPositiveButton("Dismiss", (s, e) => { activeDialog = null; })
                        .Create();
                    activeDialog.Show();
                }
            }
        }
    }

    /// <summary>
    /// Shows the practice's workouts as checkable rows. Each row's check state is read by position
    /// from the shared selections list, so that list must be at least as long as items.
    /// </summary>
    public class SelectWorkoutsListAdapter : Android.Widget.BaseAdapter<Workout>
    {
        private readonly WorkoutList items;
        private readonly AndroidX.AppCompat.App.AppCompatActivity context;
        private readonly List<bool> selections;

        public SelectWorkoutsListAdapter(AppCompatActivity context, WorkoutList items, List<bool> selections)
        {
            this.context = context;
            this.items = items;
            this.selections = selections;
        }

        /// <summary>
        /// The row position doubles as the item id.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override Workout this[int position]
        {
            get { return items[position]; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// Any exception from the base check is caught, and the row is then reported as disabled.
        /// </summary>
        public override bool IsEnabled(int position)
        {
            try
            {
                return base.IsEnabled(position);
            }
            catch (Exception)
            {
				return false;
            }
        }

        public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
        {
            var view = convertView; // re-use an existing view, if one is available
            if (view == null) // otherwise create a new one
            {
                view = context.LayoutInflater.Inflate(Android.Resource.Layout.SimpleListItemChecked, null);
                // The row is read out by accessibility services, with its checked state, so a
                // workout can be heard and ticked.
                view.ImportantForAccessibility = Android.Views.ImportantForAccessibility.Yes;
                view.SetAccessibilityDelegate(new Android.Views.View.AccessibilityDelegate());
            }
            // The first line of a row is the provider name and the second the summary. Checked is
            // set on every call because a recycled row still carries the previous row's state.
            var item = items[position];
            (view as Android.Widget.CheckedTextView).Text = item.Provider.Name + "\n" + item.Summary;
            (view as Android.Widget.CheckedTextView).Checked = selections[position];
            return view;
        }
    }
}
