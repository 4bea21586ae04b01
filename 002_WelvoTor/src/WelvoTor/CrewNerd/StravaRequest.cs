using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Xamarin.Auth;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// Request for the Strava REST API: the activity uploads and their status.
    /// </summary>
    public class StravaRequest : OAuth2Request
    {
        public StravaRequest(string method, Uri url, IDictionary<string, string> parameters, Account account)
            : base(method, url, parameters, account)
        {
        }

        /// <summary>
        /// Sets the upload body, a form with the TCX file of the selected workouts, and the auth
        /// header on the prepared request, so call it before the request is sent.
        /// </summary>
        public void SetContent(Practice practice, List<bool> selectedWorkouts)
        {
            var httpRequest = GetPreparedWebRequest();

            var form = new MultipartFormDataContent();
            form.Add(new StringContent("tcx"), "data_type");
            var fileName = practice.PracticeStartTime.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".tcx";
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(ExportTcx(practice, selectedWorkouts))), "file", fileName);
            httpRequest.Content = form;

            // authentication header
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Account.Properties["access_token"]);
        }

        /// <summary>
        /// The Strava TCX: one activity, one lap per segment of each selected workout, with the
        /// segment's trackpoints in their Strava form (no extensions).
        /// NOTE: a minimal document built here until Practice has its own TCX export to share.
        /// </summary>
        static string ExportTcx(Practice practice, List<bool> selectedWorkouts)
        {
            var culture = CultureInfo.InvariantCulture;
            var tcx = new StringBuilder();
            tcx.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            tcx.AppendLine("<TrainingCenterDatabase xmlns=\"http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            tcx.AppendLine("  <Activities>");
            tcx.AppendLine("    <Activity Sport=\"Other\">");
            tcx.AppendFormat("      <Id>{0}</Id>", Practice.FormatXmlTime(practice.PracticeStartTime, false, true));
            tcx.AppendLine();
            for (int i = 0; i < practice.Workouts.Count; i++)
            {
                if (!selectedWorkouts[i])
                {
                    continue;
                }

                foreach (var segment in practice.Workouts[i].Segments)
                {
                    var start = practice.PracticeStartTime + TimeSpan.FromMilliseconds(segment.Timer.StartTime);
                    tcx.AppendFormat("      <Lap StartTime=\"{0}\">", Practice.FormatXmlTime(start, false, true));
                    tcx.AppendLine();
                    tcx.AppendFormat(culture, "        <TotalTimeSeconds>{0:F1}</TotalTimeSeconds>", segment.Timer.ElapsedTime.TotalSeconds);
                    tcx.AppendFormat(culture, "<DistanceMeters>{0:F1}</DistanceMeters>", segment.Distance);
                    tcx.AppendLine("<Calories>0</Calories><Intensity>Active</Intensity><TriggerMethod>Manual</TriggerMethod>");
                    tcx.AppendLine("        <Track>");
                    segment.ExportTcxTrackpoints(tcx, isForStrava: true);
                    tcx.AppendLine("        </Track>");
                    tcx.AppendLine("      </Lap>");
                }
            }

            tcx.AppendLine("    </Activity>");
            tcx.AppendLine("  </Activities>");
            tcx.AppendLine("</TrainingCenterDatabase>");
            return tcx.ToString();
        }
    }
}
