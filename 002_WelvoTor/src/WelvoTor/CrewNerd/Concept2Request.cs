/*
 * Builds authenticated Concept2 logbook requests on top of Xamarin.Auth's OAuth2Request. SetBody
 * takes the base class's prepared HTTP message, attaches a JSON byte payload, adds client, device
 * and OS headers, and sets a bearer token from the account's access_token property.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using AndroidX.AppCompat.App;
using Xamarin.Auth;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// Request for concept2 logbook REST API
    /// https://log.concept2.com/developers/documentation/
    /// </summary>
    public class Concept2Request : OAuth2Request
    {
        /// <summary>
        /// Used only in SetBody, to read the app's version name through the package manager.
        /// </summary>
        readonly AppCompatActivity host;

        public Concept2Request(AppCompatActivity host, string method, Uri url, IDictionary<string, string> parameters, Account account)
            : base(method, url, parameters, account)
        {
            this.host = host;
        }

        public void SetBody(byte[] content)
        {
            var httpRequest = GetPreparedWebRequest();

            httpRequest.Content = new ByteArrayContent(content);
            // Content-Type belongs to the content headers, not the request headers, so it is set
            // after the content is attached.
            httpRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // app version
            httpRequest.Headers.Add("X-Client-Version", this.host.PackageManager.GetPackageInfo(this.host.ApplicationContext.PackageName, 0).VersionName);

            // device info
            httpRequest.Headers.Add("X-Device", Android.OS.Build.Manufacturer + ", " + Android.OS.Build.Model + ", " + Android.OS.Build.Brand);

            // OS info
            httpRequest.Headers.Add("X-Device-OS", "Android");
            httpRequest.Headers.Add("X-Device-OS-Version", string.Format("{0}, {1}, {2}", Android.OS.Build.VERSION.Release, Android.OS.Build.VERSION.SdkInt, Android.OS.Build.VERSION.Codename));

            // authentication header
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Account.Properties["access_token"]);
        }
    }
}
