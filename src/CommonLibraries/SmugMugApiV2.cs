/*
 * Sends OAuth-signed HTTP requests to SmugMug's v2 API and upload endpoint, using the four
 * credentials captured at construction. ApiRequest picks a URL from a configured base or an
 * absolute uri, signs it, writes an optional UTF-8 body and returns the raw response text.
 * UploadRequest posts file bytes with SmugMug headers and an MD5 digest, then returns the uploaded
 * image's URL from the JSON reply. Both send web errors through HandleWebException, which rethrows
 * them with the status and body added. GetUrlName turns a display name into a short URL-safe name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace CommonLibraries
    {
    public partial class SmugMugApiV2
        {
        /// <summary>
        /// Set only in the constructor; each request builds a new OAuthManager from these four
        /// values, so every call on an instance is signed with the same key and token.
        /// </summary>
        private readonly string _apiKey;
        private readonly string _apiSecret;
        private readonly string _accessToken;
        private readonly string _tokenSecret;

        public SmugMugApiV2(string apiKey, string apiSecret, string accessToken, string tokenSecret)
            {
            _apiKey = apiKey;
            _apiSecret = apiSecret;
            _accessToken = accessToken;
            _tokenSecret = tokenSecret;
            }

        /// <summary>
        /// Expects a non-empty name, since the first character is indexed. Example: "my photos!!"
        /// becomes "my-photos--", the dash run collapses to "my-photos-", and the result is
        /// "My-photos-".
        /// </summary>
        private string GetUrlName(string name)
            {
            var rgx = new Regex ("[^a-zA-Z0-9]");
            var emptydashname = Regex.Replace (rgx.Replace (name, "-"), @"\-+", "-");
            var returnvalue = (Char.ToUpper (emptydashname[0])) + emptydashname.Substring (1);
            returnvalue = returnvalue.Substring (0, Math.Min (32, returnvalue.Length)); // SmugMug has an url limit.
            return returnvalue;
            }

        private string HandleWebException(WebException e)
            {
            // No HTTP response was received, so there is no status or body to report and the
            // original exception is rethrown.
            if (e.Response == null)
                {
                throw e;
                }

            // Stays null if reading the error response fails; the empty catch swallows that
            // failure, so the original exception is rethrown below.
            string message = null;
            try
                {
                // Disposing the response here closes the connection that the failed request left
                // open.
                using (WebResponse response = e.Response)
                    {
                    HttpWebResponse httpResponse = (HttpWebResponse) response;
                    using (Stream data = response.GetResponseStream ())
                        {
                        using (var reader = new StreamReader (data))
                            {
                            string text = reader.ReadToEnd ();
                            message = String.Format (
                                 "WebException:{0}Status Code: {1}{0}Status Description: {2}{0}Response: {3}{0}Exception: {4}",
                                Environment.NewLine,
                                 (int) httpResponse.StatusCode,
                                httpResponse.StatusDescription,
                                text,
                                e.ToString ());
                            }
                        }
                    }
                }
            catch
                {
                }

            // This method never returns normally; its string return type lets callers write
            // "return HandleWebException(e)" inside methods that must return a string.
            if (!String.IsNullOrEmpty (message))
                {
                throw new Exception (message);
                }

            throw e;
            }

        private string ApiRequest(string uri, string content = null, string method = "GET", string contentType = "application/json")
            {
            // AppSettings can override the API host; the relative uri is appended to it.
            string url = (System.Configuration.ConfigurationManager.AppSettings["SmugMugApiUrl"] ?? "https://api.smugmug.com") + uri;
            if (uri.StartsWith ("http"))
                {
                url = uri;
                }

            // The signature is computed over the final url and method, so it must come after the
            // URL is chosen.
            OAuthManager manager = new OAuthManager(_apiKey, _apiSecret, _accessToken, _tokenSecret);
            string authzHeader = manager.GenerateAuthzHeader (url, method);

            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
            request.Method = method;
            request.Headers.Add ("Authorization", authzHeader);
            request.Accept = "application/json";
            if (contentType != null)
                {
                request.ContentType = contentType;
                }

            try
                {
                // A body is written only for non-empty content, and ContentLength must be set
                // before the request stream is opened.
                if (!String.IsNullOrEmpty (content))
                    {
                    byte[] data = Encoding.UTF8.GetBytes (content);
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream ())
                        {
                        stream.Write (data, 0, data.Length);
                        }
                    }

                using (Stream stream = ((HttpWebResponse) request.GetResponse ()).GetResponseStream ())
                    {
                    using (StreamReader reader = new StreamReader (stream, Encoding.UTF8))
                        {
                        return reader.ReadToEnd ();
                        }
                    }
                }
            catch (WebException e)
                {
                // For folder URIs, a 409 Conflict is returned as the string "Conflict" instead of
                // being thrown. The response is closed here because HandleWebException, which
                // would otherwise close it, is skipped.
                if (uri.Contains ("!folders") && e.Response != null)
                    {
                    string status = ((HttpWebResponse) e.Response).StatusCode.ToString ();
                    if (status == "Conflict")
                        {
                        e.Response.Close ();
                        return status;
                        }
                    }
                return HandleWebException (e);
                }
            }

        public string UploadRequest(string filename, byte[] postData, string albumUri, string contentType = null)
            {
            // The upload goes to the bare endpoint with no path, and the signature covers that URL
            // with POST.
            string url = System.Configuration.ConfigurationManager.AppSettings["SmugMugUploadUrl"] ?? "https://upload.smugmug.com";
            OAuthManager manager = new OAuthManager (_apiKey, _apiSecret, _accessToken, _tokenSecret);
            string authzHeader = manager.GenerateAuthzHeader (url, "POST");

            HttpWebRequest request = (HttpWebRequest) HttpWebRequest.Create (url);
            request.Method = "POST";
            request.Headers.Add ("Authorization", authzHeader);
            if (contentType != null)
                {
                request.ContentType = contentType;
                }

            // The target album and the file name travel in headers, and the body holds only the
            // raw file bytes.
            request.Headers.Add ("X-Smug-AlbumUri", albumUri);
            request.Headers.Add ("X-Smug-ResponseType", "JSON");
            request.Headers.Add ("X-Smug-Version", "v2");
            request.Headers.Add ("X-Smug-FileName", filename);
            request.Timeout = 300000; // need an extended timeout for large video files
            // Content-MD5 is the Base64 form of the MD5 digest of the whole payload.
            string hash = Convert.ToBase64String (MD5.Create ().ComputeHash (postData));
            request.Headers.Add ("Content-MD5", hash);
            try
                {
                request.ContentLength = postData.Length;
                using (Stream stream = request.GetRequestStream ())
                    {
                    stream.Write (postData, 0, postData.Length);
                    }
                using (Stream stream = ((HttpWebResponse) request.GetResponse ()).GetResponseStream ())
                    {
                    using (StreamReader reader = new StreamReader (stream, Encoding.UTF8))
                        {
                        dynamic json = JToken.Parse (reader.ReadToEnd ()); // Regardless of the Accept headers, we will always get JSON back.

                        // Returns an empty string when the reply has no Image object, so callers
                        // cannot tell an upload without an Image from one with an empty URL.
                        if (json.Image != null) // without this check, reading from a missing Image would fail.
                            {
                            return json.Image.URL;
                            }
                        else
                            {
                            return "";
                            }
                        }
                    }
                }
            catch (WebException e)
                {
                return HandleWebException (e);
                }
            }
        }
    }
