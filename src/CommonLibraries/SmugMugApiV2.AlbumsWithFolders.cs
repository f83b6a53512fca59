/*
 * Lists the authenticated user's SmugMug albums by reading the authuser response for its
 * UserAlbums link, then following NextPage links page by page. Each album maps its Uri to
 * "Name::parentPath". No further page is requested once 100 or more albums are collected, and
 * paging also stops when a response lacks an Album array or a next page.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Linq;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;
using Ionic.Zip;
using System.Security.Cryptography.X509Certificates;

namespace CommonLibraries
{
    public partial class SmugMugApiV2
    {

        public Dictionary<string, string> GetAlbumWithFolderNames()
        {
            string strResult = ApiRequest("/api/v2!authuser", null, "GET", "application/json");
            dynamic jResult = JToken.Parse(strResult);

            string uri = jResult.Response.User.Uris.UserAlbums.Uri;

            Dictionary<string, string> albums = new Dictionary<string, string>();
            while (albums.Count < 100)
            {
                strResult = ApiRequest(uri, null, "GET", "application/json");

                jResult = JToken.Parse(strResult);

                if (jResult.Response != null && jResult.Response.Album != null)
                {
                    foreach (dynamic token in jResult.Response.Album)
                    {
                        string name = token.Name;
                        string url = token.UrlName;
                        string parentUrl = token.UrlPath;
                        string albumUri = token.Uri;

                        {
                            // Removing the album's own trailing segment leaves its parent path,
                            // e.g. UrlPath "/Travel/Paris" with UrlName "Paris" gives index 7 and
                            // parent "/Travel".
                            int ind = parentUrl.LastIndexOf("/" + url);
                            // For "/Paris" the index is 0, so raising it to 1 keeps the parent as
                            // "/" rather than an empty string.
                            if (ind == 0) // this is a root album, ie in SmugMugNG
                                ind = 1;
                            parentUrl = parentUrl.Substring(0, ind);
                        }
                        // Dictionary.Add throws if the same album Uri appears twice across pages.
                        albums.Add(albumUri, name + "::" + parentUrl);
                    }

                    if (jResult.Response.Pages == null || jResult.Response.Pages.NextPage == null)
                    {
                        break;
                    }

                    uri = jResult.Response.Pages.NextPage;
                }
                else
                {
                    break;
                }
            }

            return albums;
        }
    }
}
