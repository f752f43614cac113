/*
 * Runs as a Windows service that reads its options from ServiceCfg.ini in its install folder when
 * it starts and then schedules up to two timers whose intervals are given in hours. One timer runs
 * the order cost calculation. The other runs the stock balance work: either one stock-down for a
 * configured ID, or a backup of stock info. The install folder comes from the service's ImagePath
 * in the registry, and INI reads, INI writes and the daily log files all use it. Each timer
 * callback skips its tick while its own static busy flag is set, and logs exceptions instead of
 * letting them escape.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Data;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using WEB.DBUtility;
using System.Data.SqlClient;
using System.Web.UI;
using System.Runtime.InteropServices;


using System.Data.OleDb;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace GalveZo
{
    public class ERPServiceMain : ServiceBase
    {
        public const int iDelayDays = 8;
        public const int iHistoryYear = 2;
        public static string sBalanceStartDateTime;
        public static string sBalanceEndDateTime;
        public static string sThisTimeBalanceName;
        public static string sLastTimeBalanceName;
        public static SqlNweMachMonitorDB db = new SqlNweMachMonitorDB("Ti_DbConnectionString");
        public static bool bShowDetail = false;
        public static bool bAutoStockDown = true;
        public static bool bStockDownByDay = true;
        public static bool bSingleCalcu = false;          //单次运算
        static bool bInProcess = false;
        static bool bCostInProcess = false;
        static string sGbServiceName = "GalveZoUlti";
        /// <summary>
        /// Passed to StockDownOnce in single-run mode; it is read from the BalanceMainID key, which
        /// defaults to "0".
        /// </summary>
        static string sBalanceMainID = "";
        /// <summary>
        /// Held in static fields so the timers stay referenced while the service runs; a
        /// System.Threading.Timer with no remaining reference can be garbage-collected and stop
        /// firing.
        /// </summary>
        static System.Threading.Timer timerC;
        static System.Threading.Timer timer;


        /// <summary>
        /// Win32 INI file API; it returns the key's value, or lpDefault when the key or file is
        /// absent, truncated to fit nSize.
        /// </summary>
        [DllImport("kernel32")]
        // For Read      
        private static extern int GetPrivateProfileString(string lpAppName,
        string lpKeyName, string lpDefault,
        System.Text.StringBuilder lpReturnedString, int nSize,
        string lpFileName);

        [DllImport("kernel32")]

        // For Write      
        private static extern long WritePrivateProfileString(string section,
        string key, string val, string filePath);

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "GalveZoUlti";
        }

        #endregion
        public ERPServiceMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the ImagePath value under the service's registry key, strips the quotes and
        /// returns the folder of the executable; if the service is not registered, OpenSubKey
        /// returns null and the call throws.
        /// </summary>
        public static string GetWindowsServiceInstallPath(string ServiceName)
        {
            string keyPath = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;
            string ImagePath;
            using (RegistryKey ServiceKey = Registry.LocalMachine.OpenSubKey(keyPath))
                ImagePath = ServiceKey.GetValue("ImagePath").ToString();
            ImagePath = ImagePath.Replace("\"", string.Empty);
            FileInfo fi = new FileInfo(ImagePath);
            return fi.Directory.ToString();
        }
        /// <summary>
        /// An empty string gives 0 and null throws; the text is parsed as a float, so the result
        /// has single precision (for example "1.1" becomes about 1.10000002).
        /// </summary>
        public static double TigerStr2Float(string s)
        {
            double d = 0;
            if (s != "") d = float.Parse(s);
            return d;
        }

        /// <summary>
        /// Values longer than 1023 characters are cut off. Errors from the API call are swallowed
        /// and the text gathered so far is returned, but a failure to find the install path still
        /// propagates.
        /// </summary>
        public static string ReadString(string section, string key, string def, string fileName)
        {
            System.Text.StringBuilder StrRet = new System.Text.StringBuilder(1024);
            string sPath = ERPServiceMain.GetWindowsServiceInstallPath(ERPServiceMain.sGbServiceName);
            try
            {
                GetPrivateProfileString(section, key, def, StrRet, 1024, sPath + "\\" + fileName);
            }
            catch
            {
            }
            return StrRet.ToString();
        }
        public static void WriteIniKeys(string section, string key, string value, string fileName)
        {
            string sPath = ERPServiceMain.GetWindowsServiceInstallPath(ERPServiceMain.sGbServiceName);
            WritePrivateProfileString(section, key, value, sPath + "\\" + fileName);
        }
        public static void WriteLog(string str)
        {
            string s = GetWindowsServiceInstallPath(ERPServiceMain.sGbServiceName);
            // Logs go to c:\log when the install folder no longer exists; one file per day,
            // appended to.
            if (!Directory.Exists(s)) s = "c:";
            if (!Directory.Exists(s + "\\log"))
                Directory.CreateDirectory(s + "\\log");
            using (StreamWriter log = new StreamWriter(s + "\\log\\log_" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".txt", true))
            {
                log.WriteLine(str);
            }
        }

        public static void PerformTimerOperation_Cost(object state)
        {
            // Skips the tick while a previous cost run is still busy; the flag is cleared on both
            // success and failure, so the next tick retries.
            if (bCostInProcess)
                return;
            try
            {
                bCostInProcess = true;
                WriteLog(System.DateTime.Now.ToString() + "计算成本!");
                TiCommFuncs.InvokeSP_CalcOrderCost("%");
            }
            catch (Exception ex)
            {
                ERPServiceMain.WriteLog("订单成本计算服务错误：" + ex.Message);
                bCostInProcess = false;
                return;
            }
            bCostInProcess = false;
        }


        public static void PerformTimerOperation(object state)
        {
            if (bInProcess)
                return;
            try
            {
                bInProcess = true;
                // In single-run mode the return skips the final reset, so bInProcess stays true
                // and every later tick leaves at the guard: the stock-down runs only once per
                // process.
                if (bSingleCalcu)
                {
                    StockMoneyCalService.StockDownOnce(sBalanceMainID);
                    return;
                }
                StockMoneyCalService.BackupStockInfo();
            }
            catch (Exception ex)
            {
                ERPServiceMain.WriteLog("库存结存服务错误：" + ex.Message);
                bInProcess = false;
                return;
            }
            bInProcess = false;
        }   

        protected override void OnStart(string[] args)
        {
            ERPServiceMain.WriteLog(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "星河示例系统服务启动");

            // These starting values never reach the timers: a missing key yields the INI defaults
            // "10" and "0", and a parse failure returns from OnStart before any timer is made.
            double beat = 300;
            double beatc = 1;
            try
            {
                beat = double.Parse(ERPServiceMain.ReadString("Option", "TimerInterval", "10", "ServiceCfg.ini"));
                beatc = double.Parse(ERPServiceMain.ReadString("Option", "TimerIntervalCost", "0", "ServiceCfg.ini"));
                string s = ERPServiceMain.ReadString("Option", "ShowDetail", "0", "ServiceCfg.ini");
                // Flags are true only when the value is exactly "1".
                bAutoStockDown = ERPServiceMain.ReadString("Option", "AutoStockDown", "1", "ServiceCfg.ini") == "1";
                bStockDownByDay = ERPServiceMain.ReadString("Option", "StockDownByDay", "1", "ServiceCfg.ini") == "1";
                bSingleCalcu= ERPServiceMain.ReadString("Option", "SingleCalcu", "0", "ServiceCfg.ini") == "1";
                ERPServiceMain.bShowDetail = s == "1";
                sBalanceMainID = ERPServiceMain.ReadString("Option", "BalanceMainID", "0", "ServiceCfg.ini");			
            }
            catch (Exception ex)
            {
                ERPServiceMain.WriteLog("读取上传参数错误：" + ex.Message + ",服务不会执行任务运作!");
                return;
            }				
            if (bSingleCalcu == true)
            {
                ERPServiceMain.WriteLog("单次运算模式,StockDownMainID:" + sBalanceMainID + "!");
            }				

            // An interval of 0 or less creates no timer; with the default of 0, the cost timer is
            // off.
            if (beatc > 0)
            {
                System.Threading.TimerCallback timerDelegateC = new TimerCallback(PerformTimerOperation_Cost);
                timerC = new System.Threading.Timer(timerDelegateC);
                // The first tick fires at once, then every beatc hours; for example, 0.5 means
                // every 30 minutes.
                timerC.Change(TimeSpan.Zero, TimeSpan.FromHours(beatc));
                // Lets the cost run start about 10 seconds before the stock timer is created,
                // though OnStart itself is held up for that time.
                Thread.Sleep(10000);
            }

            if (beat > 0)
            {
                System.Threading.TimerCallback timerDelegate = new TimerCallback(PerformTimerOperation);
                timer = new System.Threading.Timer(timerDelegate);
                timer.Change(TimeSpan.Zero, TimeSpan.FromHours(beat));
                Thread.Sleep(1000);
            }
        }

        protected override void OnStop()
        {
            ERPServiceMain.WriteLog(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "星河示例系统服务停止");
        }
    }
}
