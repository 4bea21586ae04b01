using System;
using System.Collections.Generic;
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
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(practice.ExportTcx(selectedWorkouts, isForStrava: true))), "file", practice.ExportedFileName + ".tcx");
            httpRequest.Content = form;

            // authentication header
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Account.Properties["access_token"]);
        }
    }
}
