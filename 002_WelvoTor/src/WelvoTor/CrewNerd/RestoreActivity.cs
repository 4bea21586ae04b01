/*
 * Restores app data from a zip backup that the user picks. OnCreate shows a warning dialog, and
 * Continue opens the system document picker. The picker's answer comes back to OnActivityResult,
 * which hands the opened stream to FinishRestore. FinishRestore checks the archive's marker
 * entries, then ReadBackupContents writes each .xml entry under the workout-library folder and
 * reloads the model. Each outcome is reported as an analytics event and ends in a non-cancelable
 * dialog whose button finishes the activity.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xam.Plugin.Mixpanel.Android.MPMetrics;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// Not exported, so only the app itself can start this screen.
    /// </summary>
    [Activity(Label = "Restore app data", Icon = "@drawable/crewnerdicon", Exported = false)]
    public class RestoreActivity : AppCompatActivity
    {
        private readonly string TAG = typeof(RestoreActivity).Name;
        /// <summary>
        /// Ties the document-picker request to its answer in OnActivityResult.
        /// </summary>
        private const int RestoreRequestCode = 1001;

        /// <summary>
        /// The class holds no state that needs releasing, so going up just finishes the activity.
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
            Android.Util.Log.Info(TAG, "RestoreActivity: OnCreate");

            base.OnCreate(bundle);

            if (Model.Instance.Settings.HideStatus)
            {
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // The restore starts at once and no content view is set; the user sees only dialogs.
            InitiateRestoreFlow();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            // Any exception while opening the picked document is caught here, including one from a
            // missing result Intent. It is reported and shown, and dismissing the message closes
            // the screen.
            if (requestCode == RestoreRequestCode)
            {
                try
                {
                    if (resultCode == Result.Ok)
                    {
                        // From here FinishRestore owns the stream and disposes it.
                        Stream zipStream = ContentResolver.OpenInputStream(data.Data);
                        FinishRestore(zipStream);
                    }
                    else
                    {
                        Finish();
                    }
                }
                catch (Exception e)
                {
                    Model.Instance.MixpanelAPI?.TrackMap("Restore", new Dictionary<string, Java.Lang.Object>() { { "Status", "Failed" }, { "Message", e.Message } });

                    var alert = new AlertDialog.Builder(this)
                                                .SetTitle("Restore error")                                                
                                                .SetMessage("Unable to read the backup file from the selected location: " + e.Message)                                                
                                                .SetIcon(Resource.Drawable.crewnerdicon)
                                                .SetPositiveButton("Dismiss", (s, e) => { Finish(); })
                                                .SetCancelable(false)
                                                .Create();
                    alert.RequestWindowFeature((int)WindowFeatures.Title);
                    alert.Show();
                }
            }
        }

        /// <summary>
        /// The dialog cannot be cancelled, so the user must choose. Continue opens the picker and
        /// Cancel finishes the activity.
        /// </summary>
        private void InitiateRestoreFlow()
        {
            var alert = new AlertDialog.Builder(this)
                                       .SetTitle("Restore from backup")                                        
                                       .SetMessage("When CrewNerd restores from a backup, your custom workouts and custom courses are REPLACED by those in the backup. However, the workout history in the backup ADDS to any history already present on the phone where the restore is done." +
                                                   System.Environment.NewLine + System.Environment.NewLine + "Press \"continue\" to select the backup file to be restored, or \"cancel\" to stop now.")                                        
                                       .SetPositiveButton("Continue", (s, e) =>
                                        {                                            
                                            StartLocationSelection();
                                        })
                                        .SetNegativeButton("Cancel", (s, e) => { Finish(); })                                        
                                        .SetIcon(Resource.Drawable.crewnerdicon)
                                        .SetCancelable(false)
                                        .Create();            
            alert.RequestWindowFeature((int)WindowFeatures.Title);
            alert.Show();            
        }

        /// <summary>
        /// ActionOpenDocument with CategoryOpenable and the zip MIME type limits the picker to zip
        /// documents that can be opened as a stream. The chooser wraps the request under the given
        /// prompt.
        /// </summary>
        private void StartLocationSelection()
        {
            Intent intent = new Intent(Intent.ActionOpenDocument);
            intent.AddCategory(Intent.CategoryOpenable);
            intent.SetType("application/zip");
            intent.PutExtra(Intent.ExtraTitle, "CrewNerdBackup.zip");
            StartActivityForResult(Intent.CreateChooser(intent, "Select a backup file to restore"), RestoreRequestCode);
        }

        /// <summary>
        /// Called from OnActivityResult, which does not wait for it. The checks run in order: an
        /// unreadable zip or no marker is refused as invalid, then a marker without the Android
        /// prefix is refused as an iPhone backup. Otherwise the contents are read.
        /// </summary>
        private async void FinishRestore(Stream zipStream)
        {
            // The stream, and the archive read from it, are closed when the restore ends.
            using var stream = zipStream;
            ZipArchive zipArchive = null;
            try
            {
                zipArchive = new ZipArchive(zipStream, ZipArchiveMode.Read);
            }
            catch (InvalidDataException)
            {
                // A file that is not a zip at all is refused below, as a zip without the marker is.
            }
            // A using with a null value is allowed. When declared in this order, the archive is
            // disposed before the stream.
            using var archive = zipArchive;
            if ((zipArchive == null) || !IsCrewNerdBackup(zipArchive))
            {
                Model.Instance.MixpanelAPI?.TrackMap("Restore", new Dictionary<string, Java.Lang.Object>() { { "Status", "Failed" }, { "Message", "Invalid zip file selected" } });

                var alert = new AlertDialog.Builder(this)
                                            .SetTitle("Restoring backup")
                                            .SetMessage("The selected zip file is not a valid CrewNerd backup.")
                                            .SetIcon(Resource.Drawable.crewnerdicon)
                                            .SetCancelable(false)
                                            .SetPositiveButton("Dismiss", (s, e) => { Finish(); })
                                            .Create();
                alert.RequestWindowFeature((int)WindowFeatures.Title);
                alert.Show();
                
                return;
            }

            if (!IsAndroidBackup(zipArchive))
            {
                Model.Instance.MixpanelAPI?.TrackMap("Restore", new Dictionary<string, Java.Lang.Object>() { { "Status", "Failed" }, { "Message", "Tried to restore from iPhone backup" } });

                var alert = new AlertDialog.Builder(this)
                                            .SetTitle("Restoring backup")
                                            .SetMessage("Backups created on an iPhone may not be restored on Android as the internal data formats are different.")
                                            .SetIcon(Resource.Drawable.crewnerdicon)
                                            .SetCancelable(false)
                                            .SetPositiveButton("Dismiss", (s, e) => { Finish(); })
                                            .Create();
                alert.RequestWindowFeature((int)WindowFeatures.Title);
                alert.Show();                

                return;
            }

            // Awaited so that the archive and stream stay open until every entry has been written.
            await ReadBackupContents(zipArchive);            
        }

        private async Task ReadBackupContents(ZipArchive zipArchive)
        {
            AlertDialog progressDialog = null;
            try
            {
                // Removing the file name from the library path leaves its folder, e.g.
                // "/x/files/WorkoutLibrary.xml" becomes "/x/files/". An empty result means the
                // current directory.
                var basePath = Model.Instance.WorkoutLibraryPath.Replace("WorkoutLibrary.xml", "");
                var baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
                // The trailing separator keeps the prefix check below from accepting a sibling
                // folder, e.g. "/x/files2/a.xml" does not start with "/x/files/".
                if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFullPath += Path.DirectorySeparatorChar;
                }

                // One entry (the marker) is left out of the total shown, e.g. 5 entries give "of
                // 4". Only written entries advance the counter.
                int numEntries = zipArchive.Entries.Count - 1;
                int numCurrentEntry = 1;

                progressDialog = new AlertDialog.Builder(this)
                                                .SetTitle("Restoring backup")
                                                .SetMessage(string.Format("Restoring file {0} of {1}", numCurrentEntry, numEntries))
                                                .SetIcon(Resource.Drawable.crewnerdicon)
                                                .SetCancelable(false)
                                                .Create();
                progressDialog.RequestWindowFeature((int)WindowFeatures.Title);
                progressDialog.Show();

                foreach (var entry in zipArchive.Entries)
                {
                    // Only .xml entries are restored. The marker and anything else are skipped and
                    // do not advance the counter.
                    if (!entry.Name.EndsWith(".xml"))
                    {
                        continue;
                    }

                    // GetFullPath resolves ".." parts, so an entry such as "../a.xml" resolves
                    // outside the base folder and is skipped. An entry in a subfolder keeps its
                    // relative path, and a missing subfolder makes the write throw into the catch
                    // below.
                    var destPath = Path.GetFullPath(Path.Combine(baseFullPath, entry.FullName));
                    if (!destPath.StartsWith(baseFullPath, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    progressDialog.SetMessage(string.Format("Restoring file {0} of {1}", numCurrentEntry, numEntries));
                    using var entryStream = entry.Open();
                    // The buffer is sized to the entry's uncompressed length. The loop repeats
                    // because ReadAsync may return fewer bytes than asked, and it stops early if
                    // the stream ends.
                    var entryData = new byte[entry.Length];
                    int totalRead = 0;
                    while (totalRead < entryData.Length)
                    {
                        int read = await entryStream.ReadAsync(entryData, totalRead, entryData.Length - totalRead);
                        if (read == 0)
                        {
                            break;
                        }
                        totalRead += read;
                    }

                    // Creates the file, or overwrites an existing one at the same path.
                    await File.WriteAllBytesAsync(destPath, entryData);

                    numCurrentEntry += 1;
                }

                progressDialog.Dismiss();
            }
            catch (Exception x)
            {
                Model.Instance.MixpanelAPI?.TrackMap("Restore", new Dictionary<string, Java.Lang.Object>() { { "Status", "Failed" }, { "Message", x.Message } });

                progressDialog?.Dismiss();

                var alert = new AlertDialog.Builder(this)
                                            .SetTitle("Restore Failed")                                            
                                            .SetMessage("An unexpected error occurred during the restore. Please report this to support@rowingapp.example.\n\nError: " + x.Message)                                            
                                            .SetIcon(Resource.Drawable.crewnerdicon)
                                            .SetPositiveButton("Dismiss", (s, e) => { Finish(); })
                                            .SetCancelable(false)
                                            .Create();
                alert.RequestWindowFeature((int)WindowFeatures.Title);
                alert.Show();                

                return;
            }

            // Runs only after every write succeeded, so the model reads the restored files.
            Model.Instance.ReloadWorkoutLibrary();
            Model.Instance.History.Refresh();

            // NumFiles is the entry count less the marker, not the number of files written.
            Model.Instance.MixpanelAPI?.TrackMap("Restore", new Dictionary<string, Java.Lang.Object>() { { "Status", "Complete" }, { "NumFiles", (zipArchive.Entries.Count - 1).ToString() } });

            var completedAlert = new AlertDialog.Builder(this)
                                        .SetTitle("Restoring backup")                                        
                                        .SetMessage("The restore operation completed successfully!")                                        
                                        .SetIcon(Resource.Drawable.crewnerdicon)
                                        .SetCancelable(false)
                                        .SetPositiveButton("Dismiss", (s, e) => { Finish(); })
                                        .Create();
            completedAlert.RequestWindowFeature((int)WindowFeatures.Title);
            completedAlert.Show();
        }

        private bool IsCrewNerdBackup(ZipArchive zipArchive)
        {
            // This checks the entry's file name without its folder, so a marker inside a subfolder
            // also counts.
            return zipArchive.Entries.Any(e => e.Name.StartsWith("CrewNerdBackup."));
        }

        private bool IsAndroidBackup(ZipArchive zipArchive)
        {
            // Any name with this prefix also passes IsCrewNerdBackup, so this check only narrows
            // an archive that is already accepted.
            return zipArchive.Entries.Any(e => e.Name.StartsWith("CrewNerdBackup.Android."));
        }
    }
}
