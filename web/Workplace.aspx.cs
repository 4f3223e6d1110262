/*
 * Answers each request with one of two responses, chosen by the "query" parameter. When it equals
 * "fields", the page returns its connector description: a title, two required read-only inputs
 * (URL and access token), a refresh value and a success status. Any other value returns the result
 * of GetFeeds. Both paths fill the same per-instance result dictionary, which Utils.SendResponse
 * writes out.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Linq;
using System.Configuration;
using System.Security.Policy;
using System.Net.Http.Headers;
using System.Web.UI.WebControls;
using System.Security.Cryptography.X509Certificates;

namespace DallaFen
{
    public partial class Workplace : Page, System.Web.SessionState.IRequiresSessionState
    {
        private string baseWorkPlaceURL = "https://graph.workplace.com/";
        private string wpFields = "id,message,full_picture,picture,created_time,from,message_tags,permalink_url,updated_time,icon,link,name,object_id,properties,formatting,attachments,actions";
        private string errorMsg = "";
        /// <summary>
        /// DataPath is prepended with no separator, so its configured value must end with one.
        /// </summary>
        private string path = $@"{ConfigurationManager.AppSettings["DataPath"]}Connectors\\WorkPlace\";
        private string DataFeedPath = "BRILAREN_CONTENT/Connectors/WorkPlace";
        string validExtensions = "jpg,jpeg,png,gif,bmp,tiff,webp";
        /// <summary>
        /// ASP.NET builds a new page instance per request, so this starts empty; Dictionary.Add
        /// throws if a key is added twice.
        /// </summary>
        Dictionary<string, object> result = new Dictionary<string, object>();

        protected void Page_Load(object sender, EventArgs e)
        {
            
            errorMsg = "";
            // A missing or different "query" value falls through to the feed branch.
            if (Request.Params["query"] == "fields")
            {
                Utils.SendResponse(Response, GetQueryFields(result));
                // Returning here keeps a second response from being written.
                return;
            }
            Utils.SendResponse(Response, GetFeeds(Request, result));
        }

        Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
        {
            result.Add("title", "Workplace");
            result.Add("fields", GetInputFields());
            result.Add("refresh", MinRefresh);
            result.Add("status", "success");
            return result;
        }

        private List<Field> GetInputFields()
        {
            List<Field> fields = new List<Field>
            {
                new Field()
                {
                    // Both fields are required, read-only and have an empty Key; "password" masks
                    // the token input.
                    Id = "WorkPlaceURL",
                    Title = "URL",
                    Type = "text",
                    Key = "",
                    Optional = false,
                    ReadOnly = true
                },
                new Field()
                {
                    Id = "AccessToken",
                    Title = "AccessToken",
                    Type = "password",
                    Key = "",
                    Optional = false,
                    ReadOnly = true
                }
            };
            return fields;
        }

    }
}
