using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace GalveZo.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void IniKeysWrittenInTheWatcherFolderMakeTheConnectionString()
        {
            Assert.NotNull(Host.sWatcherDir);
            TiCommFuncs.WriteIniKeys("ServerOption", "Server", "old", "ServerCfg.ini");
            TiCommFuncs.WriteIniKeys("ServerOption", "Server", "127.0.0.1,1433", "ServerCfg.ini");
            TiCommFuncs.WriteIniKeys("ServerOption", "DBName", "GalveZo", "ServerCfg.ini");
            TiCommFuncs.WriteIniKeys("ServerOption", "User", "sa", "ServerCfg.ini");
            TiCommFuncs.WriteIniKeys("ServerOption", "Pwd", "secret", "ServerCfg.ini");
            Assert.Equal("none", TiCommFuncs.ReadString("ServerOption", "Port", "none", "ServerCfg.ini"));
            Assert.Equal("Data Source=127.0.0.1,1433;Initial Catalog=GalveZo;Persist Security Info=True;User ID=sa;Password=secret;Connect Timeout=300",
                TiCommFuncs.GetSqlConnection());
        }

        [Fact]
        public void DesRoundTripsAndGivesTheInputBackOnABadKeyOrInput()
        {
            string sSecret = TiCommFuncs.EncryptDES("条码 A-001", "Key12345");
            Assert.NotEqual("条码 A-001", sSecret);
            Assert.Equal("条码 A-001", TiCommFuncs.DecryptDES(sSecret, "Key12345"));
            Assert.Equal("text", TiCommFuncs.EncryptDES("text", "short"));
            Assert.Equal("not base64!", TiCommFuncs.DecryptDES("not base64!", "Key12345"));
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
            ServicePub.GetLastMonth(ref iYear, ref iMonth);
            Assert.Equal(new[] { 2023, 12 }, new[] { iYear, iMonth });
            ServicePub.GetLastMonth(ref iYear, ref iMonth);
            Assert.Equal(new[] { 2023, 11 }, new[] { iYear, iMonth });
        }
    }
}
