/*
 * Creates an album under a folder path, creating each folder on the way. It reads the
 * authenticated user's root folder URI, then POSTs one folder per slash-separated segment under
 * the folder reached so far. The album is then POSTed under the deepest folder, and the URI and
 * web URL from that response are returned.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonLibraries {
    public partial class SmugMugApiV2 {

        public SmugMugAlbum CreateAlbumUrlWithFolder(string folderPath, string albumName, string albumPrivacy, bool showDownloadButtons = false, bool enableBuy = true) {
            dynamic response = JToken.Parse(this.ApiRequest("/api/v2!authuser", null, "GET", "application/json"));
            var uris = response.Response.User.Uris;

            string albumsUri = uris.UserAlbums.Uri;

            string nodeUri = uris.Node.Uri;
            string rootFolderUri = uris.Folder.Uri;
            // Any other value, including null, becomes Public, and the same privacy is applied to
            // every folder created below.
            if ((albumPrivacy != "Public")
                        && (albumPrivacy != "Private")
                        && (albumPrivacy != "Unlisted")) {
                albumPrivacy = "Public";
            }

            dynamic json = new JObject();
            json.Name = albumName;
            json.UrlName = this.GetUrlName(albumName);
            json.Privacy = albumPrivacy;
            json.AllowDownloads = showDownloadButtons;
            json.Printable = enableBuy;
            string albumJson = json.ToString();

            if (string.IsNullOrEmpty(folderPath)) {
                folderPath = "/";
            }
            // Empty segments from leading, trailing or doubled slashes are skipped, so an empty
            // path or "/" leaves the album in the root folder; "events/summer" creates Events
            // under the root folder, then Summer under Events.
            string[] pathParts = folderPath.Trim().Split('/');
            string folderUri = rootFolderUri;
            foreach (string part in pathParts) {
                if (part.Length > 0) {
                    string partName = char.ToUpper(part[0]) + part.Substring(1);
                    dynamic jsonFolder = new JObject();
                    jsonFolder.Name = partName;
                    jsonFolder.UrlName = this.GetUrlName(partName);
                    jsonFolder.Privacy = albumPrivacy;
                    string folderJson = jsonFolder.ToString();
                    string folderAlbumsUrl = folderUri + "!folders";
                    this.ApiRequest(folderAlbumsUrl, folderJson, "POST", "application/json");
                    // The next parent URI is built from GetUrlName, and the folder POST response
                    // is not read.
                    folderUri += "/" + this.GetUrlName(partName);
                }
            }

            string albumsUrl = folderUri + "!albums";
            dynamic createResponse = JToken.Parse(this.ApiRequest(albumsUrl, albumJson, "POST", "application/json"));
            string albumUri = createResponse.Response.Album.Uri;
            string albumWebUrl = createResponse.Response.Album.WebUri;

            return new SmugMugAlbum {
                Name = albumName,
                Uri = albumUri,
                WebUrl = albumWebUrl
            };
        }

    }
}
