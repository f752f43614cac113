/*
 * Static helpers that read and update per-month status rows in a caller-named table through
 * ERPServiceMain.db, and build SQL text for them. The two check methods read the IsDone flag and
 * also report whether a row exists. SetAccountDone sets that flag. GetQuotedStr makes text values
 * into quoted SQL literals for these strings. GetLastMonth steps a year/month pair back one month.
 */
using System;
using System.Data;

namespace GalveZo
{
    public class ServicePub
    {

        //判断是否核算过
        public static bool IsAccountDone(string sTblName, int iYear, int iMonth, out bool bExist)
        {
            bExist = false;
            string sSql = string.Format("select IsNull(IsDone,'False') as IsDone from {0} where DownYear={1} and DownMonth={2}",
                sTblName, iYear.ToString(), iMonth.ToString());

            DataTable dt=ERPServiceMain.db.GetTable(sSql);
            // Only the first matching row is read, and a NULL IsDone counts as False.
            if (dt.Rows.Count>0&&Convert.ToBoolean(dt.Rows[0]["IsDone"]))
            {
                return true;
            }
            else
            {
                // bExist is set only when the period is not done, so callers get three states:
                // done (true, false), pending row (false, true), no row (false, false).
                bExist = dt.Rows.Count > 0;
                return false;
            }

        }

        public static bool IsAccountRecDone(string sTblName, int iYear, int iMonth, int iEvalYear, int iEvalMonth, out bool bExist)
        {
            bExist = false;
            string sSql = "select IsNull(IsDone,'False') as IsDone from {0} where DownYear={1} and DownMonth={2} and EvalYear={3} and EvalMonth={4}";
            sSql = string.Format(sSql, sTblName, iYear.ToString(), iMonth.ToString(), iEvalYear.ToString(), iEvalMonth.ToString());

            DataTable dt = ERPServiceMain.db.GetTable(sSql);
            // Same three-state result as IsAccountDone, but also matched on the evaluation year
            // and month.
            if (dt.Rows.Count > 0 && Convert.ToBoolean(dt.Rows[0]["IsDone"]))
            {
                return true;
            }
            else
            {
                bExist = dt.Rows.Count > 0;
                return false;
            }

        }

        //标识为已完成
        public static void SetAccountDone(string sTblName, int iYear, int iMonth)
        {
            string sSql = string.Format("Update {0} set IsDone='True' where DownYear={1} and DownMonth={2}",
                sTblName, iYear.ToString(), iMonth.ToString());
            ERPServiceMain.db.RunSql(sSql);
        }

        public static void SetFieldValue(string sTblName, string sFieldNameLoc, string sValueLoc,
            string sFieldName, string sValue)
        {
            string sSql = "Update {0} set {1}={2} where {3}={4}";
            // Both values go into the SQL exactly as given, so text values must already be
            // literals, for example from GetQuotedStr.
            sSql = string.Format(sSql, new object[] { sTblName, sFieldName, sValue, sFieldNameLoc, sValueLoc });
            ERPServiceMain.db.RunSql(sSql);
        }

        public static string GetQuotedStr(string sSrc)
        {
            // Doubling single quotes turns it's into 'it''s'. A null input formats as an empty
            // pair of quotes.
            string sEscaped = sSrc == null ? sSrc : sSrc.Replace("'", "''");
            return string.Format("'{0}'", sEscaped);

        }

        public static void GetLastMonth(ref int iYearOfLastMonth, ref int iLastMonth)
        {
            int iTempYear = iYearOfLastMonth;
            int iTempMonth = iLastMonth;
            // January wraps to December of the previous year: year 5, month 1 becomes year 4,
            // month 12.
            if (iTempMonth == 1)
            {
                iLastMonth = 12;
                iYearOfLastMonth = iTempYear - 1;

            }
            else
            {
                iLastMonth = iTempMonth - 1;
                iYearOfLastMonth = iTempYear;
            }
        }
    }
}
