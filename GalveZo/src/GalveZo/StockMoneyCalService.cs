/*
 * Runs the periodic inventory closing, which the code calls "stock down", for a stock ledger.
 * BackupStockInfo works out the balance window and the current and previous balance names from
 * today's date and the newest TbStockDownMain headers. It stores them in shared ERPServiceMain
 * static fields, creates or reuses a header, and hands the per-material work to the
 * SP_Calcu_StockDown stored procedure through InvokeSP_Calcu_StockDown. StockDownOnce reruns the
 * procedure for one existing header, restoring the window from that header. CalcuData and
 * UpdMaterialAccountingCost do the same closing in code with a weighted-average price, reading the
 * same shared fields, so those fields and bByMonth must be set before CalcuData is called.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using WEB.DBUtility;


namespace GalveZo
{
    /// <summary>
    /// 存货月结类
    /// </summary>
    public class StockMoneyCalService
    {
        //设定按月的结存是按税前还是税后价格结存
        public static string sPriceField = "PriceWithoutTax";
        /// <summary>
        /// When true, UpdMaterialAccountingCost leaves outgoing detail prices untouched.
        /// BackupStockInfo only ever sets it to true, when the reference header's DownType is
        /// "ByMonth"; StockDownOnce sets it true or false from the header.
        /// </summary>
        private static bool bByMonth = false;

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal; a null
        /// input comes back as null.
        /// </summary>
        private static string SqlText(string sValue)
        {
            return sValue == null ? null : sValue.Replace("'", "''");
        }

        /// <summary>
        /// 获取指定物料上月结存最后的价格和数量
        /// </summary>
        /// <returns>没记录返回true，有记录返回false</returns>
        public static bool GetLastTimeBalanceQtyAndMoney(string sPartNo, string sStockCode, ref double dQty, ref double dWt, ref double dPrice)
        {
            // Only dQty is reset; when no row matches, dWt and dPrice keep whatever values the
            // caller passed in.
            dQty = 0.0;
            // Reads the detail line saved under the header whose BackupMonth equals the previous
            // balance name, for this stock code and part; if several rows match, only the first is
            // used.
            string sSql = string.Format("select IsNull(StockQty,0) as StockQty, IsNull(StockWt,0) as StockWt, IsNull(StockPrice,0) as StockPrice from TbStockDownMain sdm inner join TbStockDownList sdl on sdm.id=sdl.MainID where sdm.BackupMonth='{0}' and StockCode='{1}' and sdl.PartNo='{2}'", SqlText(ERPServiceMain.sLastTimeBalanceName), SqlText(sStockCode), SqlText(sPartNo));
            DataTable dt = ERPServiceMain.db.GetTable(sSql);
            if (dt.Rows.Count > 0)
            {
                dQty = ERPServiceMain.TigerStr2Float(dt.Rows[0]["StockQty"].ToString());
                dWt = ERPServiceMain.TigerStr2Float(dt.Rows[0]["StockWt"].ToString());
                dPrice = ERPServiceMain.TigerStr2Float(dt.Rows[0]["StockPrice"].ToString());
            }
            // The sense is inverted: true means no earlier balance was found, false means the ref
            // values were filled.
            return (dt.Rows.Count == 0);
        }

        //更新物料存货
        public static void UpdMaterialAccountingCost(DataRow dr, int down_id)
        {  
            // Rows without a part number are skipped before any query runs, so their detail line
            // keeps its old figures.
            if (dr["PartNo"].ToString().Length == 0)
                return;
            try
            {
                DataTable dt;
                string sStockId = dr["StockId"].ToString();
                string sPartNo = dr["PartNo"].ToString();
                string sSql;
                string sDownRowID = dr["id"].ToString();
                // The window comes from shared fields set by BackupStockInfo or StockDownOnce and
                // is pasted into every query below as text.
                string sStartDate = ERPServiceMain.sBalanceStartDateTime;
                string sExitDate = ERPServiceMain.sBalanceEndDateTime;
                double dRemainMoney;
                double dStockInQty, dStockInWt, dStockInMoney;
                double dStockOutQty, dStockOutWt, dStockOutMoney;
                double dInFacOutQty, dInFacOutWt, dInFacOutMoney;
                double dInFacInQty, dInFacInWt, dInFacInMoney;
                double dAllocInMoney, dAllocOutMoney;
                double dLastMonthQty, dLastMonthWt, dLastMonthPrice, dLastMonthMoney;
                double dStockPrice_Input;

                // Every accumulator starts at zero, so a material with no movements in the window
                // ends with zero in, out and opening values.
                dLastMonthQty = dLastMonthWt = dLastMonthPrice = dLastMonthMoney = 0.0;
                dStockOutMoney = dStockOutWt = dStockOutQty = 0.0;
                dStockInMoney = dStockInWt = dStockInQty = 0.0;
                dInFacOutMoney = dInFacOutWt = dInFacOutQty = 0.0;
                dInFacInMoney = dInFacInWt = dInFacInQty = 0.0;
                dAllocInMoney = dAllocOutMoney = 0.0;

                // The found/not-found result is ignored; with no earlier balance the opening
                // values stay at the zeros set above.
                GetLastTimeBalanceQtyAndMoney(sPartNo, dr["StockCode"].ToString(), ref dLastMonthQty, ref dLastMonthWt, ref dLastMonthPrice);
                // Opening money is valued on weight, not on piece count: for example 200 weight at
                // price 3.5 gives 700.
                dLastMonthMoney = dLastMonthWt * dLastMonthPrice;
                if (ERPServiceMain.bShowDetail)
                    ERPServiceMain.WriteLog(string.Format("开始结存物料:{0}:{1};StockID:{2}!", sDownRowID, sPartNo, sStockId));
                if (ERPServiceMain.bShowDetail)
                    ERPServiceMain.WriteLog(string.Format("获取物料{0}上月结存信息成功：（数量：{1}，计价量：{2}，金额：{3}）!",
                        sPartNo, dLastMonthQty, dLastMonthWt, dLastMonthMoney));

                //缺少期初(上月遗留库存)，查询上次盘点价格是否有，如果有，取上一次盘点库存金额、价格作为本月期初
                dt = ERPServiceMain.db.GetTable(string.Format("select CheckDate,StockPrice,StockWt from TbStockCheckMain scm inner join TbStockCheckDetail scd on scm.CheckStockNo=scd.CheckStockNo  WHERE scm.CheckState = '已审核' and scm.UpdateStockState='Y' and OriStockID={2} and IsNull(StockPrice,0)>=0 and (CheckDate >= '{0} ') AND (CheckDate <= '{1}') Order By CheckDate desc", sStartDate, sExitDate, sStockId));
                if (dt.Rows.Count > 0)
                {
                    if (ERPServiceMain.bShowDetail)
                        ERPServiceMain.WriteLog(string.Format("物料{0}有最近的盘点信息：（日期：{1}，价格：{2}）加权平均的上次结存单价将以此价格计算!",
                            sPartNo, dt.Rows[0]["CheckDate"].ToString(), dt.Rows[0]["StockPrice"].ToString()));
                    // A stocktake replaces the opening price and weight; for example a check price
                    // of 4 with weight 150 makes the opening money 600.
                    dLastMonthPrice = ERPServiceMain.TigerStr2Float(dt.Rows[0]["StockPrice"].ToString());
                    dLastMonthWt = ERPServiceMain.TigerStr2Float(dt.Rows[0]["StockWt"].ToString());
                    dLastMonthMoney = dLastMonthWt * dLastMonthPrice;
                }

                //计算盘盈的数量
                dt = ERPServiceMain.db.GetTable(string.Format("select IsNull(sum(DiffStockQty),0) as TotalQty,IsNull(sum(DiffStockWt),0) as TotalWt, Sum(IsNull(DiffStockWt,0)  * IsNull(StockPrice,0)) as StockCheckInMoney from TbStockCheckMain scm inner join TbStockCheckDetail scd on scm.CheckStockNo=scd.CheckStockNo  WHERE scm.CheckState = '已审核' and scm.UpdateStockState='Y' and OriStockID={2} and IsNull(DiffStockQty,0)>=0 and (CheckDate >= '{0} ') AND (CheckDate <= '{1}')", sStartDate, sExitDate, sStockId));
                // Stocktake gains sum only the non-negative differences; their money is the
                // difference weight times the check's StockPrice.
                dInFacInQty = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalQty"].ToString());
                dInFacInWt = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalWt"].ToString());
                dInFacInMoney = ERPServiceMain.TigerStr2Float(dt.Rows[0]["StockCheckInMoney"].ToString());
                if (ERPServiceMain.bShowDetail)
                    ERPServiceMain.WriteLog(string.Format("获取物料{0}盘点增加的信息成功：（数量：{1}，计价量：{2}，金额：{3}）!",
                    sPartNo, dInFacInQty, dInFacInWt, dInFacInMoney));

                //计算盘亏的数量
                dt = ERPServiceMain.db.GetTable(string.Format("select IsNull(sum(DiffStockQty),0)*-1.0 as TotalQty,IsNull(sum(DiffStockWt),0)*-1.0 as TotalWt, Sum(IsNull(DiffStockWt,0)  * IsNull(StockPrice,0))*-1.0 as StockCheckOutMoney from TbStockCheckMain scm inner join TbStockCheckDetail scd on scm.CheckStockNo=scd.CheckStockNo  WHERE scm.CheckState = '已审核' and scm.UpdateStockState='Y' and OriStockID={2} and IsNull(DiffStockQty,0)<0 and (CheckDate >= '{0} ') AND (CheckDate <= '{1}')", sStartDate, sExitDate, sStockId));
                // Losses are summed from the negative differences and multiplied by -1.0 in SQL,
                // so these three values arrive as positive numbers.
                dInFacOutQty = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalQty"].ToString());
                dInFacOutWt = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalWt"].ToString());
                dInFacOutMoney = ERPServiceMain.TigerStr2Float(dt.Rows[0]["StockCheckOutMoney"].ToString());
                if (ERPServiceMain.bShowDetail)
                    ERPServiceMain.WriteLog(string.Format("获取物料{0}盘点减少的信息成功：（数量：{1}，计价量：{2}，金额：{3}）!",
                    sPartNo, dInFacOutQty, dInFacOutWt, dInFacOutMoney));

                //统计本月入库数量，金额
                dt = ERPServiceMain.db.GetTable(string.Format("select IsNull(sum(OpQty),0) as TotalQty,IsNull(sum(OpWt),0) as TotalWt, Sum(IsNull(OpWt,0)  * IsNull(" + sPriceField + ",0)) as StockInMoney from "
                    + " TbStockInMain AS a LEFT OUTER JOIN TbStockInDetail AS b ON a.StockOpNo = b.StockOpNo left outer join VwPartLibrary pl on pl.PartNo=b.PartNo"
                    + " WHERE (a.OpDate >= '{0}') AND (a.OpDate < '{1}') "
                    + " AND (a.OpState = '已过帐') and IsNull(OpKind,'')<>'生产退料' AND (b.StockID={2})", sStartDate, sExitDate, sStockId));
                // Receipts count posted stock-in lines in the window [start, end) for this stock
                // id, excluding the production-return kind; money is OpWt times the column named
                // by sPriceField.
                dStockInQty = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalQty"].ToString());
                dStockInWt = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalWt"].ToString());
                dStockInMoney = ERPServiceMain.TigerStr2Float(dt.Rows[0]["StockInMoney"].ToString());
                if (ERPServiceMain.bShowDetail)
                    ERPServiceMain.WriteLog(string.Format("获取物料{0}入库信息成功：（数量：{1}，计价量：{2}，金额：{3}）!",
                    sPartNo, dStockInQty, dStockInWt, dStockInMoney));

                //统计本月出库数量，出库金额通过结存时候手工计算,计价数量 待出库完成后入账
                dt = ERPServiceMain.db.GetTable(string.Format("select IsNull(sum(IsNull(OpQty,0) - IsNull(sid.TotalReturnQty,0)),0) as TotalQty, IsNull(sum(IsNull(OpWt,0) - IsNull(sid.TotalReturnWt,0)),0) as TotalWt from "
                    + " TbStockOutMain AS a LEFT OUTER JOIN TbStockOutDetail AS b ON a.StockOpNo = b.StockOpNo left outer join (select StockOutDetailID as StockOutID,Sum(IsNull(OpQty,0)) as TotalReturnQty,Sum(IsNull(OpWt,0)) as TotalReturnWt from TbStockReturnDetail group by StockOutDetailID) sid on sid.StockOutID=b.id WHERE (a.OpDate >= '{0} ') AND (a.OpDate < '{1}') "
                    + " AND (a.OpState = '已过帐') AND (b.StockID={2})", sStartDate, sExitDate, sStockId));  //先改为直接扣除出库
                // Issues are posted outgoing lines net of any returned quantity and weight
                // recorded against each line; no money is read, because it is derived from the
                // average price below.
                dStockOutQty = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalQty"].ToString());
                dStockOutWt = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalWt"].ToString());

                //统计本月调拨入库
                dt = ERPServiceMain.db.GetTable(string.Format("select IsNull(sum(IsNull(StockWt,0)*IsNull(PriceWithoutTax,0)),0) as TotalMoney from "
                    + " TbFPdAllocationMain AS a LEFT OUTER JOIN TbFPdAllocationList AS b ON a.FPdAllocationNo = b.FPdAllocationNo WHERE (a.FReceiveDate >= '{0} ') AND (a.FReceiveDate < '{1}') "
                    + " AND (a.FReceiveState = '已接收') AND (b.ToStockID={2})", sStartDate, sExitDate, sStockId));
                // Transfers received into this stock id are valued at weight times
                // PriceWithoutTax, a fixed column independent of sPriceField.
                dAllocInMoney = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalMoney"].ToString());

                //统计本月调拨出库
                dt = ERPServiceMain.db.GetTable(string.Format("select IsNull(sum(IsNull(StockWt,0)*IsNull(PriceWithoutTax,0)),0) as TotalMoney from "
                    + " TbFPdAllocationMain AS a LEFT OUTER JOIN TbFPdAllocationList AS b ON a.FPdAllocationNo = b.FPdAllocationNo WHERE (a.FReceiveDate >= '{0} ') AND (a.FReceiveDate < '{1}') "
                    + " AND (a.FReceiveState = '已接收') AND (b.FrStockID={2})", sStartDate, sExitDate, sStockId));
                // Transfers out use the same valuation with the stock id as the source side.
                dAllocOutMoney = ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalMoney"].ToString());

                //计算库存价格
                if ((dLastMonthWt + dStockInWt) > 0)
                {
                    dStockPrice_Input = (dLastMonthMoney + dStockInMoney) / (dLastMonthWt + dStockInWt);
                }
                else
                    dStockPrice_Input = dLastMonthPrice;
                
                // The absolute value keeps the price non-negative even when the sums above come
                // out negative.
                dStockPrice_Input = Math.Abs(dStockPrice_Input);
                // Issue money is the average price times the net issued weight: 250 issued at 5.75
                // gives 1437.5.
                dStockOutMoney = dStockPrice_Input * dStockOutWt;
                // Closing money uses the StockWt already stored on the detail row, not a weight
                // recomputed from the movements above.
                dRemainMoney = dStockPrice_Input * ERPServiceMain.TigerStr2Float(dr["StockWt"].ToString());

                //非按月结存时，将周期内所有出库单的价格更新为本次结存后的统一价格
                if (!bByMonth)
                {
                    // Every outgoing line of this stock id whose header date lies in the window
                    // gets the average in the sPriceField column, a null Price and MoneyWithoutTax
                    // = average × OpWt. The subquery filters only by date, not by OpState.
                    ERPServiceMain.db.RunSql(string.Format("update TbStockOutDetail set {0}={1},Price=NULL,MoneyWithoutTax={1}*OpWt where StockOpNo in " +
                       " (select StockOpNo from TbStockOutMain where (OpDate >= '{2} ') AND (OpDate < '{3}')) AND StockID={4}",
                       sPriceField, dStockPrice_Input, sStartDate, sExitDate, sStockId));
                }

                // Transfer money is added after the price is fixed, so it changes the in/out
                // totals but not the average.
                dStockInMoney = dStockInMoney + dAllocInMoney;
                dStockOutMoney = dStockOutMoney + dAllocOutMoney;
                if (ERPServiceMain.bShowDetail)
                {
                    ERPServiceMain.WriteLog(string.Format("获取物料{0}调拨入库信息成功：（金额：{1}）!", sPartNo, dAllocInMoney));
                    ERPServiceMain.WriteLog(string.Format("获取物料{0}调拨出库信息成功：（金额：{1}）!", sPartNo, dAllocOutMoney));
                }
                // The issue money logged here includes transfers but not the stocktake amounts,
                // which are added just after.
                if (ERPServiceMain.bShowDetail)
                    ERPServiceMain.WriteLog(string.Format("获取物料{0}出库信息成功：（数量：{1}，计价量：{2}，金额：{3}）!",
                    sPartNo, dStockOutQty, dStockOutWt, dStockOutMoney));
                if (ERPServiceMain.bShowDetail)
                    ERPServiceMain.WriteLog(string.Format("获取物料{0}当前库存信息成功：（数量：{1}，计价量：{2}单价：{3}，金额：{4}）!",
                        sPartNo, dr["StockQty"].ToString(), dr["StockWt"].ToString(), dStockPrice_Input, dRemainMoney));

                // Stocktake gains and losses are folded into in/out money last, while the in/out
                // quantities and weights stored below still exclude transfers and stocktakes.
                dStockInMoney = dStockInMoney + dInFacInMoney;
                dStockOutMoney = dStockOutMoney + dInFacOutMoney;
                
                //update stock
                //如果没有直接物料只有出入库记录（有盘点记录)，则统计时TbStockDownList表中无物料记录
                //去除BackupMonth ，所有结存记录只插入一次，便于在统一界面查看
                sSql = "update TbStockDownList set StockPrice={0},StockMoney={1},StockInQty={2},StockInWt={3},StockInMoney={4},StockOutQty={5},StockOutWt={6},StockOutMoney={7}, LastMonthQty={8},LastMonthWt={9},LastMonthPrice={10},LastMonthMoney={11} where id={12}";
                sSql = string.Format(sSql, dStockPrice_Input, dRemainMoney, dStockInQty, dStockInWt, dStockInMoney, dStockOutQty, dStockOutWt, dStockOutMoney,
                    dLastMonthQty, dLastMonthWt, dLastMonthPrice, dLastMonthMoney, sDownRowID);
                ERPServiceMain.db.RunSql(sSql);

                // In single-calculation mode the material's current price in TbStock is left as it
                // was; only the closing line changes.
                if (!ERPServiceMain.bSingleCalcu)
                {
                    sSql = string.Format("update TbStock set StockPrice={0} where id={1}", dStockPrice_Input, sStockId);
                    ERPServiceMain.db.RunSql(sSql);  //stock
                }
            }
            catch (Exception exp)
            {
                // Logs and rethrows, so the catch in CalcuData stops the loop at the first
                // material that fails.
                ERPServiceMain.WriteLog("计算库存价格错误：" + exp.Message + ",服务跳出处理程序!");
                throw;
            }
        }


        /// <summary>
        /// 统计计算库存相关数据
        /// </summary>
        public static void CalcuData(int iMainId)
        {
            DataTable dt;
            string sSql;
            try
            {
                //<期初指将上次结存期末数据带入，需要取上个结存ID而并不是上个结存月的结存ID>
                dt = ERPServiceMain.db.GetTable("select StockId, IsNull(a.PartNo,'') as PartNo, IsNull(pl.ValuationUnit, '') as ValuationUnit,IsNull(pl.UnitChangeRate,1) as UnitChangeRate, a.* from TbStockDownList a left outer join VwPartLibrary pl on pl.PartNo=a.PartNo where MainId=" + iMainId.ToString());

                // Each detail row of header iMainId is priced on its own against the same shared
                // window; the header id is passed through as down_id.
                foreach (DataRow dr in dt.Rows)
                {
                    UpdMaterialAccountingCost(dr, iMainId);
                }
                // Reached only when every row succeeded, because a failing row's exception jumps
                // straight to the catch below.
                ERPServiceMain.WriteLog(string.Format("{0}:库存物料加权平均价格、库存金额更新完成", DateTime.Now));

                //update g_StockDownMain
                //计算最后的主表数据
                sSql = string.Format("select  Sum(IsNull(LastMonthQty,0)) as TotalLastMonthQty, Sum(IsNull(LastMonthMoney,0)) as TotalLastMoney, Sum(IsNull(StockInQty,0)) as TotalStockInQty, Sum(IsNull(StockInMoney,0)) as TotalStockInMoney, Sum(IsNull(StockOutQty,0)) as TotalStockOutQty, Sum(IsNull(StockOutMoney,0)) as TotalStockOutMoney, Sum(IsNull(StockQty,0)) as TotalStockQty, Sum(IsNull(StockMoney,0)) as TotalStockMoney from TbStockDownMain sdm inner join TbStockDownList sdl on sdm.id=sdl.MainID where sdm.BackupMonth='{0}'",
                    ERPServiceMain.sThisTimeBalanceName);
                // The totals add up every header sharing this balance name, not only the rows of
                // iMainId.
                dt = ERPServiceMain.db.GetTable(sSql);
                // CurMonthTotalMoney receives the total stock-in money; LastBackupMonth and
                // DownStartDate record the previous balance name and window start used for this
                // run.
                sSql = "update TbStockDownMain set  LastMonthTotalMoney={0}, CurMonthTotalMoney={1}, CurMonthOutTotalQty={2},  CurMonthOutTotalMoney={3}, CurMonthRemainTotalQty={4}, CurMonthRemainTotalMoney={5}, LastBackupMonth='{6}',DownStartDate='{7}' where id={8}";
                sSql = string.Format(sSql, ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalLastMoney"].ToString()), ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalStockInMoney"].ToString()), ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalStockOutQty"].ToString()),
                    ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalStockOutMoney"].ToString()), ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalStockQty"].ToString()), ERPServiceMain.TigerStr2Float(dt.Rows[0]["TotalStockMoney"].ToString()), ERPServiceMain.sLastTimeBalanceName, ERPServiceMain.sBalanceStartDateTime, iMainId);
                ERPServiceMain.db.RunSql(sSql);
                ERPServiceMain.WriteLog(string.Format("{0}:库存主表金额更新完成", System.DateTime.Now));
            }
            catch (Exception exp)
            {
                // Errors are logged and swallowed here, and the return skips the success message
                // below.
                ERPServiceMain.WriteLog("更新库存价格错误：" + exp.Message + ",服务跳出处理程序!");
                return;
            }
            ERPServiceMain.WriteLog(string.Format("{0}: 库存成功结存:{1}({2}~{3})", DateTime.Now, ERPServiceMain.sThisTimeBalanceName, ERPServiceMain.sBalanceStartDateTime, ERPServiceMain.sBalanceEndDateTime));
        }

        /// <summary>
        /// 调用存储过程，在每次结存时计算当月每个物料的结存信息
        /// </summary>
        /// <returns></returns>
        public static int InvokeSP_Calcu_StockDown(int iMainID, int UpdateStockPrice)
        {
            // Opens its own connection from the "Ti_DbConnectionString" app setting instead of
            // going through ERPServiceMain.db.
            ERPServiceMain.WriteLog(string.Format("开始计算每个物料的进销存...{0}", DateTime.Now));
            SqlCommand SP_Command = new SqlCommand();
            string strConn = System.Configuration.ConfigurationSettings.AppSettings["Ti_DbConnectionString"];
            SqlConnection Conn = new SqlConnection(strConn);
            Conn.Open();

            SP_Command.Connection = Conn;
            // Gives the procedure up to 1800 seconds (30 minutes) before the command times out.
            SP_Command.CommandTimeout = 1800;

            SP_Command.CommandText = "SP_Calcu_StockDown";
            SP_Command.CommandType = CommandType.StoredProcedure;

            // @MainID is declared as VarChar(30) while an int is assigned; ADO.NET converts the
            // value to text when it sends it.
            SP_Command.Parameters.Add("@MainID", SqlDbType.VarChar, 30);
            SP_Command.Parameters["@MainID"].Value = iMainID;
            SP_Command.Parameters.Add("@UpdateStockPrice", SqlDbType.Int, 30);
            SP_Command.Parameters["@UpdateStockPrice"].Value = UpdateStockPrice;

            // The procedure reports its outcome through @OutFlag and @OutMsg, which can be read
            // only after ExecuteNonQuery returns.
            SP_Command.Parameters.Add("@OutFlag", SqlDbType.Int, 40).Direction =
                ParameterDirection.Output;

            SP_Command.Parameters.Add("@OutMsg", SqlDbType.VarChar, 100).Direction =
                ParameterDirection.Output;

            // Stays -1 when the call raises a SqlException; the callers treat -1 as failure and
            // stop.
            int OutFlag = -1;
            string OutMsg = "";

            try
            {
                SP_Command.ExecuteNonQuery();
                // Both outputs are cast directly, which assumes the procedure assigns them.
                OutFlag = (int)SP_Command.Parameters["@OutFlag"].Value;
                OutMsg = (string)SP_Command.Parameters["@OutMsg"].Value;
                ERPServiceMain.WriteLog(string.Format("库存结存结果:{0}--{1})", OutMsg, DateTime.Now));
            }
            catch (SqlException exp)
            {
                // A SqlException is logged and not rethrown, so the caller sees only the -1 flag.
                ERPServiceMain.WriteLog("库存结存错误：" + exp.Message + ",服务跳出处理程序!");
            }
            Conn.Close();
            return OutFlag;
        }

        //结存
        public static void BackupStockInfo()
        {
            // Start with the previous calendar month: month 1 gives month 12 of the year before,
            // and any other month gives month - 1 of the same year.
            int iYear, iMonth;
            int iLastYear, iLastMonth;
            iYear = System.DateTime.Now.Year;
            iMonth = System.DateTime.Now.Month;
            //calcu the start time and end time
            if (iMonth == 1)
            {
                iLastMonth = 12;
                iLastYear = iYear - 1;
            }
            else
            {
                iLastMonth = iMonth - 1;
                iLastYear = iYear;
            }
            // The default previous balance name, in yyyyMM form, is the month before that previous
            // month; for example, when the previous month is 1 it is month 12 of the year before.
            if (iLastMonth == 1)
            {
                ERPServiceMain.sLastTimeBalanceName = string.Format("{0}{1:D2}", iLastYear - 1, 12);
            }
            else
            {
                ERPServiceMain.sLastTimeBalanceName = string.Format("{0}{1:D2}", iLastYear, iLastMonth - 1);
            }
            // The default window runs from the first day of the previous month at 00:00:00 to
            // today at 23:59:59.
            ERPServiceMain.sBalanceEndDateTime = string.Format("{0}/{1:D2}/{2} 23:59:59", iYear, iMonth, System.DateTime.Now.Day);
            ERPServiceMain.sBalanceStartDateTime = string.Format("{0}/{1:D2}/{2} 00:00:00", iLastYear, iLastMonth, "01");
            // Balance names are "yyyy-MM" for monthly closing or "yyyy-MM-dd" for daily closing,
            // which allows one automatic header per month or per day.
            if (!ERPServiceMain.bStockDownByDay)
            {
                ERPServiceMain.sThisTimeBalanceName = System.DateTime.Now.ToString("yyyy-MM");
            }
            else
                ERPServiceMain.sThisTimeBalanceName = System.DateTime.Now.ToString("yyyy-MM-dd");
            DataTable dt, dtStockRecs;
            // Fetches the two newest headers so the latest one can be checked and, if needed,
            // paired with the one before it.
            dt = ERPServiceMain.db.GetTable("select top 2 createdate as LastDownDay,convert(varchar(10),createdate,120) as LastDownDayStr,id,BackupMonth,CreateMan,CurMonthRemainTotalMoney,DownType,LastBackupMonth,DownStartDate from TbStockDownMain order by createdate desc");
            if (dt.Rows.Count > 0)
            {
                // A header not created by "SystemServ" whose CurMonthRemainTotalMoney is still
                // empty is a manual request not yet calculated. It is completed instead of a new
                // header being created.
                if ((dt.Rows[0]["CreateMan"].ToString() != "SystemServ") && (dt.Rows[0]["CurMonthRemainTotalMoney"].ToString() == ""))
                {
                    if (dt.Rows.Count > 1)
                    {
                        // For a non-monthly manual header, the window runs from the previous
                        // header's creation time to this header's creation time.
                        if (dt.Rows[0]["DownType"].ToString() != "ByMonth")
                        {
                            ERPServiceMain.sBalanceStartDateTime = dt.Rows[1]["LastDownDay"].ToString();
                            ERPServiceMain.sLastTimeBalanceName = dt.Rows[1]["BackupMonth"].ToString();
                            ERPServiceMain.sBalanceEndDateTime = dt.Rows[0]["LastDownDay"].ToString();
                            ERPServiceMain.sThisTimeBalanceName = dt.Rows[0]["BackupMonth"].ToString();
                        }
                        else
                        {
                            // A monthly manual header reuses its own stored DownStartDate and
                            // LastBackupMonth as the window start and previous name.
                            bByMonth = true;
                            ERPServiceMain.sBalanceStartDateTime = dt.Rows[0]["DownStartDate"].ToString();
                            ERPServiceMain.sLastTimeBalanceName = dt.Rows[0]["LastBackupMonth"].ToString();
                            ERPServiceMain.sBalanceEndDateTime = dt.Rows[0]["LastDownDay"].ToString();
                            ERPServiceMain.sThisTimeBalanceName = dt.Rows[0]["BackupMonth"].ToString();
                        }
                    }
                    else
                    {
                        // With no earlier header, the window starts at 2000-01-01 and the previous
                        // name is the fixed "NoBalanceRecord".
                        ERPServiceMain.sBalanceStartDateTime = "2000-01-01";
                        ERPServiceMain.sLastTimeBalanceName = "NoBalanceRecord";
                        ERPServiceMain.sBalanceEndDateTime = dt.Rows[0]["LastDownDay"].ToString();
                        ERPServiceMain.sThisTimeBalanceName = dt.Rows[0]["BackupMonth"].ToString();
                    }
                    if (bByMonth)
                        ERPServiceMain.WriteLog("本次按月结存!");
                    else
                        ERPServiceMain.WriteLog("本次按天结存!");
                    ERPServiceMain.WriteLog("开始计算手工提交的结存数据!" + ERPServiceMain.sThisTimeBalanceName);
                    ERPServiceMain.WriteLog("上次结存名称" + ERPServiceMain.sLastTimeBalanceName);
                    ERPServiceMain.WriteLog("结存开始时间" + ERPServiceMain.sBalanceStartDateTime);
                    ERPServiceMain.WriteLog("结存结束时间" + ERPServiceMain.sBalanceEndDateTime);
                    // The window start and previous name are written onto the header before the
                    // procedure runs, so they stay recorded with it.
                    string sSql = string.Format("update TbStockDownMain set LastBackupMonth='{0}',DownStartDate='{1}' where id={2}",
                    ERPServiceMain.sLastTimeBalanceName, ERPServiceMain.sBalanceStartDateTime, dt.Rows[0]["id"].ToString());
                    ERPServiceMain.db.RunSql(sSql);
                    // The procedure's result is ignored and the method returns, skipping the
                    // automatic path and the final success log.
                    InvokeSP_Calcu_StockDown(System.Convert.ToInt32(dt.Rows[0]["id"].ToString()), 1);
                    return;
                }
                else
                {
                    // The newest header is automatic or already calculated, so the new window runs
                    // from its creation time until now, and its name becomes the previous balance
                    // name.
                    ERPServiceMain.sBalanceStartDateTime = dt.Rows[0]["LastDownDay"].ToString();
                    ERPServiceMain.sBalanceEndDateTime = System.DateTime.Now.ToString();
                    ERPServiceMain.sLastTimeBalanceName = dt.Rows[0]["BackupMonth"].ToString();
                    if (ERPServiceMain.bStockDownByDay == true)//按天结存
                        ERPServiceMain.sThisTimeBalanceName = System.DateTime.Now.ToString("yyyy-MM-dd");
                    else
                        ERPServiceMain.sThisTimeBalanceName = System.DateTime.Now.ToString("yyyy-MM");
                    //this will delete the precondition of the new balance generation
                    dtStockRecs = ERPServiceMain.db.GetTable(string.Format("select id from TbStockDownMain where BackupMonth='{0}'", ERPServiceMain.sThisTimeBalanceName));
                    // A header with this balance name that has no detail rows is deleted so it can
                    // be recreated; one that has rows ends the run to prevent closing the same
                    // period twice.
                    if (dtStockRecs.Rows.Count > 0)
                    {
                        dtStockRecs = ERPServiceMain.db.GetTable(string.Format("select count(*) as Qty from TbStockDownList where MainID='{0}'", dtStockRecs.Rows[0]["id"].ToString()));
                        if (int.Parse(dtStockRecs.Rows[0]["Qty"].ToString()) == 0)
                        {
                            ERPServiceMain.db.RunSql(string.Format("delete TbStockDownMain where BackupMonth='{0}'", ERPServiceMain.sThisTimeBalanceName));
                        }
                        else
                        {
                            if (ERPServiceMain.bShowDetail)
                                ERPServiceMain.WriteLog(string.Format("结存{0}已经有了，不能重复结存，服务跳出计算{1}", ERPServiceMain.sThisTimeBalanceName, DateTime.Now));
                            return;
                        }
                    }

                }
            }

            int iMainID = -1;
            string sResult;
            try
            {
                // With automatic closing switched off, no header is created and the method still
                // reaches the final log line.
                if (ERPServiceMain.bAutoStockDown)
                {
                    ERPServiceMain.WriteLog("开始新的结存仓库数据!" + ERPServiceMain.sThisTimeBalanceName);
                    // The "SystemServ" creator is what the check on the newest header uses to tell
                    // automatic headers from manual ones.
                    sResult = string.Format("insert into TbStockDownMain (BackupMonth,CreateMan,CreateDate) values('" + ERPServiceMain.sThisTimeBalanceName + "','SystemServ',GetDate())");
                    ERPServiceMain.db.RunSql(sResult);
                    sResult = "select * from TbStockDownMain where BackupMonth='" + ERPServiceMain.sThisTimeBalanceName + "'";
                    // The new header is found again by its balance name to obtain its generated
                    // id; the first matching row is taken.
                    dt = ERPServiceMain.db.GetTable(sResult);
                    if (dt.Rows.Count < 1)
                    {
                        ERPServiceMain.WriteLog(string.Format("生成结存主表失败{0}", DateTime.Now));
                        return;
                    }
                    iMainID = Convert.ToInt32(dt.Rows[0]["id"]);

                    //update stock
                    //在存货加权平均单价时会访问期初结存数量，库存金额；通过该步骤获取对应的ID值
                    dt = ERPServiceMain.db.GetTable(string.Format("select top 1 CONVERT(varchar(100), createdate, 20) as LastDownDay,DownType,convert(varchar(10),createdate,120) as LastDownDayStr,BackupMonth,LastBackupMonth, CONVERT(varchar(100), DownStartDate, 20) as DownStartDate from TbStockDownMain where id<{0} order by createdate desc", iMainID));
                    // The header created just before the new one replaces the window start and
                    // previous name worked out earlier; the window end is kept.
                    if (dt.Rows.Count > 0)
                    {
                        // For a non-monthly predecessor, the window starts at its creation time
                        // and its BackupMonth becomes the previous name.
                        if (dt.Rows[0]["DownType"].ToString() != "ByMonth")
                        {
                            ERPServiceMain.sBalanceStartDateTime = dt.Rows[0]["LastDownDay"].ToString();
                            ERPServiceMain.sLastTimeBalanceName = dt.Rows[0]["BackupMonth"].ToString();
                        }
                        else
                        {
                            // For a monthly predecessor, its own stored start date and previous
                            // name are carried forward.
                            bByMonth = true;
                            ERPServiceMain.sBalanceStartDateTime = dt.Rows[0]["DownStartDate"].ToString();
                            ERPServiceMain.sLastTimeBalanceName = dt.Rows[0]["LastBackupMonth"].ToString();
                        }
                    }
                    else
                    {
                        // When the new header is the first one, the same defaults as the manual
                        // path apply.
                        ERPServiceMain.sBalanceStartDateTime = "2000-01-01";
                        ERPServiceMain.sLastTimeBalanceName = "NoBalanceRecord";
                    }
                    // DownStartDate is stored through convert(datetime, ...), so the start text
                    // must be in a form SQL Server can parse.
                    sResult = string.Format("update TbStockDownMain set LastBackupMonth='{0}',DownStartDate=convert(datetime,'{1}') where id={2}", 
                        ERPServiceMain.sLastTimeBalanceName, ERPServiceMain.sBalanceStartDateTime, iMainID);
                    ERPServiceMain.db.RunSql(sResult);

                    // A -1 flag stops before the success log; any other value counts as success.
                    if (InvokeSP_Calcu_StockDown(iMainID, 1) == -1)
                        return;
                }
            }
            catch (Exception exp)
            {
                // Any failure while creating the header or updating it is logged and ends the run
                // without the success message.
                ERPServiceMain.WriteLog("结存仓库数据错误：" + exp.Message + ",服务跳出处理程序!");
                return;
            }
            ERPServiceMain.WriteLog(string.Format("{0}: 库存成功结存:{1}", DateTime.Now, ERPServiceMain.sThisTimeBalanceName));
        }

        //单次结存
        public static void StockDownOnce(string sBalanceMainID)
        {
            int iBalanceMainID;
            // A non-numeric id skips the query; dt stays null, and only the closing log line is
            // written.
            bool bValidID = int.TryParse(sBalanceMainID, out iBalanceMainID);
            DataTable dt = bValidID ? ERPServiceMain.db.GetTable("select createdate,BackupMonth,DownType,LastBackupMonth,DownStartDate from TbStockDownMain where id=" + iBalanceMainID.ToString()) : null;
            if (dt != null && dt.Rows.Count > 0)
            {
                // The whole window is rebuilt from the stored header: its DownStartDate is the
                // start, its creation time is the end, and its names are reused.
                ERPServiceMain.sBalanceStartDateTime = dt.Rows[0]["DownStartDate"].ToString();
                ERPServiceMain.sLastTimeBalanceName = dt.Rows[0]["LastBackupMonth"].ToString();
                ERPServiceMain.sBalanceEndDateTime = dt.Rows[0]["createdate"].ToString();
                ERPServiceMain.sThisTimeBalanceName = dt.Rows[0]["BackupMonth"].ToString();
                // Unlike BackupStockInfo, this sets the mode both ways from the header's DownType.
                bByMonth = (dt.Rows[0]["DownType"].ToString() == "ByMonth");
                if (bByMonth)
                    ERPServiceMain.WriteLog("本次按月结存!"); 
                else
                    ERPServiceMain.WriteLog("本次按天结存!");
                ERPServiceMain.WriteLog("开始计算手工提交的单次结存数据!" + ERPServiceMain.sThisTimeBalanceName);
                ERPServiceMain.WriteLog("上次结存名称" + ERPServiceMain.sLastTimeBalanceName);
                ERPServiceMain.WriteLog("结存开始时间" + ERPServiceMain.sBalanceStartDateTime);
                ERPServiceMain.WriteLog("结存结束时间" + ERPServiceMain.sBalanceEndDateTime);

                // The same procedure call as the automatic path, with the price update flag set to
                // 1.
                if (InvokeSP_Calcu_StockDown(iBalanceMainID, 1) == -1)
                    return;
            }
            // Written even when the id was invalid or matched no header, using whatever balance
            // name is currently stored.
            ERPServiceMain.WriteLog(string.Format("{0}: 单次库存结存成功:{1}, 程序退出", DateTime.Now, ERPServiceMain.sThisTimeBalanceName));
        }
    }
}
