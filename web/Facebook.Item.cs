/*
 * Gives the Facebook page typed access to the request's profile and application, page-wide static
 * feed settings, and an Item record that keeps every field as a string.
 */
namespace DallaFen {
using System.Web;
using System.Web.SessionState;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class Facebook : Page, System.Web.SessionState.IRequiresSessionState
{
    protected DefaultProfile Profile
    {
        get
        {
            // The cast throws InvalidCastException when the configured profile is not a
            // DefaultProfile.
            return (DefaultProfile)Context.Profile;
        }
    }

    protected System.Web.HttpApplication ApplicationInstance
    {
        get
        {
            return this.Context.ApplicationInstance;
        }
    }

/// <summary>
/// These fields are static and writable, so a change affects every request sharing the application
/// domain.
/// </summary>
public static int MinRefresh = 900000;
public static int FeedLimit = 20;

    public class Item
    {
        public string Text { get; set; }
        public string PostFrom { get; set; }
        public string CreatedAt { get; set; }
        public string GroupName { get; set; }
        public string AttachmentURL  { get; set; }
    }
}
}
