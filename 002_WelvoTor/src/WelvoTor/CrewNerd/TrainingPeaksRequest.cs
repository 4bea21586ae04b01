using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Auth;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// Request for the TrainingPeaks REST API: the workout file upload.
    /// </summary>
    public class TrainingPeaksRequest : OAuth2Request
    {
        public TrainingPeaksRequest(string method, Uri url, IDictionary<string, string> parameters, Account account)
            : base(method, url, parameters, account)
        {
        }

        /// <summary>
        /// Sets the JSON body and the auth header on the prepared request, so call it before the
        /// request is sent.
        /// </summary>
        public void SetBody(byte[] body)
        {
            var httpRequest = GetPreparedWebRequest();

            httpRequest.Content = new ByteArrayContent(body);
            httpRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // authentication header
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Account.Properties["access_token"]);
        }
    }
}
