/*
 * Builds OAuth 1.0a Authorization headers signed with HMAC-SHA1 for one consumer key, one token
 * and their secrets. GenerateAuthzHeader gathers the oauth parameters with a fresh nonce and
 * timestamp, adds the url's decoded query parameters, and normalizes them with UrlEncode into a
 * signature base string. It signs that string with the two encoded secrets and returns the oauth
 * parameters plus the signature as a header. The instance holds only the four read-only
 * credentials, so one object can sign any number of requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CommonLibraries
{
    /// <summary>
    /// Signs requests with OAuth 1.0a (HMAC-SHA1) for the consumer and access token it is made with.
    /// </summary>
    public class OAuthManager
    {
        private const string UnreservedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

        private readonly string _consumerKey;
        private readonly string _consumerSecret;
        private readonly string _token;
        private readonly string _tokenSecret;

        public OAuthManager(string consumerKey, string consumerSecret, string token, string tokenSecret)
        {
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
            _token = token;
            _tokenSecret = tokenSecret;
        }

        /// <summary>
        /// Percent-encodes a value as RFC 3986 asks: every byte of its UTF-8 form but the unreserved characters.
        /// </summary>
        public static string UrlEncode(string value)
        {
            var result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? ""))
            {
                // This works on UTF-8 bytes, so each byte of a non-ASCII character is above 127,
                // is never in the table, and is escaped: "é" becomes %C3%A9 and a space becomes
                // %20.
                if (UnreservedChars.IndexOf((char)b) >= 0)
                {
                    result.Append((char)b);
                }
                else
                {
                    result.AppendFormat("%{0:X2}", b);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the Authorization header for a request: the url's query parameters are signed with the oauth ones.
        /// </summary>
        public string GenerateAuthzHeader(string url, string method)
        {
            // The SortedDictionary keeps the header's parameters in key order. The signature's own
            // ordering is done separately below.
            var oauthParameters = new SortedDictionary<string, string>
            {
                { "oauth_consumer_key", _consumerKey },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
                { "oauth_token", _token },
                { "oauth_version", "1.0" }
            };

            var uri = new Uri(url);
            var parameters = oauthParameters.ToList();
            // Query parameters are decoded here and encoded again below, so a value escaped in a
            // different way in the url still signs the same. A pair such as "a=1&b" adds b with an
            // empty value.
            foreach (string pair in uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyValue = pair.Split(new[] { '=' }, 2);
                parameters.Add(new KeyValuePair<string, string>(Decode(keyValue[0]), keyValue.Length > 1 ? Decode(keyValue[1]) : ""));
            }

            // Sorting happens after encoding, and by value for equal names, which keeps repeated
            // parameters in a fixed order.
            string normalizedParameters = String.Join("&", parameters
                .Select(p => new { Key = UrlEncode(p.Key), Value = UrlEncode(p.Value) })
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            // GetLeftPart drops the query and the fragment, which are signed as parameters
            // instead.
            string signatureBase = method.ToUpperInvariant() + "&" + UrlEncode(uri.GetLeftPart(UriPartial.Path)) + "&" + UrlEncode(normalizedParameters);

            // The key is both encoded secrets joined by '&'. UrlEncode turns a null token secret
            // into "", so the key then ends in '&'.
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(UrlEncode(_consumerSecret) + "&" + UrlEncode(_tokenSecret))))
            {
                // The signature is added only after hashing, so it is never part of its own base
                // string.
                oauthParameters.Add("oauth_signature", Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase))));
            }

            return "OAuth " + String.Join(", ", oauthParameters.Select(p => p.Key + "=\"" + UrlEncode(p.Value) + "\""));
        }

        private static string Decode(string value)
        {
            // A '+' becomes a space before unescaping, as in form encoding.
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }
}
