using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Multiplayer.Account
{
    /// <summary>One answer of the website: its status (0 when nothing answered), its JSON object
    /// body when it had one, and otherwise what went wrong.</summary>
    public sealed class JsonHttpResponse
    {
        public int Status;
        public JObject Json;
        public string Failure;
    }

    /// <summary>
    /// JSON over HTTP for the website's interfaces, and strict reading of its answers: a value of
    /// the wrong JSON type reads as absent.
    /// </summary>
    public static class JsonHttp
    {
        /// <summary>One POST. Every status, error statuses included, comes back as a response;
        /// a site that cannot be reached comes back with status 0.</summary>
        public static JsonHttpResponse Post(Uri uri, string contentType, byte[] body, IEnumerable<KeyValuePair<string, string>> headers, int timeoutMs, bool followRedirects)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Accept = "application/json";
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.AllowAutoRedirect = followRedirects;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers) request.Headers[header.Key] = header.Value;
            }
            HttpWebResponse answer;
            try
            {
                body = body ?? new byte[0];
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                answer = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                answer = ex.Response as HttpWebResponse;
                if (answer == null)
                {
                    return new JsonHttpResponse { Failure = ex.Status == WebExceptionStatus.Timeout ? "the website did not answer in time" : "the website could not be reached (" + ex.Status + ")" };
                }
            }
            using (answer)
            {
                JsonHttpResponse response = new JsonHttpResponse { Status = (int)answer.StatusCode };
                using (StreamReader reader = new StreamReader(answer.GetResponseStream(), Encoding.UTF8))
                {
                    response.Json = ParseObject(reader.ReadToEnd());
                }
                if (response.Json == null) response.Failure = "the answer is not JSON";
                return response;
            }
        }

        /// <summary>The text as a JSON object, or null when it is not one.</summary>
        public static JObject ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                return JsonConvert.DeserializeObject<JToken>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static JToken Member(JToken json, string name)
        {
            JObject obj = json as JObject;
            return obj == null ? null : obj[name];
        }

        public static JObject GetObject(JToken json, string name)
        {
            return Member(json, name) as JObject;
        }

        public static string GetString(JToken json, string name)
        {
            JToken value = Member(json, name);
            return value != null && value.Type == JTokenType.String ? (string)value : null;
        }

        public static bool TryGetBool(JToken json, string name, out bool value)
        {
            JToken token = Member(json, name);
            bool known = token != null && token.Type == JTokenType.Boolean;
            value = known && (bool)token;
            return known;
        }

        public static bool TryGetInt64(JToken json, string name, out long value)
        {
            JToken token = Member(json, name);
            value = 0;
            if (token == null || token.Type != JTokenType.Integer) return false;
            try
            {
                value = (long)token;
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        public static bool TryGetInt32(JToken json, string name, out int value)
        {
            long wide;
            value = 0;
            if (!TryGetInt64(json, name, out wide) || wide < int.MinValue || wide > int.MaxValue) return false;
            value = (int)wide;
            return true;
        }

        /// <summary>The text with every appearance of the secret replaced, so it cannot be shown or logged.</summary>
        public static string Hide(string text, string secret)
        {
            return string.IsNullOrEmpty(text) || string.IsNullOrEmpty(secret) ? text : text.Replace(secret, "[hidden]");
        }
    }
}
