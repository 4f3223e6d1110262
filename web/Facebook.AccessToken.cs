using System;
using System.Text;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace DallaFen
{
    public partial class Facebook : System.Web.UI.Page
    {

        /// <summary>
        /// Get FB AccessToken
        /// </summary>
        private bool GetFBAccessToken(string Key, string Secret, out string accessToken, out string errorMsg)
        {
            // Returns true with the token on success, or false with the exception text; both out
            // values are always assigned so callers need not check for null.
            bool Result;
            try
            {
                string postData = "client_id=" + Key + "&client_secret=" + Secret + "&grant_type=client_credentials";

                //create http request  
                var http = (HttpWebRequest)WebRequest.Create(new Uri(AuthUrl));
                http.Method = "POST";
                http.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
                http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                //Here is  postdata which we are sending
                using (Stream stream = http.GetRequestStream())
                {
                    // ASCII encoding assumes the key and secret are plain ASCII; they are
                    // concatenated without URL encoding.
                    byte[] data = Encoding.ASCII.GetBytes(postData);
                    stream.Write(data, 0, data.Length);
                };

                http.Headers.Add("Accept-Encoding", "gzip");

                // Here's the response
                WebResponse response = http.GetResponse();
                using (response)
                {
                    // Deserialize the response here
                    using (StreamReader stReader = new StreamReader(response.GetResponseStream()))
                    {
                        // The reply is read as dynamic JSON; a missing access_token field leaves
                        // the token null rather than throwing.
                        var status = JsonConvert.DeserializeObject<dynamic>(stReader.ReadToEnd());
                        accessToken = status.access_token;
                    }
                }
                errorMsg = "";
                Result = true;
            }
            catch (Exception ex)
            {
                // Any failure, including a non-success HTTP status thrown by GetResponse, lands
                // here.
                errorMsg = ex.Message;
                accessToken = "";
                Result = false;
            }
            return Result;
        }

        /// <summary>
        /// The image URL of an attachment (media.image.src) and a file name from it; an image
        /// type outside validExtensions gives empty values, so nothing is downloaded.
        /// </summary>
        private void GetAttachmentURL(dynamic attachment, out string imagePath, out string fileName)
        {
            Utils.GetAttachmentImage(attachment, validExtensions, out imagePath, out fileName);
        }

    }
}
