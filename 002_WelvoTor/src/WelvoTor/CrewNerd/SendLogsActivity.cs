/*
 * Gathers diagnostics and hands them to an email app. On create it writes two temporary files,
 * device and system details plus a logcat dump, exposes them as FileProvider content URIs, and
 * starts an email chooser with both attached, a fixed recipient, a subject and a template body.
 * The activity finishes when the chooser returns for its request code. Shell commands are run
 * through the Java runtime, and their standard output is read to the end.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using Android.Net;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Xamarin.Essentials;
using WelvoTor.CrewNerd.Common;

namespace WelvoTor.CrewNerd
{
    [Activity(Label = "Send diagnostic logs", Icon = "@drawable/crewnerdicon", Exported = false)]
    public class SendLogsActivity : AppCompatActivity
    {
        private readonly string TAG = typeof(SendLogsActivity).Name;
        /// <summary>
        /// Request code passed to StartActivityForResult and matched in OnActivityResult.
        /// </summary>
        private const int EmailRequestCode = 100;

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
            Android.Util.Log.Info(TAG, "SendLogsActivity: OnCreate");
            base.OnCreate(bundle);

            // Hide the status bar if needed
            if (Model.Instance.Settings.HideStatus)
            {
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            // Show back button
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Build the log and send an email.
            SendLogEmail();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Finishes for any result code under EmailRequestCode, so returning from the chooser,
        /// whether sent or cancelled, closes the activity; other request codes are ignored.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (requestCode == EmailRequestCode)
            {
                Finish();
            }
        }

        private void SendLogEmail()
        {
            // Both files are written before the intent is built; system info comes first, then the
            // log.
            var attachments = new List<IParcelable>
            {
                WriteSystemInfoToLocalFile(),
                WriteLogToLocalFile()
            };

            var intent = new Intent(Intent.ActionSendMultiple);
            // The message/rfc822 type is used to target email apps in the chooser.
            intent.SetType("message/rfc822");
            intent.PutParcelableArrayListExtra(Intent.ExtraStream, attachments);
            intent.PutExtra(Intent.ExtraEmail, new string[] { "support@rowingapp.example" });
            intent.PutExtra(Intent.ExtraSubject, "CrewNerd application log");
            intent.AddFlags(ActivityFlags.NewTask);

            // Provide a template message to be filled in by the user
            StringBuilder sb = new StringBuilder();
            // Two blank lines come before the prompts, so the body opens with free space above the
            // questions.
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("Please describe the problem in detail:");
            sb.AppendLine();
            sb.AppendLine("Please describe the steps to reproduce the problem:");
            sb.AppendLine();
            intent.PutExtra(Intent.ExtraText, sb.ToString());

            var chooserIntent = Intent.CreateChooser(intent, "Select email account...");
            StartActivityForResult(chooserIntent, EmailRequestCode);
        }

        private Uri WriteLogToLocalFile()
        {
            // With -d, logcat dumps the current buffer and exits, so GetCommandOutput's read ends.
            // The threadtime format adds date, time and process and thread IDs to each line.
            var log = GetCommandOutput("logcat -d -v threadtime CrewNerd:*");
            return WriteStringToLocalFile(log, "crewnerd", ".log");
        }

        /// <summary>
        /// Builds a text report of Build fields, /proc/cpuinfo, memory, app version and main
        /// display metrics, then writes it to a temp file.
        /// </summary>
        private Uri WriteSystemInfoToLocalFile()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Manufacturer: {0}", Build.Manufacturer);
            sb.AppendLine();
            sb.AppendFormat("Model: {0}", Build.Model);
            sb.AppendLine();
            sb.AppendFormat("Brand: {0}", Build.Brand);
            sb.AppendLine();
            sb.AppendFormat("Version: {0} ({1}/{2})", Build.VERSION.Release, Build.VERSION.SdkInt, Build.VERSION.Codename);
            sb.AppendLine();
            sb.AppendFormat("Build: {0}", Build.Display);
            sb.AppendLine();
            sb.AppendFormat("Device: {0}", Build.Device);
            sb.AppendLine();
            sb.AppendFormat("Hardware: {0}", Build.Hardware);
            sb.AppendLine();
            sb.AppendFormat("Host: {0}", Build.Host);
            sb.AppendLine();
            sb.AppendFormat("ID: {0}", Build.Id);
            sb.AppendLine();
            sb.AppendFormat("Product: {0}", Build.Product);
            sb.AppendLine();
            sb.AppendFormat("Tags: {0}", Build.Tags);
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("CPU:");
            sb.Append(GetCommandOutput("/system/bin/cat /proc/cpuinfo"));
            sb.AppendLine();

            ActivityManager activityManager = (ActivityManager)Application.GetSystemService(ActivityService);
            if (activityManager != null)
            {
                ActivityManager.MemoryInfo memoryInfo = new ActivityManager.MemoryInfo();
                activityManager.GetMemoryInfo(memoryInfo);
                // MemoryInfo reports bytes, so dividing by 1024 gives kB: 4294967296 bytes prints
                // as 4194304kB.
                sb.AppendFormat("Total memory: {0}kB", memoryInfo.TotalMem / 1024);
                sb.AppendLine();
                sb.AppendFormat("Free memory: {0}kB", memoryInfo.AvailMem / 1024);
                sb.AppendLine();
            }

            sb.AppendFormat("CrewNerd version: {0}", Model.Instance.Version);
            sb.AppendLine();

            Android.Hardware.Display.DisplayManager displayManager = (Android.Hardware.Display.DisplayManager)Application.GetSystemService(DisplayService);
            if (displayManager != null)
            {
                // Only the first display returned is reported, and the block is skipped when there
                // is none.
                Android.Views.Display display = displayManager.GetDisplays()?.FirstOrDefault();
                if (display != null)
                {
                    DisplayMetrics displayMetrics = new DisplayMetrics();
                    display.GetRealMetrics(displayMetrics);
                    sb.AppendFormat("Resolution: {0} x {1}", displayMetrics.WidthPixels, displayMetrics.HeightPixels);
                    sb.AppendLine();
                    sb.AppendFormat("Density: {0} ({1})", displayMetrics.Density, (int)displayMetrics.DensityDpi);
                    sb.AppendLine();
                    sb.AppendFormat("Font scale: {0}", displayMetrics.ScaledDensity);
                    sb.AppendLine();
                }
            }

            return WriteStringToLocalFile(sb.ToString(), "SystemInfo", ".txt");
        }

        private Uri WriteStringToLocalFile(string content, string prefix, string extension)
        {
            // The temp file goes in the app cache directory with a random name between prefix and
            // extension. It is written through its FileProvider content URI, the same URI that
            // gets attached.
            var file = Java.IO.File.CreateTempFile(prefix, extension, CacheDir);
            file.DeleteOnExit();
            var uri = FileProvider.GetUriForFile(this, "com.welvotor.crewnerd.provider", file);

            var stream = ContentResolver.OpenOutputStream(uri, "w");

            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(content);
                stream.Write(buffer, 0, buffer.Length);
            }
            finally
            {
                // The stream is closed in finally, so it is released even if the write throws.
                stream.Close();
            }

            return uri;
        }

        /// <summary>
        /// Runs the command, reads its standard output to the end, then waits for the process to
        /// exit. The do-while appends an empty line when ReadLine returns null, so the output
        /// always ends with one extra line break.
        /// </summary>
        private string GetCommandOutput(string command)
        {
            var process = Java.Lang.Runtime.GetRuntime().Exec(command);
            var sb = new StringBuilder();
            using (var reader = new StreamReader(process.InputStream))
            {
                string line;
                do
                {
                    line = reader.ReadLine();
                    sb.AppendLine(line ?? "");
                } while (line != null);
            }
            process.WaitFor();
            return sb.ToString();
        }
    }
}
