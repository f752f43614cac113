/*
 * Tests the library's ASP.NET helpers inside a second application domain. Each test body is handed
 * over as a delegate, and any exception comes back as text. Request sets HttpContext.Current with
 * a response written into a StringWriter and a session filled from name/value pairs. Pages are
 * then run with ProcessRequest, and their output or the controls' attributes are checked.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using Xunit;

namespace GalveZo.Tests
{
    public class PageTests
    {
        // The web site's own application domain, as ASP.NET gives it, so that its configuration
        // stays apart from the service's.
        static readonly AppDomain web = CreateWebDomain();

        static AppDomain CreateWebDomain()
        {
            AppDomain domain = AppDomain.CreateDomain("web", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData(".appVPath", "/");
            return domain;
        }

        // Runs a test in the web domain; a failure there comes back as its text.
        static void InWeb(CrossAppDomainDelegate test)
        {
            // The delegate crosses domains through the domain's data slots: RunTest runs it there
            // and leaves the exception text under "error", or null on success.
            web.SetData("test", test);
            web.DoCallBack(RunTest);
            string sError = (string)web.GetData("error");
            Assert.True(sError == null, sError);
        }

        static void RunTest()
        {
            // Cleared first so that an error left by the test before does not fail this one.
            AppDomain.CurrentDomain.SetData("error", null);
            try { ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("test"))(); }
            catch (Exception ex) { AppDomain.CurrentDomain.SetData("error", ex.ToString()); }
        }

        // A page of the ERP's web site, calling the helpers while it loads.
        class ErpPage : Page
        {
            protected override void OnInit(EventArgs e)
            {
                base.OnInit(e);
                // Startup scripts are rendered at the end of a server form, so without it the
                // scripts registered in OnLoad would not reach the output.
                Controls.Add(new System.Web.UI.HtmlControls.HtmlForm());
            }

            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                TiCommFuncs.ShowMessage(this, "物料 'P1' 已保存");
                TiCommFuncs.ShowMessage(this, "继续?", "Yes.aspx", "No.aspx");
                TiCommFuncs.ShowMessage("关闭?", "Home.aspx");
                TiCommFuncs.ShowMessage("跳转?", "A.aspx", "B.aspx");
                TigerDbFuncs.PubFuncs.PageAlert(this, "第一行\n'第二行'");
                TiCommFuncs.CreateCookie(this, "ytUser", "张三");
            }
        }

        // A request of the web site, with a session, answered into the returned writer.
        static StringWriter Request(params string[] session)
        {
            var output = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/Default.aspx", ""), new HttpResponse(output));
            var items = new SessionStateItemCollection();
            // Session values come as name, value pairs: Request("ytUser", x) puts x under ytUser.
            // An odd count runs past the end of the array and throws.
            for (int i = 0; i < session.Length; i += 2) items[session[i]] = session[i + 1];
            SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("s", items,
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            return output;
        }

        static LinkButton Link(TableRow row, string sCommand, string sArgument = "")
        {
            // Each call adds one cell with one LinkButton, so the cells follow the order of the
            // calls.
            var cell = new TableCell();
            var link = new LinkButton { CommandName = sCommand, CommandArgument = sArgument };
            cell.Controls.Add(link);
            row.Cells.Add(cell);
            return link;
        }

        [Fact]
        public void GridRowHelpersAddTheirScriptsToTheRightControlsOnly()
        {
            InWeb(() =>
            {
                var row = new GridViewRow(0, 0, DataControlRowType.DataRow, DataControlRowState.Normal);
                LinkButton detail = Link(row, "lbDetail", "7"), edit = Link(row, "Edit"), plainDelete = Link(row, "Delete");
                // A CommandField initialized into a real cell makes its Edit and Delete link
                // buttons as GridView does, unlike the plain Delete link added by hand above.
                var field = new CommandField { ShowDeleteButton = true, ShowEditButton = true, ButtonType = ButtonType.Link };
                var fieldCell = new DataControlFieldCell(field);
                field.Initialize(false, new GridView());
                field.InitializeCell(fieldCell, DataControlCellType.DataCell, DataControlRowState.Normal, 0);
                row.Cells.Add(fieldCell);
                var args = new GridViewRowEventArgs(row);

                TiCommFuncs.AddShowDetailClick(args);
                TiCommFuncs.RowDelete(args);
                TiCommFuncs.RowHeight(args);
                Assert.Equal("ShowDetail(7)", detail.Attributes["onclick"]);
                Assert.Null(edit.Attributes["onclick"]);
                // The hand-made Delete link gets no confirm. Only the CommandField's delete button
                // does, as the loop below checks.
                Assert.Null(plainDelete.Attributes["onclick"]);
                foreach (Control c in fieldCell.Controls)
                    if (c is LinkButton)
                        Assert.Equal(((LinkButton)c).CommandName == "Delete" ? "return confirm('您真的要删除这条记录吗？')" : null, ((LinkButton)c).Attributes["onclick"]);
                // RowHeight gives data rows a mouse-over colour. A header row, checked next, gets
                // none.
                Assert.Contains("#6699ff", row.Attributes["onmouseover"]);

                var header = new GridViewRow(0, 0, DataControlRowType.Header, DataControlRowState.Normal);
                TiCommFuncs.RowHeight(new GridViewRowEventArgs(header));
                Assert.Null(header.Attributes["onmouseover"]);
            });
        }

        [Fact]
        public void PageMessagesAlertAndCookieAreWrittenIntoTheResponse()
        {
            InWeb(() =>
            {
                StringWriter output = Request();
                var page = new ErpPage();
                // ProcessRequest runs the whole page life cycle, so OnInit and OnLoad call the
                // helpers and the page renders into output.
                page.ProcessRequest(HttpContext.Current);
                string sHtml = output.ToString();
                Assert.Contains("<script>alert('物料 \\u0027P1\\u0027 已保存')</script>", sHtml);
                Assert.Contains("alert('第一行\\n\\u0027第二行\\u0027')", sHtml);
                Assert.Contains("if ( window.confirm('继续?')) {  window.location.href='Yes.aspx' } else {window.location.href='No.aspx' };", sHtml);
                // The confirm with a single URL has a different else branch, one that begins with
                // window.opener=null.
                Assert.Contains("if ( window.confirm('关闭?')) {  window.location.href='Home.aspx' } else {window.opener=null;", sHtml);
                Assert.Contains("if ( window.confirm('跳转?')) {  window.location.href='A.aspx' } else {window.location.href='B.aspx' };", sHtml);
                Assert.True(page.ClientScript.IsStartupScriptRegistered(typeof(ErpPage), ""));
                Assert.Equal("张三", HttpContext.Current.Response.Cookies["ytUser"].Value);
                Assert.Equal(DateTime.MaxValue, HttpContext.Current.Response.Cookies["ytUser"].Expires);
            });
        }

        [Fact]
        public void CheckPowerAsksForALoginAndLetsEachManTypeSeeItsOrders()
        {
            InWeb(() =>
            {
                // With no session values, the check writes the login message and ends the page
                // before its content.
                string sHtml = Check("客户订单");
                Assert.Contains("您没有登录!", sHtml);
                Assert.DoesNotContain("订单内容", sHtml);
                // Each pair is a user type in uManType and the order type that it may see, with
                // ytCompany set as a logged-in user has it.
                foreach (var power in new[] { new[] { "客户", "客户订单" }, new[] { "供应商", "采购订单" }, new[] { "公司主管", "客户订单" }, new[] { "公司主管", "采购订单" } })
                    Assert.Equal("订单内容", Check(power[1], "ytCompany", "星河", "uManType", power[0]));
                // A customer asking for purchase orders, or a supplier asking for customer orders,
                // gets the no-permission message and no content.
                sHtml = Check("采购订单", "ytCompany", "星河", "uManType", "客户");
                Assert.Contains("您没有权限查看!", sHtml);
                Assert.DoesNotContain("订单内容", sHtml);
                Assert.Contains("您没有权限查看!", Check("客户订单", "ytCompany", "星河", "uManType", "供应商"));
            });
        }

        // A protected page: its content follows the power check.
        class OrderPage : Page
        {
            public string sPowerType;
            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                // CheckPower comes before the content, so when it ends the response the content is
                // never written.
                TiCommFuncs.CheckPower(this, sPowerType);
                Response.Write("订单内容");
            }
        }

        static string Check(string sPowerType, params string[] session)
        {
            StringWriter output = Request(session);
            // ASP.NET's pipeline marks the handler's run so, and Response.End then ends the page.
            typeof(HttpContext).GetMethod("BeginTimeoutPossible", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(HttpContext.Current, null);
            new OrderPage { sPowerType = sPowerType }.ProcessRequest(HttpContext.Current);
            HttpContext.Current.Response.Flush();
            return output.ToString();
        }

        [Fact]
        public void SessionGettersReadTheirKeys()
        {
            InWeb(() =>
            {
                // With an empty session, the five getters together must give no text.
                // Concatenation treats null as empty, so null passes too.
                Request();
                Assert.Equal("", TiCommFuncs.GetUser() + TiCommFuncs.GetContact() + TiCommFuncs.GetManType() + TiCommFuncs.GetPOSendNo() + TiCommFuncs.GetWWSendNo());
                // GetUser reads ytUser, GetContact reads ytContact, GetManType reads ytCompany,
                // GetPOSendNo reads YT_PONO and GetWWSendNo reads YT_WWNO.
                Request("ytUser", "张三", "ytContact", "李四", "ytCompany", "星河", "YT_PONO", "PO-1", "YT_WWNO", "WW-2");
                Assert.Equal(new[] { "张三", "李四", "星河", "PO-1", "WW-2" },
                    new[] { TiCommFuncs.GetUser(), TiCommFuncs.GetContact(), TiCommFuncs.GetManType(), TiCommFuncs.GetPOSendNo(), TiCommFuncs.GetWWSendNo() });
            });
        }
    }
}
