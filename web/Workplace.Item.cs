/*
 * Adds to the Workplace page class a nested type of five string properties and two shared numeric
 * settings.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using Newtonsoft.Json;
using DallaFen;
using System.Collections.Concurrent;
using Microsoft.CSharp;
using System.Net.Http;
using PuppeteerSharp;

namespace DallaFen
{
    public partial class Workplace : System.Web.UI.Page
    {
        public class Item
        {
            public string Text { get; set; }
            public string PostFrom { get; set; }
            /// <summary>
            /// CreatedAt is a plain string, so no date format is enforced here.
            /// </summary>
            public string CreatedAt { get; set; }
            public string GroupName { get; set; }
            public string AttachmentURL { get; set; }
        }

        /// <summary>
        /// 1000 * 60 * 15 = 900000, fifteen minutes if read as milliseconds; being static and not
        /// readonly, one value is shared and changeable across all requests.
        /// </summary>
        public static int MinRefresh = (1000 * 60 * 15);
        public static int FeedLimit = 20;
    }
}
