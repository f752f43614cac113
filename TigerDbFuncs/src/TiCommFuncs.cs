/*
 * Static helpers shared by a Windows service and ASP.NET Web Forms pages. The service named in
 * sServiceName is looked up in the registry to find its install directory, and that directory is
 * the base for INI reads and writes and for daily log files. GetSqlConnection builds a SQL Server
 * connection string from INI values. EncryptDES and DecryptDES form a matching DES pair over
 * Base64. Stored-procedure wrappers run either on a connection the caller supplies or on one built
 * from the Ti_DbConnectionString app setting. The page helpers add client script to GridView rows,
 * write alert and confirm scripts to the response, and allow or block pages based on session
 * entries that they only read.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;   //在此命名空间中指定了DllImport
using System.Data;
using System.Data.SqlClient;

using System.IO;

using System.Security.Cryptography;
using System.Threading;
using System.Configuration;


using System.IO.Compression;

using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Xml;


public class TiCommFuncs
{
    #region constant variables
    /// <summary>
    /// Service whose registry ImagePath sets the directory used by ReadString, WriteIniKeys and
    /// WriteLog; renaming the service means changing this value.
    /// </summary>
    public static string sServiceName = "GmtFileWatcher";
    #endregion

    #region "来自registry"

    #region "ReadString"
    /// <summary>
    /// Win32 call that copies the value of a key into lpReturnedString, up to nSize characters, and
    /// falls back to lpDefault when the section or key is missing.
    /// </summary>
    [DllImport("kernel32")]
    private static extern int GetPrivateProfileString(
        string lpAppName,		//节点名称
        string lpKeyName,		//键值名
        string lpDefault,		//缺省值
        StringBuilder lpReturnedString,//信息返回
        int nSize,				//信息长度
        string lpFileName		//INI文件名
    );
    #endregion

    #region "WriteIniKeys"
    /// <summary>
    /// Win32 call that writes a key into an INI file and creates the file, section or key if it is
    /// absent.
    /// </summary>
    [DllImport("kernel32")]
    private static extern long WritePrivateProfileString(
        string section,	//节点名称
        string key,		//键值名
        string val,		//信息
        string filePath	//INI文件名
    );
    #endregion

    /// <summary>
    /// Reads Server, DBName, User and Pwd from the ServerOption section of ServerCfg.ini in the
    /// service directory. A missing key comes back as an empty string because the default passed is
    /// "". Any exception is logged through WriteLog, and the method then returns "".
    /// </summary>
    public static string GetSqlConnection()
    {
        try
        {
            string Server = ReadString("ServerOption", "Server", "", "ServerCfg.ini");
            string Dbname = ReadString("ServerOption", "DBName", "", "ServerCfg.ini");
            string user = ReadString("ServerOption", "User", "", "ServerCfg.ini");
            string pwd = ReadString("ServerOption", "Pwd", "", "ServerCfg.ini");
            // Example: Server db1 and DBName Ti give "Data Source=db1;Initial Catalog=Ti;...".
            // Connect Timeout is in seconds, so 300 allows five minutes to connect.
            string sql = @"Data Source={0};Initial Catalog={1};Persist Security Info=True;User ID={2};Password={3};Connect Timeout=300";
            sql = string.Format(sql, Server, Dbname, user, pwd);
            return sql;
        }
        catch (Exception ex)
        {
            WriteLog(string.Format("数据库连接通知错误：{0}", ex.Message), "");
            return "";

        }
    }
    /// <summary>
    /// Builds the path as service directory + "\" + fileName. The 1024-character buffer means the
    /// API truncates longer values. The service-path lookup sits outside the try, so its exceptions
    /// reach the caller, while errors from the native call are swallowed and leave the buffer
    /// empty.
    /// </summary>
    public static string ReadString(string section, string key, string def, string fileName)
    {
        StringBuilder temp = new StringBuilder(1024);
        string path = GetWindowsServiceInstallPath(sServiceName);
        try
        {
            GetPrivateProfileString(section, key, def, temp, 1024, path + "\\" + fileName);
        }
        catch
        {
        }
        return temp.ToString();
    }
    #endregion


    #region "Encryption"
    /// <summary>
    /// Fixed 8-byte IV shared by EncryptDES and DecryptDES. Both must use the same bytes, and
    /// changing them makes existing ciphertexts undecryptable.
    /// </summary>
    private static byte[] Keys = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
    /// <summary>
    /// Uses the first 8 characters of encryptKey, UTF-8 encoded, as the DES key. A key shorter than
    /// 8 characters throws in Substring, and non-ASCII characters yield more than 8 bytes, which
    /// DES rejects. The provider's defaults are CBC with PKCS7 padding, so a 5-byte plaintext pads
    /// to one 8-byte block, which becomes 12 Base64 characters.
    /// </summary>
    public static string EncryptDES(string encryptString, string encryptKey)
    {
        byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
        byte[] rgbIV = Keys;
        byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
        DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
        MemoryStream mStream = new MemoryStream();
        CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
        cStream.Write(inputByteArray, 0, inputByteArray.Length);
        // Writes the final padded block. Without this call the last partial block would never
        // reach mStream.
        cStream.FlushFinalBlock();
        return Convert.ToBase64String(mStream.ToArray());
    }


    #endregion

    #region "DecryptDES"
    /// <summary>
    /// Reverses EncryptDES, so the key's first 8 characters and the IV must match those used to
    /// encrypt. Input that is not Base64 throws FormatException, and a wrong key usually fails the
    /// padding check with a CryptographicException.
    /// </summary>
    public static string DecryptDES(string decryptString, string decryptKey)
    {
        byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8));
        byte[] rgbIV = Keys;
        byte[] inputByteArray = Convert.FromBase64String(decryptString);
        DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
        MemoryStream mStream = new MemoryStream();
        CryptoStream cStream = new CryptoStream(mStream, DCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
        cStream.Write(inputByteArray, 0, inputByteArray.Length);
        cStream.FlushFinalBlock();
        // Decodes as UTF-8 because EncryptDES encoded the plaintext that way.
        return Encoding.UTF8.GetString(mStream.ToArray(), 0, mStream.ToArray().Length);
    }


    #endregion

    #region "WriteIniKeys"
    /// <summary>
    /// Resolves the file the same way as ReadString, but there is no try here, so path-lookup
    /// failures propagate. The native call's result is ignored.
    /// </summary>
    public static void WriteIniKeys(string section, string key, string value, string fileName)
    {
        string path = GetWindowsServiceInstallPath(sServiceName);
        WritePrivateProfileString(section, key, value, path + "\\" + fileName);
    }
    #endregion



    #region "ReadXml"
    /// <summary>
    /// Parses sXml and scans the direct children of every Message element. When several ErrorCode
    /// or ErrorMsg nodes exist, the last one wins. If none exist, the ref arguments keep the values
    /// the caller passed. Malformed XML throws from LoadXml. Example:
    /// &lt;Message&gt;&lt;ErrorCode&gt;0&lt;/ErrorCode&gt;&lt;/Message&gt; returns "0" and leaves
    /// errormsg unchanged.
    /// </summary>
    public static string ReadXml(string sXml, ref string errorcode, ref string errormsg)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(sXml);
        XmlNodeList nodelist = doc.GetElementsByTagName("Message");
        XmlNodeList listChildNodes;
        foreach (XmlNode node in nodelist)
        {
            listChildNodes = node.ChildNodes;
            foreach (XmlNode n in listChildNodes)
            {
                if (n.Name == "ErrorCode") errorcode = n.InnerText;
                if (n.Name == "ErrorMsg") errormsg = n.InnerText;

            }
        }
        return errorcode;
    }
    #endregion


    /// <summary>
    /// Reads ImagePath under HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt;, strips the
    /// quotes, and returns the folder of the executable. For example, "C:\Svc\w.exe" in quotes
    /// gives C:\Svc. If the service key is absent, OpenSubKey returns null and the GetValue call
    /// throws NullReferenceException.
    /// </summary>
    public static string GetWindowsServiceInstallPath(string ServiceName)
    {
        string WindowsServiceRegistryKey = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;
        string WindowsServiceInstallPath;
        using (Microsoft.Win32.RegistryKey ServiceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(WindowsServiceRegistryKey))
            WindowsServiceInstallPath = ServiceKey.GetValue("ImagePath").ToString();
        WindowsServiceInstallPath = WindowsServiceInstallPath.Replace("\"", String.Empty);
        System.IO.FileInfo file = new System.IO.FileInfo(WindowsServiceInstallPath);
        return file.Directory.ToString();
    }

    #region "写log"
    public static void WriteLog(string str, string sFileName)
    {
        string dir = GetWindowsServiceInstallPath(sServiceName);
        // Falls back to the root of drive C when the resolved directory does not exist, so the log
        // then lands in c:\log.
        if (!Directory.Exists(dir)) dir = "c:";
        if (!Directory.Exists(dir + "\\log"))
        {
            Directory.CreateDirectory(dir + "\\log");
        }
        // Opens the file in append mode. The name is log_ + current date + sFileName, so sFileName
        // "_err" gives log_<yyyy-MM-dd>_err.txt, with one file per day per suffix.
        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(dir + @"\log\log_" + DateTime.Now.ToString("yyyy-MM-dd") + sFileName + ".txt", true))
        {
            sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + str);
        }
    }
    #endregion

    #region "ExeCuteProcedure"
    public static string ExeCuteProcedure(SqlConnection sqlconn, string sBarcode, ref string sn)
    {
        if (sBarcode == "") return "";
        SqlCommand SqlCommand = new SqlCommand();
        SqlCommand.Connection = sqlconn;
        SqlCommand.CommandText = "prc_barcode_GetItemRevForService";
        SqlCommand.CommandType = CommandType.StoredProcedure;

        // The order of this array matters because the reads below use fixed indexes: 2 is @p_item
        // and 5 is @p_sn.
        System.Data.IDataParameter[] paras =
        {
            new System.Data.SqlClient.SqlParameter("@p_baroce", System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_flag", System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_item", System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_msg", System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_rev", System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_sn", System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_segment1",System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_segment2",System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_segment3",System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_segment4",System.Data.SqlDbType.NVarChar,100),
            new System.Data.SqlClient.SqlParameter("@p_segment5",System.Data.SqlDbType.NVarChar,100)
        };

        paras[0].Direction = ParameterDirection.Input;
        paras[1].Direction = ParameterDirection.Output;
        paras[2].Direction = ParameterDirection.Output;
        paras[3].Direction = ParameterDirection.Output;
        paras[4].Direction = ParameterDirection.Output;
        paras[5].Direction = ParameterDirection.Output;
        paras[6].Direction = ParameterDirection.Output;
        paras[7].Direction = ParameterDirection.Output;
        paras[8].Direction = ParameterDirection.Output;
        paras[9].Direction = ParameterDirection.Output;
        paras[10].Direction = ParameterDirection.Output;
        paras[0].Value = sBarcode;
        SqlCommand.Parameters.Add(paras[0]);
        // Adds the ten output parameters after the input, so all eleven are bound before
        // execution.
        for (int i = 1; i < paras.GetLength(0); i++)
        {
            paras[i].Direction = ParameterDirection.Output;
            SqlCommand.Parameters.Add(paras[i]);
        }
        SqlCommand.ExecuteNonQuery();
        // If the procedure leaves an output NULL, Value is DBNull, whose ToString gives "".
        sn = paras[5].Value.ToString();
        return paras[2].Value.ToString();
    }
    #endregion

    #region "ExeProcedureGetMaxNo"
    public static string ExeProcedureGetMaxNo(SqlConnection sqlconn, string sTableName, int iNoLength)
    {
        if (sTableName == "") return "";
        SqlCommand SqlCommand = new SqlCommand();
        SqlCommand.Connection = sqlconn;
        SqlCommand.CommandText = "GetTiMaxNo";
        SqlCommand.CommandType = CommandType.StoredProcedure;
        System.Data.IDataParameter[] paraspo =
        {
            new System.Data.SqlClient.SqlParameter("@TableName",System.Data.SqlDbType.NVarChar,30),
            new System.Data.SqlClient.SqlParameter("@curNum",System.Data.SqlDbType.NVarChar,8)
        };
        paraspo[0].Direction = ParameterDirection.Input;
        paraspo[1].Direction = ParameterDirection.Output;
        paraspo[0].Value = sTableName;
        SqlCommand.Parameters.Add(paraspo[0]);

        paraspo[1].Direction = ParameterDirection.Output;
        SqlCommand.Parameters.Add(paraspo[1]);
        SqlCommand.ExecuteNonQuery();
        return paraspo[1].Value.ToString().PadLeft(iNoLength, '0');
    }
    #endregion

    #region "InvokeSP_CalcOrderCost"
    /// <summary>
    /// Opens its own connection from the Ti_DbConnectionString app setting, and the using block
    /// closes it. SP_CalcOrderCost runs with a VarChar(30) order number and a command timeout of
    /// 1800 seconds, which is 30 minutes.
    /// </summary>
    public static void InvokeSP_CalcOrderCost(string sOrderNo)
    {
        string sConn = ConfigurationSettings.AppSettings["Ti_DbConnectionString"];
        using (SqlConnection conn = new SqlConnection(sConn))
        {
            conn.Open();
            SqlCommand SP_Command = new SqlCommand("SP_CalcOrderCost", conn);
            SP_Command.CommandTimeout = 1800;
            SP_Command.CommandType = CommandType.StoredProcedure;
            SP_Command.Parameters.Add("@OrderNo", SqlDbType.VarChar, 30);
            SP_Command.Parameters["@OrderNo"].Value = sOrderNo;
            SP_Command.ExecuteNonQuery();
        }
    }
    #endregion

    #region "AddShowDetailClick"
    /// <summary>
    /// Matches controls by exact full type name, so only plain LinkButtons qualify. The
    /// DataControlLinkButton subclass that GridView generates for command fields is not matched;
    /// RowDelete handles that type. The CommandArgument is inserted into script unquoted, so 15
    /// gives ShowDetail(15), and the client page must define ShowDetail.
    /// </summary>
    public static void AddShowDetailClick(GridViewRowEventArgs e)
    {
        foreach (TableCell TC in e.Row.Cells)
        {
            if (TC.Controls.Count > 0)
            {
                foreach (System.Web.UI.Control C in TC.Controls)
                {
                    string sName = C.GetType().ToString();
                    if (sName == "System.Web.UI.WebControls.LinkButton")
                    {
                        LinkButton lbtShowDetail = (LinkButton)C;
                        if (lbtShowDetail.CommandName == "lbDetail")
                            lbtShowDetail.Attributes.Add("onclick", "ShowDetail(" + lbtShowDetail.CommandArgument + ")");
                    }
                }
            }
        }
    }
    #endregion

    #region "RowDelete"
    /// <summary>
    /// Targets the DataControlLinkButton that GridView generates for command fields, and only when
    /// its command is Delete. The confirm asks whether the user really wants to delete the record.
    /// When the user cancels, onclick returns false and the delete postback does not fire.
    /// </summary>
    public static void RowDelete(GridViewRowEventArgs e)
    {
        foreach (TableCell TC in e.Row.Cells)
        {
            if (TC.Controls.Count > 0)
            {
                foreach (System.Web.UI.Control C in TC.Controls)
                {
                    string sName = C.GetType().ToString();
                    if (sName == "System.Web.UI.WebControls.DataControlLinkButton")
                    {

                        LinkButton lbtShowDetail = (LinkButton)C;

                        if (lbtShowDetail.CommandName == "Delete")
                        {
                            lbtShowDetail.Attributes.Add("onclick", "return confirm('您真的要删除这条记录吗？')");
                        }
                    }
                }
            }
        }
    }
    #endregion

    #region "CreateCookie"
    public static void CreateCookie(System.Web.UI.Page p, string sKey, string sValue)
    {
        HttpCookie myCookie = new HttpCookie(sKey);
        myCookie.Value = sValue;
        // An expiry of DateTime.MaxValue keeps the cookie far beyond any session, so it
        // effectively never expires.
        myCookie.Expires = DateTime.MaxValue;
        p.Response.AppendCookie(myCookie);
    }
    #endregion

    #region "ShowMessage"
    public static void ShowMessage(Page p, string sMsg)
    {
        // Response.Write puts the script directly into the output stream, ahead of the page's
        // rendered markup. JavaScriptStringEncode escapes quotes so the message stays inside the
        // alert literal.
        p.Response.Write("<script>alert('" + HttpUtility.JavaScriptStringEncode(sMsg) + "')</script>");
    }
    #endregion

    #region "ShowMessage"
    public static void ShowMessage(System.Web.UI.Page p, string strMsg, string strUrl_Yes, string strUrl_No)
    {
        // Only the message is encoded. The two URLs are written into the script exactly as given.
        p.Response.Write("<Script Language='JavaScript'>if ( window.confirm('" + HttpUtility.JavaScriptStringEncode(strMsg) + "')) {  window.location.href='" + strUrl_Yes + "' } else {window.location.href='" + strUrl_No + "' };</script>");
    }
    #endregion

    #region "ShowMessage"
    public static void ShowMessage(string strMsg, string strUrl_Yes)
    {
        // Uses HttpContext.Current, so this works only during a request. On cancel, the script
        // clears window.opener and reopens the page as _self before calling close, instead of
        // navigating.
        HttpResponse p = System.Web.HttpContext.Current.Response;
        p.Write("<Script Language='JavaScript'>if ( window.confirm('" + HttpUtility.JavaScriptStringEncode(strMsg) + "')) {  window.location.href='" + strUrl_Yes + "' } else {window.opener=null;window.open('','_self','');window.close();};</script>");
    }
    #endregion

    #region "ShowMessage"
    public static void ShowMessage(string strMsg, string strUrl_Yes, string strUrl_No)
    {
        HttpResponse p = System.Web.HttpContext.Current.Response;
        p.Write("<Script Language='JavaScript'>if ( window.confirm('" + HttpUtility.JavaScriptStringEncode(strMsg) + "')) {  window.location.href='" + strUrl_Yes + "' } else {window.location.href='" + strUrl_No + "' };</script>");
    }
    #endregion

    #region "CheckPower"
    /// <summary>
    /// Treats an empty GetManType, which is Session ytCompany, as not logged in. The role check
    /// then reads a different key, uManType. Only "客户订单" (customer order) and "采购订单" (purchase
    /// order) are recognised, so any other sPowerType is always denied. Response.End stops
    /// processing of the page after the script has been written.
    /// </summary>
    public static void CheckPower(System.Web.UI.Page p, string sPowerType)
    {
        //权限判断“客户订单/采购订单”
        bool bPower = false;


        if (TiCommFuncs.GetManType() == "")
        {
            TiCommFuncs.ShowMessage("您没有登录!是否现在就登录?", "UserLogin.aspx", "Default.aspx");
            System.Web.HttpContext.Current.Response.End();
        }
        else
        {
            if (sPowerType == "客户订单") bPower = TiCommFuncs.CanBrowseOrder();
            else if (sPowerType == "采购订单") bPower = TiCommFuncs.CanBrowsePo();

            if (bPower == false)
            {

                TiCommFuncs.ShowMessage("您没有权限查看!是否跳转到首页？点取消关闭网页！", "Default.aspx");
                System.Web.HttpContext.Current.Response.End();
            }
        }
    }
    #endregion

    #region "CanBrowseBase"
    /// <summary>
    /// Returns true only when Session uManType is "客户" (customer) or "公司主管" (company supervisor). A
    /// missing entry returns false.
    /// </summary>
    public static bool CanBrowseOrder()
    {
        bool bPower = false;
        if (System.Web.HttpContext.Current.Session["uManType"] != null)
            bPower = ((System.Web.HttpContext.Current.Session["uManType"].ToString() == "客户") || (System.Web.HttpContext.Current.Session["uManType"].ToString() == "公司主管"));
        return bPower;
    }
    #endregion

    #region "CanBrowseBase"
    /// <summary>
    /// Returns true only when Session uManType is "供应商" (supplier) or "公司主管". A missing entry
    /// returns false.
    /// </summary>
    public static bool CanBrowsePo()
    {
        bool bPower = false;
        if (System.Web.HttpContext.Current.Session["uManType"] != null)
            bPower = ((System.Web.HttpContext.Current.Session["uManType"].ToString() == "供应商") || (System.Web.HttpContext.Current.Session["uManType"].ToString() == "公司主管"));
        return bPower;
    }
    #endregion

   

    #region "GetPOSendNo"
    /// <summary>
    /// This getter and the ones after it share a pattern: each returns its session entry as a
    /// string, or "" when the entry is absent.
    /// </summary>
    public static string GetPOSendNo()
    {
        string sPoNo = "";
        if (System.Web.HttpContext.Current.Session["YT_PONO"] != null)
            sPoNo = System.Web.HttpContext.Current.Session["YT_PONO"].ToString();
        return sPoNo;
    }
    #endregion


    #region "GetWWSendNo"
    public static string GetWWSendNo()
    {
        string sWWNo = "";
        if (System.Web.HttpContext.Current.Session["YT_WWNO"] != null)
            sWWNo = System.Web.HttpContext.Current.Session["YT_WWNO"].ToString();
        return sWWNo;
    }
    #endregion

    #region "GetManType"
    public static string GetManType()
    {
        string sUserType = "";
        if (System.Web.HttpContext.Current.Session["ytCompany"] != null)
            sUserType = System.Web.HttpContext.Current.Session["ytCompany"].ToString();
        return sUserType;
    }
    #endregion

    #region "GetUser"
    public static string GetUser()
    {
        string sUser = "";
        if (System.Web.HttpContext.Current.Session["ytUser"] != null)
            sUser = System.Web.HttpContext.Current.Session["ytUser"].ToString();
        return sUser;
    }
    #endregion

    #region "GetContact"
    public static string GetContact()
    {
        string sContact = "";
        if (System.Web.HttpContext.Current.Session["ytContact"] != null)
            sContact = System.Web.HttpContext.Current.Session["ytContact"].ToString();
        return sContact;
    }
    #endregion

    #region "IsLogin"
    public static void IsLogin()
    {
    }
    #endregion


    #region "IsPowerGmt"
    public static void IsPowerYt()
    {
    }
    #endregion

    #region "wtClass"

    public TiCommFuncs()
    {
    }
    /// <summary>
    /// An instance method, so callers must construct TiCommFuncs first. It runs sql as given on a
    /// new connection from Ti_DbConnectionString, and each result set becomes one table in the
    /// returned DataSet.
    /// </summary>
    public DataSet QuerySql(string sql)
    {
        DataSet ds = new DataSet();
        //from web.config
        string connectionStr = ConfigurationSettings.AppSettings["Ti_DbConnectionString"];

        using (SqlConnection conn = new SqlConnection(connectionStr))
        {
            conn.Open();
            SqlDataAdapter  sda = new SqlDataAdapter (sql, conn);
            sda.Fill(ds);
            conn.Close();
        }
        return ds;
    }

    #endregion

    #region 数据操作类
    #region GridView颜色操作
    /// <summary>
    /// Applies only to data rows, not header or footer rows. On hover, the row's colour is saved in
    /// a single page-wide script variable, currentcolor. That works because only one row is under
    /// the pointer at a time, and mouseout restores it.
    /// </summary>
    public static void RowHeight(GridViewRowEventArgs e)
    {
        //如果此行是数据行，将行的背景色变一下
        if (e.Row.RowType == DataControlRowType.DataRow)
        {
            e.Row.Attributes.Add("onmouseover", "currentcolor=this.style.backgroundColor;this.style.backgroundColor='#6699ff'");
            //离开当前行时，恢复背景色
            e.Row.Attributes.Add("onmouseout","this.style.backgroundColor=currentcolor");
        }
    }
    #endregion
    #endregion
}
