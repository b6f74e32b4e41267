/*
 * Signs Twitter API requests with OAuth 1.0a. To sign in, AuthorizationLinkGet obtains a request
 * token and the link the user opens, and AccessTokenGet then exchanges that token and the user's
 * PIN for an access token held in Token and TokenSecret. oAuthWebRequest builds the oauth
 * parameters and merges them with the query and body pairs into a signature base string. It signs
 * that string with HMAC-SHA1, using the consumer secret and token secret as key, and sends the
 * result in the Authorization header. encode, decode and parseAnswer handle the form-encoded text
 * on both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace TunerFreeMCECore
{
    /// <summary>
    /// An OAuth 1.0a client for Twitter's API, signing each request with HMAC-SHA1 (RFC 5849).
    /// </summary>
    public class OAuthTwitter
    {
        /// <summary>
        /// The enum name serves both as the HTTP verb and as the first part of the signature base
        /// string.
        /// </summary>
        public enum Method { GET, POST };

        private const string REQUEST_TOKEN = "http://api.twitter.com/oauth/request_token";
        private const string AUTHORIZE = "http://api.twitter.com/oauth/authorize";
        private const string ACCESS_TOKEN = "http://api.twitter.com/oauth/access_token";

        /// <summary>
        /// Sent as oauth_consumer_key on every request; the secret is the first half of every
        /// signing key.
        /// </summary>
        private string consumerKey = "YOUR_TWITTER_CONSUMER_KEY";
        private string consumerSecret = "YOUR_TWITTER_CONSUMER_SECRET";

        /// <summary>
        /// Sent as oauth_token only when not "". TokenSecret is the second half of the signing key.
        /// </summary>
        public string Token = "";
        public string TokenSecret = "";
        /// <summary>
        /// Holds the request token between the two sign-in steps.
        /// </summary>
        public string authToken = "";

        public OAuthTwitter()
        {
        }

        /// <summary>
        /// Gets a request token and returns the link where the user authorises it.
        /// </summary>
        public string AuthorizationLinkGet()
        {
            // Cleared so the request-token call carries no oauth_token and is signed with a key
            // ending in "&".
            Token = "";
            TokenSecret = "";
            Dictionary<string, string> answer = parseAnswer(oAuthWebRequest(Method.GET, REQUEST_TOKEN, ""));
            // Missing keys give "", so a failed call still returns a link, ending in
            // "oauth_token=".
            authToken = answer.ContainsKey("oauth_token") ? answer["oauth_token"] : "";
            // The request token's secret is put in TokenSecret so AccessTokenGet's call is signed
            // with it. Both steps must therefore run on the same object, in this order.
            TokenSecret = answer.ContainsKey("oauth_token_secret") ? answer["oauth_token_secret"] : "";
            return AUTHORIZE + "?oauth_token=" + authToken;
        }

        /// <summary>
        /// Trades the authorised request token and the PIN for the access token and secret.
        /// </summary>
        public void AccessTokenGet(string authToken, string pin)
        {
            // The request token goes out as oauth_token; the verifier sits in the query, so it is
            // signed too.
            Token = authToken;
            Dictionary<string, string> answer = parseAnswer(oAuthWebRequest(Method.GET, ACCESS_TOKEN + "?oauth_verifier=" + encode(pin), ""));
            // On failure both become "", leaving the object unable to sign further calls.
            Token = answer.ContainsKey("oauth_token") ? answer["oauth_token"] : "";
            TokenSecret = answer.ContainsKey("oauth_token_secret") ? answer["oauth_token_secret"] : "";
        }

        /// <summary>
        /// Sends a signed request and returns the body, "" on failure.
        /// </summary>
        public string oAuthWebRequest(Method method, string url, string postData)
        {
            try
            {
                // Kept in ordinal order so the header lists the parameters sorted by name.
                SortedDictionary<string, string> oauth = new SortedDictionary<string, string>(StringComparer.Ordinal);
                oauth.Add("oauth_consumer_key", consumerKey);
                // A fresh 32-hex-digit nonce on every call; the timestamp is whole seconds since
                // 1970 in UTC.
                oauth.Add("oauth_nonce", Guid.NewGuid().ToString("N"));
                oauth.Add("oauth_signature_method", "HMAC-SHA1");
                oauth.Add("oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString());
                if (Token != "")
                {
                    oauth.Add("oauth_token", Token);
                }
                oauth.Add("oauth_version", "1.0");

                // The signature covers the oauth parameters, the query and a form body.
                List<string> parameters = new List<string>();
                foreach (KeyValuePair<string, string> p in oauth)
                {
                    // Pairs are encoded before sorting, because the signature sorts encoded names
                    // and values.
                    parameters.Add(encode(p.Key) + "=" + encode(p.Value));
                }
                int queryStart = url.IndexOf('?');
                // The query is cut from the signed URL, but its pairs are signed below as
                // parameters.
                string baseUrl = queryStart < 0 ? url : url.Substring(0, queryStart);
                addDecoded(parameters, queryStart < 0 ? "" : url.Substring(queryStart + 1));
                addDecoded(parameters, postData);
                // Ordinal sort of the encoded "name=value" strings.
                parameters.Sort(StringComparer.Ordinal);
                // The joined parameters are encoded again, so a space in a status is %20 in its
                // pair and %2520 in the base string.
                string baseString = method.ToString() + "&" + encode(baseUrl.ToLower()) + "&" + encode(string.Join("&", parameters.ToArray()));
                // Key is encoded consumer secret, "&", then encoded token secret; with no token it
                // ends in "&".
                using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(encode(consumerSecret) + "&" + encode(TokenSecret))))
                {
                    // Added only after the base string is built, so the signature never signs
                    // itself.
                    oauth.Add("oauth_signature", Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString))));
                }

                List<string> header = new List<string>();
                foreach (KeyValuePair<string, string> p in oauth)
                {
                    // Values are quoted and encoded, so the signature's base64 '+', '/' and '=' go
                    // out as %2B, %2F and %3D.
                    header.Add(encode(p.Key) + "=\"" + encode(p.Value) + "\"");
                }
                // The full URL, query included, is what is actually requested.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method.ToString();
                request.Headers.Add("Authorization", "OAuth " + string.Join(", ", header.ToArray()));
                // The body is sent as ASCII, so postData must already be percent-encoded, as
                // PostToTwitter does.
                if (method == Method.POST)
                {
                    byte[] body = Encoding.ASCII.GetBytes(postData);
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = body.Length;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Network faults and HTTP error statuses, which GetResponse throws, all give "".
                return "";
            }
        }

        /// <summary>
        /// Adds the pairs of a query or form body, decoded and then encoded as RFC 5849 asks.
        /// </summary>
        private static void addDecoded(List<string> parameters, string pairs)
        {
            // "" gives no pairs, and empty entries from "&&" are skipped.
            foreach (string pair in pairs.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first '=' only, so "a=b=c" has value "b=c"; a name with no '='
                // gets an empty value.
                string[] nameValue = pair.Split(new char[] { '=' }, 2);
                parameters.Add(encode(decode(nameValue[0])) + "=" + encode(nameValue.Length > 1 ? decode(nameValue[1]) : ""));
            }
        }

        private static string decode(string value)
        {
            // '+' becomes a space before percent-decoding, so "a+b%2B" gives "a b+".
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        /// <summary>
        /// Percent-encodes everything but the unreserved characters of RFC 3986.
        /// </summary>
        private static string encode(string value)
        {
            StringBuilder result = new StringBuilder();
            // Works on UTF-8 bytes: "é" is C3 A9, giving "%C3%A9". A space gives "%20", never "+".
            // Bytes 0x80 and above fall outside every range and are always escaped.
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~')
                {
                    result.Append(c);
                }
                else
                {
                    // Upper-case hex digits, as the signing rules require.
                    result.Append('%').Append(b.ToString("X2"));
                }
            }
            return result.ToString();
        }

        private static Dictionary<string, string> parseAnswer(string answer)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Splits a body such as "oauth_token=x&oauth_token_secret=y". Parts without '=' are
            // dropped, "" gives an empty dictionary, and a repeated name keeps its last value.
            foreach (string pair in answer.Trim().Split('&'))
            {
                string[] nameValue = pair.Split(new char[] { '=' }, 2);
                if (nameValue.Length == 2)
                {
                    values[nameValue[0]] = decode(nameValue[1]);
                }
            }
            return values;
        }
    }
}
