/*
 * Gives the tests one shared host. On first use of Host, its static fields register the two
 * services and make a database helper on the connection string in appSettings. It also has helpers
 * to read a service's dated log, write GalveZoUlti's ini file, reset the stock tables and read one
 * value. The assembly attribute makes xUnit run the tests one at a time, since they share these
 * folders, keys and tables.
 */
using System;
using System.IO;
using Microsoft.Win32;
using WEB.DBUtility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalveZo.Tests
{
    // The host's part: the GalveZoUlti and GmtFileWatcher services registered in Mono's registry,
    // each in a fresh install folder, and the database behind the SQL Server stand-in.
    public static class Host
    {
        public static readonly string sServiceDir = Register("GalveZoUlti", "GalveZo.exe");
        public static readonly string sWatcherDir = Register("GmtFileWatcher", "GmtFileWatcher.exe");
        public static readonly SqlNweMachMonitorDB db = new SqlNweMachMonitorDB("Ti_DbConnectionString");

        static string Register(string sService, string sExe)
        {
            // Each call makes a new GUID folder, e.g. <temp>/galvezo-tests-<32 hex
            // digits>/GalveZoUlti, so each run and each service have their own folder.
            string sDir = Path.Combine(Path.GetTempPath(), "galvezo-tests-" + Guid.NewGuid().ToString("N"), sService);
            Directory.CreateDirectory(sDir);
            // ImagePath gets the quoted path of the exe inside that folder, under the service's
            // key in HKLM\SYSTEM\CurrentControlSet\Services.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + sService))
                key.SetValue("ImagePath", "\"" + Path.Combine(sDir, sExe) + "\"");
            return sDir;
        }

        public static string Log(string sDir, string sSuffix = "")
        {
            // For example, suffix "_upload" reads log/log_<today as yyyy-MM-dd>_upload.txt under
            // the folder. A file that is not there reads as an empty string, so a test fails on
            // its assertion instead of on an exception.
            string sPath = Path.Combine(sDir, "log", "log_" + DateTime.Now.ToString("yyyy-MM-dd") + sSuffix + ".txt");
            return File.Exists(sPath) ? File.ReadAllText(sPath) : "";
        }

        public static void WriteServiceCfg(string sOptions)
        {
            // "A=1;B=2" is written as the lines [Option], A=1 and B=2, so a value cannot itself
            // hold a semicolon.
            File.WriteAllText(Path.Combine(sServiceDir, "ServiceCfg.ini"), "[Option]\n" + sOptions.Replace(";", "\n") + "\n");
        }

        // Empties the stock and document tables and gives TbStock two rows.
        public static void ResetStock()
        {
            foreach (string sTable in new[] { "TbStockDownMain", "TbStockDownList", "TbStock", "TbStockInMain", "TbStockInDetail",
                "TbStockOutMain", "TbStockOutDetail", "TbStockReturnDetail", "TbFPdAllocationMain", "TbFPdAllocationList",
                "TbStockCheckMain", "TbStockCheckDetail", "TbOrder" })
                db.RunSql("delete from " + sTable);
            db.RunSql(
                "insert into TbStock (PartNo, StockCode, StockQty, StockWt, StockPrice) values ('P1', 'S1', 10, 100, 5); " +
                "insert into TbStock (PartNo, StockCode, StockQty, StockWt, StockPrice) values ('P2', 'S1', 3, 30, 2)");
        }

        public static object Scalar(string sSql)
        {
            // Gives the first column of the first row. A query that returns no rows throws instead
            // of giving null.
            return db.GetTable(sSql).Rows[0][0];
        }
    }
}
