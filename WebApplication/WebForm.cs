/*
 * On every load, builds the page's public share entity from the configured app credentials and the
 * page's fixed address, then sets the entity's Url to the request host.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using WXJS_SDK;

namespace WebApplication
{
    public class WebForm:Page
    {
        public WXShareEntity entity;
        protected void Page_Load(object sender, EventArgs e)
        {
            entity = JSDKHelper.GetWXEntity(System.Configuration.ConfigurationManager.AppSettings["AppId"].ToString(), System.Configuration.ConfigurationManager.AppSettings["AppSecret"].ToString(), "https://shop.example/AppData/WebForm.aspx");
            // Replaces any Url the helper returned with the host name only, without scheme, port
            // or path.
            entity.Url = Request.Url.Host;
        }
    }
}
