using System;

// Uses TigerDbFuncs as the GmtFileWatcher service does: its settings from ServerCfg.ini in the
// service's folder, DES for a text, and the error of an XML reply.
class Program
{
    static void Main()
    {
        Console.WriteLine("Connection: " + TiCommFuncs.GetSqlConnection());

        string sSecret = TiCommFuncs.EncryptDES("条码 A-001", "Tiger123");
        Console.WriteLine("DES: " + sSecret + " -> " + TiCommFuncs.DecryptDES(sSecret, "Tiger123"));

        string sErrorCode = "", sErrorMsg = "";
        TiCommFuncs.ReadXml("<Reply><Message><ErrorCode>E01</ErrorCode><ErrorMsg>条码不存在</ErrorMsg></Message></Reply>", ref sErrorCode, ref sErrorMsg);
        Console.WriteLine("ErrorCode: " + sErrorCode + ", ErrorMsg: " + sErrorMsg);
    }
}
