/*
 * Tests the shared library's helpers against the registered services and the database from Host.
 * They cover INI settings and the connection string built from them, DES, the error fields of an
 * XML reply, the dated log and the event log, quoting and month arithmetic, two stored procedures,
 * a DataSet query and the done flags of an account table. Database tests first clear or recreate
 * the rows they read.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace GalveZo.Tests
{
    public class LibraryTests
    {
        public LibraryTests()
        {
            // Reading a static field of Host runs its initializers, so both services are
            // registered in their folders before any library call looks for its files.
            Assert.NotNull(Host.sWatcherDir); // the GmtFileWatcher service is registered
        }

        [Fact]
        public void IniKeysWrittenInTheWatcherFolderMakeTheConnectionString()
        {
            TiCommFuncs.WriteIniKeys("ServerOption", "Server", "old", "ServerCfg.ini");
            // Writing Server twice checks that the second write replaces the first: the connection
            // string below holds only the new value.
            TiCommFuncs.WriteIniKeys("ServerOption", "Server", "127.0.0.1,1433", "ServerCfg.ini");
            TiCommFuncs.WriteIniKeys("ServerOption", "DBName", "GalveZo", "ServerCfg.ini");
            TiCommFuncs.WriteIniKeys("ServerOption", "User", "sa", "ServerCfg.ini");
            TiCommFuncs.WriteIniKeys("ServerOption", "Pwd", "secret", "ServerCfg.ini");
            // Port was never written, so the default given as third argument comes back.
            Assert.Equal("none", TiCommFuncs.ReadString("ServerOption", "Port", "none", "ServerCfg.ini"));
            // Server, DBName, User and Pwd become Data Source, Initial Catalog, User ID and
            // Password. The other parts are fixed text.
            Assert.Equal("Data Source=127.0.0.1,1433;Initial Catalog=GalveZo;Persist Security Info=True;User ID=sa;Password=secret;Connect Timeout=300",
                TiCommFuncs.GetSqlConnection());
        }

        [Fact]
        public void DesRoundTripsAndFailsOnABadKeyOrInput()
        {
            string sSecret = TiCommFuncs.EncryptDES("条码 A-001", "Key12345");
            Assert.NotEqual("条码 A-001", sSecret);
            Assert.Equal("条码 A-001", TiCommFuncs.DecryptDES(sSecret, "Key12345"));
            // "short" has five characters against the eight of the good key, and both directions
            // must throw with it.
            Assert.ThrowsAny<Exception>(() => TiCommFuncs.EncryptDES("text", "short"));
            Assert.ThrowsAny<Exception>(() => TiCommFuncs.DecryptDES(sSecret, "short"));
            Assert.ThrowsAny<Exception>(() => TiCommFuncs.DecryptDES("not base64!", "Key12345"));
        }

        [Fact]
        public void ReadXmlTakesErrorCodeAndMessageOfTheMessageNode()
        {
            string sCode = "", sMsg = "";
            Assert.Equal("E01", TiCommFuncs.ReadXml("<Reply><Message><ErrorCode>E01</ErrorCode><ErrorMsg>条码不存在</ErrorMsg></Message></Reply>", ref sCode, ref sMsg));
            Assert.Equal("条码不存在", sMsg);
        }

        [Fact]
        public void WriteLogAppendsATimedLineToTheDatedLogOfTheWatcher()
        {
            TiCommFuncs.WriteLog("上传完成", "_upload");
            // The line is expected in the watcher folder's dated log with the suffix, as a date
            // and a time to the second followed by the text.
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d 上传完成", Host.Log(Host.sWatcherDir, "_upload"));
        }

        [Fact]
        public void ErrorLogWritesAnErrorEntryIntoTheEventLog()
        {
            Town.Log.Error.Log("GalveZoTest", "库存结存失败");
            EventLogEntry entry = new EventLog("GalveZoTestLog").Entries.Cast<EventLogEntry>().Last();
            Assert.Equal("库存结存失败", entry.Message);
            Assert.Equal(EventLogEntryType.Error, entry.EntryType);
        }

        [Fact]
        public void ServicePubQuotesTextAndRollsJanuaryBack()
        {
            Assert.Equal("'O''Neil'", ServicePub.GetQuotedStr("O'Neil"));
            Assert.Equal("''", ServicePub.GetQuotedStr(null));
            int iYear = 2024, iMonth = 1;
            // January steps back to December of the year before. A second call from December only
            // lowers the month.
            ServicePub.GetLastMonth(ref iYear, ref iMonth);
            Assert.Equal(new[] { 2023, 12 }, new[] { iYear, iMonth });
            ServicePub.GetLastMonth(ref iYear, ref iMonth);
            Assert.Equal(new[] { 2023, 11 }, new[] { iYear, iMonth });
        }

        [Fact]
        public void ProceduresLookBarcodesUpAndCountNumbersUp()
        {
            // TbMaxNo is emptied so that counting for TbOrder starts again, which makes the first
            // number 0001.
            Host.db.RunSql("delete from TbMaxNo; delete from TbBarcode; insert into TbBarcode (Barcode, Item, Rev, SN) values ('B-1', 'ITEM-9', 'A', 'SN-77')");
            using (var conn = new SqlConnection(ConfigurationManager.AppSettings["Ti_DbConnectionString"]))
            {
                conn.Open();
                string sSn = "";
                Assert.Equal("ITEM-9", TiCommFuncs.ExeCuteProcedure(conn, "B-1", ref sSn));
                Assert.Equal("SN-77", sSn);
                // An unknown barcode gives an empty item and also empties the serial number left
                // from the call before.
                Assert.Equal("", TiCommFuncs.ExeCuteProcedure(conn, "B-0", ref sSn));
                Assert.Equal("", sSn);
                // The width 4 pads the counter with zeros, and each call takes the next number, so
                // the second call gives 0002.
                Assert.Equal("0001", TiCommFuncs.ExeProcedureGetMaxNo(conn, "TbOrder", 4));
                Assert.Equal("0002", TiCommFuncs.ExeProcedureGetMaxNo(conn, "TbOrder", 4));
            }
            Assert.Equal("SN-77", new TiCommFuncs().QuerySql("select SN from TbBarcode").Tables[0].Rows[0]["SN"]);
        }

        [Fact]
        public void AccountStateIsReadAndSetOnTheNamedTable()
        {
            Host.db.RunSql("drop table if exists TbAccountTest; create table TbAccountTest (id int, DownYear int, DownMonth int, EvalYear int, EvalMonth int, IsDone varchar(5), Note varchar(20)); " +
                "insert into TbAccountTest values (1, 2026, 5, 2026, 4, null, null)");
            bool bExist;
            Assert.False(ServicePub.IsAccountDone("TbAccountTest", 2026, 6, out bExist));
            Assert.False(bExist);
            Assert.False(ServicePub.IsAccountDone("TbAccountTest", 2026, 5, out bExist));
            Assert.True(bExist);
            // The record check needs both the down month and the evaluation month to match. The
            // row exists, but IsDone is still null.
            Assert.False(ServicePub.IsAccountRecDone("TbAccountTest", 2026, 5, 2026, 4, out bExist));
            Assert.True(bExist);
            ServicePub.SetAccountDone("TbAccountTest", 2026, 5);
            Assert.True(ServicePub.IsAccountDone("TbAccountTest", 2026, 5, out bExist));
            Assert.True(ServicePub.IsAccountRecDone("TbAccountTest", 2026, 5, 2026, 4, out bExist));
            Assert.False(ServicePub.IsAccountRecDone("TbAccountTest", 2026, 5, 2026, 3, out bExist));
            // The value goes into the SQL as given, so a text value must bring its own quotes.
            ServicePub.SetFieldValue("TbAccountTest", "id", "1", "Note", "'已核算'");
            Assert.Equal("已核算", Host.Scalar("select Note from TbAccountTest"));
        }
    }
}
