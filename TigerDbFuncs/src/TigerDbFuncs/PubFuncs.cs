/*
 * Registers a JavaScript-encoded startup alert on a page. Because the key is empty, a second call
 * on the same page is ignored.
 */
using System.Web;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace TigerDbFuncs
{
    public class PubFuncs
    {
         #region "PageAlert"
        public static void PageAlert(Page p, string sMessage)
        {
            p.ClientScript.RegisterStartupScript(p.GetType(), "", "alert('" + HttpUtility.JavaScriptStringEncode(sMessage) + "')", true);            
        }
        #endregion
    }
}
