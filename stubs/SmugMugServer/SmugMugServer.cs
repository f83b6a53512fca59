// Stand-in for SmugMug's API v2 and its upload host, for the calls that SmugMugApiV2 makes and no
// more: the authenticated user, the user's album list a page at a time with the fields that _filter
// names, new folders and albums, and the upload. It listens on 127.0.0.1 at the port from its command
// line, keeps its state in memory, and checks each request's OAuth 1.0a signature against the key and
// secrets it was started with.
// Usage: SmugMugServer.exe port consumerKey consumerSecret token tokenSecret [pageSize]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SmugMugServer
{
    public class SmugMugServer
    {
        private const string UserUri = "/api/v2/user/tester";
        private const string RootFolderUri = "/api/v2/folder/user/tester";
        private const string UnreservedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _consumerKey, _consumerSecret, _token, _tokenSecret;
        private readonly int _pageSize;
        private readonly object _lock = new object();
        // folder url paths ("" is the root), albums in the order made, images by album Uri
        private readonly HashSet<string> _folders = new HashSet<string> { "" };
        private readonly List<JObject> _albums = new List<JObject>();
        private readonly Dictionary<string, List<byte[]>> _images = new Dictionary<string, List<byte[]>>();

        public SmugMugServer(int port, string consumerKey, string consumerSecret, string token, string tokenSecret, int pageSize = 10)
        {
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
            _token = token;
            _tokenSecret = tokenSecret;
            _pageSize = pageSize;
        }

        public static void Main(string[] args)
        {
            var server = new SmugMugServer(int.Parse(args[0]), args[1], args[2], args[3], args[4], args.Length > 5 ? int.Parse(args[5]) : 10);
            server.Start();
            Console.WriteLine("SmugMug stand-in listening on http://127.0.0.1:{0}/", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Reply(context, 500, Error(500, e.Message));
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            if (!IsSignatureValid(request))
            {
                Reply(context, 401, Error(401, "oauth_problem=signature_invalid"));
                return;
            }

            string path = request.Url.AbsolutePath;
            lock (_lock)
            {
                if (request.HttpMethod == "POST" && path == "/")
                    Upload(context, body);
                else if (request.HttpMethod == "GET" && path == "/api/v2!authuser")
                    Reply(context, 200, AuthUser());
                else if (request.HttpMethod == "GET" && path == UserUri + "!albums")
                    Reply(context, 200, AlbumPage(request));
                else if (request.HttpMethod == "POST" && path.StartsWith(RootFolderUri) && path.EndsWith("!folders"))
                    CreateFolder(context, FolderPath(path, "!folders"), JObject.Parse(Encoding.UTF8.GetString(body)));
                else if (request.HttpMethod == "POST" && path.StartsWith(RootFolderUri) && path.EndsWith("!albums"))
                    CreateAlbum(context, FolderPath(path, "!albums"), JObject.Parse(Encoding.UTF8.GetString(body)));
                else
                    Reply(context, 404, Error(404, "Not Found"));
            }
        }

        private static JObject AuthUser()
        {
            return Response(new JObject
            {
                { "User", new JObject
                    {
                        { "Uris", new JObject
                            {
                                { "UserAlbums", new JObject { { "Uri", UserUri + "!albums" } } },
                                { "Node", new JObject { { "Uri", "/api/v2/node/tester" } } },
                                { "Folder", new JObject { { "Uri", RootFolderUri } } }
                            }
                        }
                    }
                }
            });
        }

        private JObject AlbumPage(HttpListenerRequest request)
        {
            int start = int.Parse(request.QueryString["start"] ?? "1");
            int count = int.Parse(request.QueryString["count"] ?? _pageSize.ToString());
            // _filter names the only fields each album is answered with
            string[] fields = (request.QueryString["_filter"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<JObject> page = _albums.Skip(start - 1).Take(count)
                .Select(a => fields.Length == 0 ? a : new JObject(a.Properties().Where(p => fields.Contains(p.Name)))).ToList();
            var pages = new JObject();
            if (start - 1 + count < _albums.Count)
            {
                // Pages here holds only NextPage, and only while albums remain past this page.
                // SmugMug's Pages object also carries counts such as Total, Start and Count.
                pages.Add("NextPage", string.Format("{0}!albums?start={1}&count={2}&_filter={3}", UserUri, start + count, count, string.Join(",", fields)));
            }
            var response = new JObject { { "Pages", pages } };
            if (page.Count > 0)
            {
                response.Add("Album", new JArray(page));
            }
            return Response(response);
        }

        private void CreateFolder(HttpListenerContext context, string parentPath, JObject folder)
        {
            string folderPath = parentPath + "/" + (string)folder["UrlName"];
            if (!Regex.IsMatch((string)folder["UrlName"] ?? "", "^[A-Z0-9][A-Za-z0-9-]*$"))
            {
                Reply(context, 400, Error(400, "UrlName must start with a capital letter or digit and hold only letters, digits and dashes"));
            }
            else if (!_folders.Contains(parentPath))
            {
                Reply(context, 404, Error(404, "Not Found"));
            }
            else if (_folders.Contains(folderPath))
            {
                Reply(context, 409, Error(409, "Conflict"));
            }
            else
            {
                _folders.Add(folderPath);
                Reply(context, 201, Response(new JObject { { "Folder", new JObject { { "Uri", RootFolderUri + folderPath } } } }));
            }
        }

        private void CreateAlbum(HttpListenerContext context, string folderPath, JObject request)
        {
            if (!_folders.Contains(folderPath))
            {
                Reply(context, 404, Error(404, "Not Found"));
                return;
            }
            string albumKey = (_albums.Count + 1).ToString("x8");
            string urlPath = folderPath + "/" + (string)request["UrlName"];
            var album = new JObject
            {
                { "Uri", "/api/v2/album/" + albumKey },
                { "Name", request["Name"] },
                { "UrlName", request["UrlName"] },
                { "Privacy", request["Privacy"] },
                { "UrlPath", urlPath },
                { "WebUri", BaseAddress(context) + urlPath }
            };
            _albums.Add(album);
            _images[(string)album["Uri"]] = new List<byte[]>();
            Reply(context, 201, Response(new JObject { { "Album", album } }));
        }

        private void Upload(HttpListenerContext context, byte[] body)
        {
            string md5;
            using (MD5 hash = MD5.Create())
            {
                md5 = Convert.ToBase64String(hash.ComputeHash(body));
            }
            string albumUri = context.Request.Headers["X-Smug-AlbumUri"];
            JObject album = _albums.FirstOrDefault(a => (string)a["Uri"] == albumUri);
            if (context.Request.Headers["Content-MD5"] != md5)
            {
                Reply(context, 400, new JObject { { "stat", "fail" }, { "code", 5 }, { "message", "Content-MD5 does not match" } });
            }
            else if (album == null)
            {
                Reply(context, 404, new JObject { { "stat", "fail" }, { "code", 4 }, { "message", "Album not found" } });
            }
            else
            {
                List<byte[]> images = _images[albumUri];
                images.Add(body);
                string imageKey = ((string)album["Uri"]).Substring("/api/v2/album/".Length) + "-" + images.Count;
                Reply(context, 200, new JObject
                {
                    { "stat", "ok" },
                    { "Image", new JObject { { "URL", BaseAddress(context) + album["UrlPath"] + "/i-" + imageKey } } }
                });
            }
        }

        private bool IsSignatureValid(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("OAuth "))
            {
                return false;
            }
            var oauth = header.Substring(6).Split(',')
                .Select(p => p.Trim().Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Trim('"')));
            string signature;
            if (!oauth.TryGetValue("oauth_signature", out signature)
                || !oauth.ContainsKey("oauth_consumer_key") || oauth["oauth_consumer_key"] != _consumerKey
                || !oauth.ContainsKey("oauth_token") || oauth["oauth_token"] != _token)
            {
                return false;
            }

            var parameters = oauth.Where(p => p.Key != "oauth_signature").ToList();
            int queryStart = request.RawUrl.IndexOf('?');
            if (queryStart >= 0)
            {
                foreach (string pair in request.RawUrl.Substring(queryStart + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] keyValue = pair.Split(new[] { '=' }, 2);
                    parameters.Add(new KeyValuePair<string, string>(FormDecode(keyValue[0]), keyValue.Length > 1 ? FormDecode(keyValue[1]) : ""));
                }
            }
            var encoded = parameters.Select(p => new[] { Encode(p.Key), Encode(p.Value) })
                .OrderBy(p => p[0], StringComparer.Ordinal).ThenBy(p => p[1], StringComparer.Ordinal);
            string baseString = request.HttpMethod + "&" + Encode(request.Url.GetLeftPart(UriPartial.Path))
                + "&" + Encode(string.Join("&", encoded.Select(p => p[0] + "=" + p[1])));

            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode(_consumerSecret) + "&" + Encode(_tokenSecret))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString))) == signature;
            }
        }

        private static string Encode(string value)
        {
            return string.Concat(Encoding.UTF8.GetBytes(value).Select(b => UnreservedChars.IndexOf((char)b) >= 0 ? ((char)b).ToString() : "%" + b.ToString("X2")));
        }

        private static string FormDecode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        private static string FolderPath(string path, string action)
        {
            return Uri.UnescapeDataString(path.Substring(RootFolderUri.Length, path.Length - RootFolderUri.Length - action.Length));
        }

        private static string BaseAddress(HttpListenerContext context)
        {
            return context.Request.Url.GetLeftPart(UriPartial.Authority);
        }

        private static JObject Response(JObject response)
        {
            return new JObject { { "Response", response } };
        }

        private static JObject Error(int code, string message)
        {
            return new JObject { { "Code", code }, { "Message", message } };
        }

        private static void Reply(HttpListenerContext context, int status, JObject json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
