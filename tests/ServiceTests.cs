/*
 * Drives the service class ERPServiceMain and the GalveZo.Program entry point through reflection,
 * because OnStart, OnStop, Main and the timer field are non-public. The first two tests call
 * OnStart in-process with a semicolon-separated key=value configuration. They then check the
 * static flags, and the log that Host.Log reads back from Host.sServiceDir. Those flags are static
 * and outlive each test, so the first test clears them in a finally block. The last test runs the
 * built binaries under mono-service, waits in the log for the first balance, then sends SIGTERM
 * and checks the database.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace GalveZo.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Finds the named method on ERPServiceMain as a non-public instance method and invokes it
        /// on the given service. An unknown name makes GetMethod return null, so this throws
        /// NullReferenceException. An exception thrown inside the method arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        static void Call(ServiceBase service, string sMethod, params object[] args)
        {
            typeof(ERPServiceMain).GetMethod(sMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        [Fact]
        public void OnStartReadsTheInstallFolderIniAndLogsStartAndStop()
        {
            // BalanceMainID=42 is the id that the single-run log line below must echo back.
            Host.WriteServiceCfg("TimerInterval=0;TimerIntervalCost=0;ShowDetail=1;SingleCalcu=1;BalanceMainID=42");
            var service = new ERPServiceMain();
            try
            {
                // OnStart's one parameter is a string[], so the empty array is wrapped in an
                // object[] instead of being spread as params.
                Call(service, "OnStart", new object[] { new string[0] });
                Call(service, "OnStop");
                Assert.True(ERPServiceMain.bShowDetail);
            }
            finally
            {
                // Cleared so later tests in the same process do not start with these static flags
                // set.
                ERPServiceMain.bShowDetail = ERPServiceMain.bSingleCalcu = false;
            }
            string sLog = Host.Log(Host.sServiceDir);
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d 星河示例系统服务启动", sLog);
            Assert.Contains("单次运算模式,StockDownMainID:42!", sLog);
            Assert.Contains("星河示例系统服务停止", sLog);
        }

        [Fact]
        public void NonNumericTimerIntervalLogsTheErrorAndStartsNoTimer()
        {
            // abc cannot be parsed as an interval, and the test expects that error to stop OnStart
            // before the SingleCalcu flag is set or a timer is created.
            Host.WriteServiceCfg("TimerInterval=abc;SingleCalcu=1");
            Call(new ERPServiceMain(), "OnStart", new object[] { new string[0] });
            Assert.Contains("读取上传参数错误", Host.Log(Host.sServiceDir));
            Assert.False(ERPServiceMain.bSingleCalcu);
            Assert.Null(typeof(ERPServiceMain).GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public void MainKeepsTheOperationYearAndMonthOfThreeArguments()
        {
            Type program = typeof(ERPServiceMain).Assembly.GetType("GalveZo.Program");
            // Main is static and non-public, so it is invoked with a null target and the argument
            // array wrapped once.
            program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "Cost", "2026", "5" } });
            // argc, sOpType, iYear and iMonth must be public static fields; year and month come
            // back as ints, and argc is the count 3.
            Assert.Equal(new object[] { 3, "Cost", 2026, 5 }, new[] { "argc", "sOpType", "iYear", "iMonth" }.Select(f => program.GetField(f).GetValue(null)));
        }

        // The install folder as installutil leaves it, run by mono-service as the service manager would.
        [Fact]
        public void MonoServiceRunBalancesTheStockOnItsFirstTickAndStopsOnSigterm()
        {
            Host.ResetStock();
            Host.WriteServiceCfg("TimerInterval=1;TimerIntervalCost=0");
            string sBin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string sFile in new[] { "GalveZo.exe", "GalveZo.exe.config", "TigerDbFuncs.dll", "libkernel32.so" })
                File.Copy(Path.Combine(sBin, sFile), Path.Combine(Host.sServiceDir, sFile), true);
            // --no-daemon keeps mono-service in the foreground, so the Process handle is the
            // service itself.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock GalveZo.exe")
            {
                WorkingDirectory = Host.sServiceDir,
                UseShellExecute = false,
            };
            string sToday = DateTime.Now.ToString("yyyy-MM-dd");
            using (Process service = Process.Start(start))
            {
                // Polls every 500 ms for at most 120 rounds, about a minute; on timeout the loop
                // just ends and the asserts below report the failure.
                for (int i = 0; i < 120 && !Host.Log(Host.sServiceDir).Contains("库存成功结存:" + sToday); i++)
                    Thread.Sleep(500);
                Thread.Sleep(2000); // OnStart itself waits a second after starting the timer
                // The test waits up to 30 s for the process to exit after SIGTERM.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(30000));
            }
            string sLog = Host.Log(Host.sServiceDir);
            Assert.Contains("库存成功结存:" + sToday, sLog);
            // Searching only after today's balance line requires the stop message to come after
            // the first tick.
            Assert.Contains("星河示例系统服务停止", sLog.Substring(sLog.IndexOf("库存成功结存:" + sToday)));
            Assert.Equal(2L, Host.Scalar("select count(*) from TbStockDownList l inner join TbStockDownMain m on m.id = l.MainID where m.BackupMonth = '" + sToday + "'"));
            Assert.Equal(560.0, Host.Scalar("select CurMonthRemainTotalMoney from TbStockDownMain"));
        }
    }
}
