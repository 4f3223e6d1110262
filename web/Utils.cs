/*
 * Static helpers for the connector pages: outbound HTTP through one shared HttpClient, JSON
 * answers to the page, Microsoft sign-in, settings validation, and small text, URL, hash and token
 * utilities. The JSON overload of SendRequest and GetAccessToken both go through the text
 * SendRequest, which turns its outcome into a bool plus an error string, with status-code errors
 * trimmed by LimitErrMessageCount. GetAttachmentImage relies on GetFileExtensionFromUrl and
 * GetFilenameFromUrl, which parse the URL only as absolute. The static fields are set once when
 * the class is first used and are shared by all requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DallaFen
{
    /// <summary>
    /// Helpers shared by the connector pages.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Only the text "true", in any case, turns debug on; a missing key gives null and so
        /// false.
        /// </summary>
        public static bool isDebug = string.Equals(WebConfigurationManager.AppSettings["Debug"], "true", StringComparison.OrdinalIgnoreCase);
        public static string feedDateFormat = "yyyy-MM-dd";
        public static string feedDateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Cap in characters applied by LimitErrMessageCount.
        /// </summary>
        static readonly int maxErrMessageLength = 500;
        /// <summary>
        /// Headers and authorization are set on each request message, not on this shared client.
        /// </summary>
        static readonly HttpClient client = new HttpClient();

        public static void SendResponse(HttpResponse response, Dictionary<string, object> result)
        {
            // The dictionary is written as a single JSON object.
            response.ContentType = "application/json";
            response.Write(JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// Sends a request; true with the body on success, false with the status code and body, or
        /// the exception's message, in errMsg. Never throws.
        /// </summary>
        public static bool SendRequest(HttpMethod method, string url, out string response, out string errMsg, string data = null, string content = "", Dictionary<string, string> headers = null, string authScheme = null, string authToken = null)
        {
            response = null;
            errMsg = string.Empty;
            try
            {
                using (var request = new HttpRequestMessage(method, url))
                {
                    // With no data the request has no body; an empty content type falls back to
                    // text/plain.
                    if (data != null)
                        request.Content = new StringContent(data, Encoding.UTF8, string.IsNullOrEmpty(content) ? "text/plain" : content);
                    // TryAddWithoutValidation skips header format checks, but a content header
                    // such as Content-Type is refused here, so it has to be given through content.
                    foreach (var header in headers ?? new Dictionary<string, string>())
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    // The token is passed as is; scheme "Bearer" with token "abc" gives
                    // "Authorization: Bearer abc".
                    if (!string.IsNullOrEmpty(authScheme))
                        request.Headers.Authorization = new AuthenticationHeaderValue(authScheme, authToken);
                    // Blocks on the async call; the body is read for both success and failure so
                    // the error text can carry it.
                    using (HttpResponseMessage answer = client.SendAsync(request).Result)
                    {
                        string body = answer.Content.ReadAsStringAsync().Result;
                        if (answer.IsSuccessStatusCode)
                        {
                            response = body;
                            return true;
                        }
                        // A 404 with reason "Not Found" and body "{}" gives "404 (Not Found): {}",
                        // cut to 500 characters.
                        errMsg = LimitErrMessageCount((int)answer.StatusCode + " (" + answer.ReasonPhrase + "): " + body);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The base exception unwraps the AggregateException thrown by .Result, so errMsg
                // holds the inner cause.
                errMsg = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// As SendRequest, with the body parsed as JSON.
        /// </summary>
        public static bool SendRequest(HttpMethod method, string url, out dynamic response, out string errMsg, string data = null, string content = "", Dictionary<string, string> headers = null, string authScheme = null, string authToken = null)
        {
            response = null;
            // Transport and status failures keep the text overload's errMsg; only parse errors are
            // set below.
            if (!SendRequest(method, url, out string text, out errMsg, data, content, headers, authScheme, authToken))
                return false;
            try
            {
                // Without a target type this yields a JToken tree that the dynamic result reaches
                // by member access.
                response = JsonConvert.DeserializeObject(text);
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves the file at url as folder/fileName, making the folder when needed.
        /// </summary>
        public static bool DownloadFile(string url, string fileName, string folder, ref string errMsg)
        {
            try
            {
                using (HttpResponseMessage answer = client.GetAsync(url).Result)
                {
                    // A non-success status throws here and ends in the catch, so no file is
                    // written.
                    answer.EnsureSuccessStatusCode();
                    byte[] bytes = answer.Content.ReadAsByteArrayAsync().Result;
                    // Does nothing when the folder exists; an existing file of the same name is
                    // overwritten.
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(Path.Combine(folder, fileName), bytes);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // errMsg is passed by ref and only written on failure; on success it keeps the
                // caller's value.
                errMsg = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// The image URL of a Graph post attachment (media.image.src) and a file name from it; an
        /// image type outside validExtensions gives empty values, so nothing is downloaded.
        /// </summary>
        public static void GetAttachmentImage(dynamic attachment, string validExtensions, out string imagePath, out string fileName)
        {
            // Missing media or image gives an empty src, and so an empty extension for the check
            // below.
            string src = attachment.media == null || attachment.media.image == null ? "" : (string)attachment.media.image.src;
            // Extensions are compared without the dot, lowercased, and must equal an entry
            // exactly: "jpg,png" accepts ".../a.JPG?s=1" as "jpg", while "jpg, png" would not
            // match "png" because of the space.
            bool isValid = validExtensions.Split(',').Contains(GetFileExtensionFromUrl(src).TrimStart('.').ToLower());
            imagePath = isValid ? src : "";
            fileName = isValid ? GetFilenameFromUrl(src) : "";
        }

        /// <summary>
        /// Signs in to the Microsoft identity platform with the password grant; an empty scope
        /// asks for Microsoft Graph.
        /// </summary>
        public static bool GetAccessToken(string clientId, string login, string password, out string accessToken, out string errMsg, string scope)
        {
            accessToken = string.Empty;
            // Each value is escaped for the form body, so a password containing "&" stays inside
            // its field.
            string data = "grant_type=password&client_id=" + Uri.EscapeDataString(clientId) + "&username=" + Uri.EscapeDataString(login)
                + "&password=" + Uri.EscapeDataString(password) + "&scope=" + Uri.EscapeDataString(string.IsNullOrEmpty(scope) ? "https://graph.microsoft.com/.default" : scope);
            if (!SendRequest(HttpMethod.Post, "https://login.microsoftonline.com/organizations/oauth2/v2.0/token", out string response, out errMsg, data, "application/x-www-form-urlencoded"))
                return false;
            // A success answer without access_token gives null, and so false with an empty errMsg.
            accessToken = (string)JObject.Parse(response)["access_token"];
            return !string.IsNullOrEmpty(accessToken);
        }

        /// <summary>
        /// False with a message naming the first required field that is missing or empty.
        /// </summary>
        public static bool ValidateJsonProperties(dynamic json, List<Field> fields, out string errMsg)
        {
            errMsg = string.Empty;
            // The dynamic value must be a JObject; any other type throws on this cast.
            JObject values = (JObject)json;
            foreach (Field field in fields.Where(f => !f.Optional))
            {
                // A missing key or a whitespace-only value fails; non-string values such as the
                // number 0 become "0" and pass.
                if (values[field.Id] == null || string.IsNullOrWhiteSpace(values[field.Id].ToString()))
                {
                    errMsg = "Please enter a value for " + field.Title + " (" + field.Id + ").";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A short hex hash of the text, used as the change marker of a feed.
        /// </summary>
        public static string GetShortRepresentation(string text)
        {
            // Only the first 8 of the 32 hash bytes are used, giving 16 lowercase hex characters;
            // null hashes like "".
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")), 0, 8).Replace("-", "").ToLower();
        }

        public static List<string> GetProperties<T>()
        {
            // Names of the public properties, in the order reflection returns them.
            return typeof(T).GetProperties().Select(p => p.Name).ToList();
        }

        public static string LimitErrMessageCount(string message)
        {
            message = message ?? string.Empty;
            // Null becomes "", so the result can always be concatenated.
            return message.Length > maxErrMessageLength ? message.Substring(0, maxErrMessageLength) : message;
        }

        /// <summary>
        /// The id of the system time zone whose id or name is the given text, else "".
        /// </summary>
        public static string GetTimeZoneId(string timeZone)
        {
            // Compares the trimmed input with Id, StandardName and DisplayName, ignoring case;
            // null input matches nothing. The list comes from the host, so results depend on the
            // machine.
            var zone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(z => new[] { z.Id, z.StandardName, z.DisplayName }.Any(n => string.Equals(n, timeZone?.Trim(), StringComparison.OrdinalIgnoreCase)));
            return zone == null ? string.Empty : zone.Id;
        }

        public static string Base64UrlEncode(byte[] input)
        {
            // Standard Base64 with the padding dropped and + and / swapped for - and _, the
            // URL-safe alphabet.
            return Convert.ToBase64String(input).Split('=')[0].Replace('+', '-').Replace('/', '_');
        }

        public static string GetFilenameFromUrl(string url)
        {
            // Relative or invalid URLs give ""; the name comes from the path, so query and
            // fragment are left out.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? Path.GetFileName(uri.AbsolutePath) : string.Empty;
        }

        public static string GetFileExtensionFromUrl(string url)
        {
            // The extension keeps its dot, e.g. ".png", or is "" when there is none.
            return Path.GetExtension(GetFilenameFromUrl(url));
        }

        public static string ConvertMarkdownToHtml(string text)
        {
            return Markdig.Markdown.ToHtml(text ?? string.Empty);
        }

        public static string ReplaceNewlines(string text)
        {
            // \r\n is tried first so a Windows newline gives one break, not two.
            return Regex.Replace(text ?? string.Empty, @"\r\n|\r|\n", "<br/>");
        }

        public static string RemoveUrls(string text)
        {
            // Removes http and https links up to the next whitespace, trailing punctuation
            // included.
            return Regex.Replace(text ?? string.Empty, @"https?://\S+", string.Empty);
        }

        /// <summary>
        /// True when the JWT's exp has passed, or when the token can't be read.
        /// </summary>
        public static bool IsTokenExpired(string token)
        {
            try
            {
                // Takes the JWT payload segment and maps base64url back to the standard alphabet.
                string payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
                // Restores padding: a length of 10 gets two "=" to reach 12, a multiple of 4 gets
                // none.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                // A missing exp makes the cast throw, which the catch reports as expired.
                long exp = (long)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["exp"];
                // A token whose exp is the current second already counts as expired.
                return DateTimeOffset.FromUnixTimeSeconds(exp) <= DateTimeOffset.UtcNow;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
