using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonLibraries
{
    public partial class SmugMugApiV2
    {
        /// <summary>
        /// Returns a dictionary of album URIs mapped to the album URL path and album name, separated by a semicolon, for the authenticated user.
        /// </summary>
        /// <returns>A dictionary of album URIs mapped to "UrlPath;Name" for the authenticated user.</returns>
        public Dictionary<string, string> GetAlbumNames()
        {
            // get the authenticated user and its album URI
            dynamic authUser = JToken.Parse(ApiRequest("/api/v2!authuser", null, "GET", "application/json"));
            dynamic user = authUser.Response.User;
            dynamic uris = user.Uris;
            string albumsUri = uris.UserAlbums.Uri;
            string nodeUri = uris.Node.Uri;
            string folderUri = uris.Folder.Uri;
            // Starts at the user's album list. Absolute NextPage links are later sent by
            // ApiRequest as they are.
            string requestURL = albumsUri;
            // Paging stops once 100 or more albums are held. The check runs once per page, so the
            // last page can push the count past 100.
            Dictionary<string, string> albumNames = new Dictionary<string, string>();

            // additional parameters to add in
            Dictionary<string, string> parameters = new Dictionary<string, string>()
            {
                { "Order", "Date Added (Descending)" },
                { "_filter", "Uri,UrlPath,Name" },
                { "_verbosity", "1" },
                { "_shorturis", "" },
                { "_filteruri", "" }
            };

            // add parameters to end of url
            if (parameters != null && parameters.Count > 0)
            {
                // Keys go in unencoded and values through UrlEncode; an empty value gives a bare
                // flag such as "_shorturis=".
                string sParameter = "";
                foreach (KeyValuePair<string, string> sPair in parameters)
                {
                    if (!string.IsNullOrEmpty(sParameter))
                    {
                        sParameter += "&";
                    }
                    sParameter += sPair.Key + "=" + OAuthManager.UrlEncode(sPair.Value);
                }
                if (requestURL.Contains("?"))
                {
                    requestURL += "&" + sParameter;
                }
                else
                {
                    requestURL += "?" + sParameter;
                }
            }

            // add albums to dictionary
            while (albumNames.Count < 100)
            {
                // request the current page of albums
                dynamic page = JToken.Parse(ApiRequest(requestURL, null, "GET", "application/json"));
                dynamic pageResponse = page.Response;

                // stop when there is no response
                if (pageResponse == null)
                {
                    // A page without Response ends paging with what was gathered so far.
                    break;
                }

                // A JSON array
                dynamic albums = pageResponse.Album;
                dynamic pages = pageResponse.Pages;

                // section handles everything if albums doesn't equal null
                if (albums != null)
                {
                    foreach (dynamic album in albums)
                    {
                        String key = album.Uri;
                        // For example "/Family/Trip;Summer Trip".
                        String val = album.UrlPath + ";" + album.Name;
                        // Add throws ArgumentException if an album URI repeats across pages.
                        albumNames.Add(key, val);
                    }
                }

                // go on to the next page if there is one, otherwise stop
                if (pages != null && pages.NextPage != null)
                {
                    // NextPage replaces the whole url; the parameters added above are not appended
                    // again.
                    requestURL = pages.NextPage;
                }
                else
                {
                    break;
                }
            }

            return albumNames;
        }
    }
}
