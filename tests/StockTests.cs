/*
 * Checks StockMoneyCalService and ERPServiceMain's order-cost timer against the database that
 * Host.db reaches. xUnit builds a new instance for each test, so the constructor reseeds the stock
 * through Host.ResetStock every time. It also sets the static automatic and by-day balance flags,
 * which individual tests turn off to reach the monthly or disabled paths. The tests cover when
 * BackupStockInfo creates, keeps, replaces or recomputes a TbStockDownMain record, and the
 * single-record StockDownOnce entry. They also cover order costing and its logged failure, and a
 * full weighted-average pricing case whose figures are traced in its comments.
 */
using System;
using System.Data;
using Xunit;

namespace GalveZo.Tests
{
    public class StockTests
    {
        public StockTests()
        {
            Host.ResetStock();
            ERPServiceMain.bAutoStockDown = ERPServiceMain.bStockDownByDay = true;
        }

        /// <summary>
        /// Ordered by id, so Rows[0] is the oldest record and Rows[1] the one inserted after it.
        /// </summary>
        static DataTable Balances()
        {
            return Host.db.GetTable("select * from TbStockDownMain order by id");
        }

        [Fact]
        public void AutomaticBalanceIsMadeOnceADayAndMadeAgainWithoutRows()
        {
            // With no earlier record, the new one is tagged SystemServ, names NoBalanceRecord as
            // its predecessor and starts from 2000-01-01. The 13 and 560 are the quantity and
            // money totals over the seeded stock.
            StockMoneyCalService.BackupStockInfo();
            DataRow dr = Balances().Rows[0];
            Assert.Equal(new object[] { DateTime.Now.ToString("yyyy-MM-dd"), "SystemServ", "NoBalanceRecord", new DateTime(2000, 1, 1), 13.0, 560.0 },
                new[] { dr["BackupMonth"], dr["CreateMan"], dr["LastBackupMonth"], dr["DownStartDate"], dr["CurMonthRemainTotalQty"], dr["CurMonthRemainTotalMoney"] });

            // A second call on the same day, while list rows exist, keeps the same single record.
            StockMoneyCalService.BackupStockInfo();
            Assert.Equal(dr["id"], Balances().Rows[0]["id"]);
            Assert.Single(Balances().Rows);

            // Once its list rows are gone, the next call replaces the record with a new id and
            // writes two list rows again.
            Host.db.RunSql("delete from TbStockDownList");
            StockMoneyCalService.BackupStockInfo();
            Assert.NotEqual(dr["id"], Balances().Rows[0]["id"]);
            Assert.Equal(2L, Host.Scalar("select count(*) from TbStockDownList"));

            // With bAutoStockDown off, a record without rows is removed and no new one is made.
            ERPServiceMain.bAutoStockDown = false;
            Host.db.RunSql("delete from TbStockDownList");
            StockMoneyCalService.BackupStockInfo();
            Assert.Empty(Balances().Rows);
        }

        [Fact]
        public void MonthlyBalanceStartsWhereTheRecordBeforeItWasMade()
        {
            // An automatic predecessor dated 2026-01-01 08:00 with money 1 gives the monthly run
            // something to start from.
            Host.db.RunSql("insert into TbStockDownMain (BackupMonth, CreateMan, CreateDate, CurMonthRemainTotalMoney) values ('2026-01-01', 'SystemServ', '2026-01-01 08:00:00', 1)");
            // By month, BackupMonth takes the yyyy-MM form, LastBackupMonth is the predecessor's
            // BackupMonth and DownStartDate its CreateDate.
            ERPServiceMain.bStockDownByDay = false;
            StockMoneyCalService.BackupStockInfo();
            DataRow dr = Balances().Rows[1];
            Assert.Equal(new object[] { DateTime.Now.ToString("yyyy-MM"), "2026-01-01", new DateTime(2026, 1, 1, 8, 0, 0) },
                new[] { dr["BackupMonth"], dr["LastBackupMonth"], dr["DownStartDate"] });
        }

        [Fact]
        public void ManualRecordIsComputedAgainstTheRecordBeforeItByDayAndByMonth()
        {
            // P is an automatic predecessor and M a manual record with no money yet.
            // BackupStockInfo is expected to compute M against P instead of adding a record, so
            // the count stays 2 and M gets 560.
            Host.db.RunSql("insert into TbStockDownMain (BackupMonth, CreateMan, CreateDate, CurMonthRemainTotalMoney) values ('P', 'SystemServ', '2026-01-01 08:00:00', 1); " +
                "insert into TbStockDownMain (BackupMonth, CreateMan, CreateDate) values ('M', '张三', '2026-02-01 08:00:00')");
            StockMoneyCalService.BackupStockInfo();
            DataTable dt = Balances();
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(new object[] { "P", new DateTime(2026, 1, 1, 8, 0, 0), 560.0 },
                new[] { dt.Rows[1]["LastBackupMonth"], dt.Rows[1]["DownStartDate"], dt.Rows[1]["CurMonthRemainTotalMoney"] });

            // Marked ByMonth with its own LastBackupMonth and DownStartDate and its money cleared,
            // M is recomputed keeping Q and 2025-12-01 instead of taking them from P. The run also
            // logs the by-month line.
            Host.db.RunSql("update TbStockDownMain set DownType = 'ByMonth', LastBackupMonth = 'Q', DownStartDate = '2025-12-01', CurMonthRemainTotalMoney = null where BackupMonth = 'M'");
            StockMoneyCalService.BackupStockInfo();
            dt = Balances();
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(new object[] { "Q", new DateTime(2025, 12, 1), 560.0 },
                new[] { dt.Rows[1]["LastBackupMonth"], dt.Rows[1]["DownStartDate"], dt.Rows[1]["CurMonthRemainTotalMoney"] });
            Assert.Contains("本次按月结存!", Host.Log(Host.sServiceDir));
        }

        [Fact]
        public void StockDownOnceComputesTheNamedRecordAndANonNumericIdOnlyLogs()
        {
            Host.db.RunSql("insert into TbStockDownMain (BackupMonth, CreateMan, CreateDate) values ('S', '张三', '2026-03-01 08:00:00')");
            // x is not numeric, so the call only logs and the record's money stays DBNull.
            StockMoneyCalService.StockDownOnce("x");
            Assert.Equal(DBNull.Value, Balances().Rows[0]["CurMonthRemainTotalMoney"]);
            // With the real id the record is computed to the seeded total 560, and its BackupMonth
            // S appears in the success log.
            StockMoneyCalService.StockDownOnce(Balances().Rows[0]["id"].ToString());
            Assert.Equal(560.0, Balances().Rows[0]["CurMonthRemainTotalMoney"]);
            Assert.Contains("单次库存结存成功:S", Host.Log(Host.sServiceDir));
        }

        [Fact]
        public void OrderCostTimerCostsEveryOrderAndLogsAFailure()
        {
            // SO-1 has one stock-out whose detail lines hold 100 and 25.5; SO-2 has no stock-out
            // but starts with CostMoney 9.
            Host.db.RunSql("insert into TbOrder (OrderNo) values ('SO-1'); insert into TbOrder (OrderNo, CostMoney) values ('SO-2', 9); " +
                "insert into TbStockOutMain (StockOpNo, OrderNo) values ('OUT-1', 'SO-1'); " +
                "insert into TbStockOutDetail (StockOpNo, MoneyWithoutTax) values ('OUT-1', 100); insert into TbStockOutDetail (StockOpNo, MoneyWithoutTax) values ('OUT-1', 25.5)");
            ERPServiceMain.PerformTimerOperation_Cost(null);
            // SO-1 gets 100 + 25.5 = 125.5, and SO-2 goes from 9 to 0 because no stock-out money
            // belongs to it.
            Assert.Equal(125.5, Host.Scalar("select CostMoney from TbOrder where OrderNo = 'SO-1'"));
            Assert.Equal(0.0, Host.Scalar("select CostMoney from TbOrder where OrderNo = 'SO-2'"));

            // Renaming SP_CalcOrderCost makes the costing call fail, so the error line is logged
            // instead of an exception escaping. The finally renames it back so later tests still
            // find it.
            Host.db.RunSql("alter function SP_CalcOrderCost rename to SP_CalcOrderCost_Off");
            try { ERPServiceMain.PerformTimerOperation_Cost(null); }
            finally { Host.db.RunSql("alter function SP_CalcOrderCost_Off rename to SP_CalcOrderCost"); }
            Assert.Contains("订单成本计算服务错误：", Host.Log(Host.sServiceDir));
        }

        // Opening 100 Wt at 5.0 from the latest approved count (over the previous balance's 80 at 4),
        // receipts 50 Wt worth 400, 50 Wt issued less 10 returned, transfers in 70 and out 30,
        // count surplus 10 and shortage 5: the price is 6.0 and the issue money 240.
        [Fact]
        public void CalcuDataPricesTheBalanceByWeightedAverage()
        {
            // PREV carries 10 Qty and 80 Wt at 4, and CUR's one list row holds 11 Qty and 110 Wt
            // for P1. The approved count rows give price 5 on 100 Wt, with a surplus of 2 and a
            // shortage of 1. The two receipt headers differ only in type, and one return of 1 Qty
            // and 10 Wt is tied to the 50 Wt issue line.
            Host.db.RunSql("insert into TbStockDownMain (BackupMonth, CreateMan, CreateDate) values ('PREV', 'SystemServ', '2026-01-01 08:00:00'); " +
                "insert into TbStockDownList (MainID, StockId, PartNo, StockCode, StockQty, StockWt, StockPrice) select id, 0, 'P1', 'S1', 10, 80, 4 from TbStockDownMain; " +
                "insert into TbStockDownMain (BackupMonth, CreateMan, CreateDate, LastBackupMonth, DownStartDate) values ('CUR', '张三', '2026-02-01 08:00:00', 'PREV', '2026-01-01 08:00:00'); " +
                "insert into TbStockDownList (MainID, StockId, PartNo, StockCode, StockQty, StockWt) select m.id, s.id, s.PartNo, s.StockCode, 11, 110 from TbStockDownMain m, TbStock s where m.BackupMonth = 'CUR' and s.PartNo = 'P1'; " +
                "insert into TbStockInMain values ('IN-1', '2026-01-15', '已过帐', '采购入库'); insert into TbStockInMain values ('IN-2', '2026-01-15', '已过帐', '生产退料'); " +
                "insert into TbStockInDetail (StockOpNo, StockID, PartNo, OpQty, OpWt, PriceWithoutTax) select StockOpNo, s.id, 'P1', 5, 50, 8 from TbStockInMain, TbStock s where s.PartNo = 'P1'; " +
                "insert into TbStockOutMain (StockOpNo, OpDate, OpState) values ('OUT-1', '2026-01-16', '已过帐'); " +
                "insert into TbStockOutDetail (StockOpNo, StockID, OpQty, OpWt) select 'OUT-1', id, 5, 50 from TbStock where PartNo = 'P1'; " +
                "insert into TbStockReturnDetail (StockOutDetailID, OpQty, OpWt) select id, 1, 10 from TbStockOutDetail; " +
                "insert into TbFPdAllocationMain values ('AL-1', '2026-01-17', '已接收'); " +
                "insert into TbFPdAllocationList (FPdAllocationNo, FrStockID, ToStockID, StockWt, PriceWithoutTax) select 'AL-1', 0, id, 10, 7 from TbStock where PartNo = 'P1'; " +
                "insert into TbFPdAllocationList (FPdAllocationNo, FrStockID, ToStockID, StockWt, PriceWithoutTax) select 'AL-1', id, 0, 5, 6 from TbStock where PartNo = 'P1'; " +
                "insert into TbStockCheckMain values ('CK-1', '2026-01-18', '已审核', 'Y'); " +
                "insert into TbStockCheckDetail (CheckStockNo, OriStockID, StockPrice, StockWt, DiffStockQty, DiffStockWt) select 'CK-1', id, 5, 100, 2, 2 from TbStock where PartNo = 'P1'; " +
                "insert into TbStockCheckDetail (CheckStockNo, OriStockID, StockPrice, StockWt, DiffStockQty, DiffStockWt) select 'CK-1', id, 5, 100, -1, -1 from TbStock where PartNo = 'P1'");
            int iMainId = Convert.ToInt32(Host.Scalar("select id from TbStockDownMain where BackupMonth = 'CUR'"));
            // Both StockDownOnce and CalcuData are run on the CUR record before anything is
            // checked.
            StockMoneyCalService.StockDownOnce(iMainId.ToString());
            StockMoneyCalService.CalcuData(iMainId);

            DataRow dr = Host.db.GetTable("select * from TbStockDownList where MainID = " + iMainId).Rows[0];
            // StockMoney 660 is CUR's 110 Wt at 6.0. Receipt money 480 is 400 plus 70 transferred
            // in plus the 2 Wt surplus at 5. Issue money 275 is 240 plus 30 transferred out plus
            // the 1 Wt shortage at 5. The last-month figures 10, 100, 5 and 500 come from the
            // count, not from PREV.
            Assert.Equal(new object[] { 6.0, 660.0, 5.0, 50.0, 480.0, 4.0, 40.0, 275.0, 10.0, 100.0, 5.0, 500.0 },
                new[] { dr["StockPrice"], dr["StockMoney"], dr["StockInQty"], dr["StockInWt"], dr["StockInMoney"], dr["StockOutQty"], dr["StockOutWt"],
                    dr["StockOutMoney"], dr["LastMonthQty"], dr["LastMonthWt"], dr["LastMonthPrice"], dr["LastMonthMoney"] });
            dr = Host.db.GetTable("select * from TbStockOutDetail").Rows[0];
            // The issue line is repriced at 6.0 on its full 50 Wt, giving 300 before the return,
            // while Price stays null.
            Assert.Equal(new object[] { 6.0, DBNull.Value, 300.0 }, new[] { dr["PriceWithoutTax"], dr["Price"], dr["MoneyWithoutTax"] });
            Assert.Equal(6.0, Host.Scalar("select StockPrice from TbStock where PartNo = 'P1'"));
            dr = Balances().Rows[1];
            // The header totals repeat the single list row's figures, and LastBackupMonth stays
            // PREV.
            Assert.Equal(new object[] { 500.0, 480.0, 4.0, 275.0, 11.0, 660.0, "PREV" },
                new[] { dr["LastMonthTotalMoney"], dr["CurMonthTotalMoney"], dr["CurMonthOutTotalQty"], dr["CurMonthOutTotalMoney"],
                    dr["CurMonthRemainTotalQty"], dr["CurMonthRemainTotalMoney"], dr["LastBackupMonth"] });
        }
    }
}
