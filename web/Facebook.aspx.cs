/*
 * Serves a Facebook connector page that either describes its setup form or returns feed data,
 * chosen by the "query" request parameter. Both paths fill the same result dictionary and hand it
 * to Utils.SendResponse.
 */
using DallaFen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Configuration;
using System.Web.UI;


namespace DallaFen
{
  public partial class Facebook : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
  {
    string AuthUrl = "https://graph.facebook.com/oauth/access_token";
    string baseFacebookURL = "https://graph.facebook.com/v20.0/";
    /// <summary>
    /// Comma-separated Graph API field names requested for each post.
    /// </summary>
    string fbFields = "id,message,actions,full_picture,shares,created_time,from,message_tags,permalink_url,updated_time,attachments";
    string errorMsg = "";
    string path = WebConfigurationManager.AppSettings["DataPath"] + @"Connectors\\FaceBook\";
    string DataFeedPath = @"BRILAREN_CONTENT/Connectors/FaceBook";
    string validExtensions = "jpg,jpeg,png,gif,bmp,tiff,webp";
    /// <summary>
    /// Response payload; ASP.NET creates a new page instance per request, so it starts empty.
    /// </summary>
    Dictionary<string, object> result = new Dictionary<string, object>();

    protected void Page_Load(object sender, EventArgs e)
    {
      errorMsg = "";
      // Only the exact value "fields" selects the form description; any other or missing value
      // falls through to the feed.
      if (Request.Params["query"] == "fields")
      {
        Utils.SendResponse(Response, (GetQueryFields(result)));
        return;
      }
      else
      {
        Utils.SendResponse(Response, GetFeeds(Request, result));
        return;
      }
    }

    private Dictionary<string, object> GetQueryFields(Dictionary<string, object> result)
    {
      // Add throws on a duplicate key, so this must run once against an empty dictionary.
      result.Add("title", "Facebook");
      result.Add("fields", GetInputFields());
      result.Add("refresh", MinRefresh);
      result.Add("status", "success");
      return result;
    }

    private List<Field> GetInputFields()
    {
      // Three required, read-only inputs; Secret uses a password type so its value is masked.
      return new List<Field>() {
        new Field() {Id="Key", Title="Key", Type="text", Key="", Optional=false, ReadOnly=true},
        new Field() {Id="Secret", Title="Secret", Type="password", Key="", Optional=false, ReadOnly=true},
        new Field() {Id="FacebookURL", Title="URL", Type="text", Key="", Optional=false, ReadOnly=true}
      };
    }
  }
}
