/*
 * Validates a stow log item and, if it passes, inserts it as one row into Cir_Stow_Log over the
 * IIMS connection string. Log returns 0 on success, 3, 4 or 5 for the three failed checks, and 1
 * when an exception is thrown; szErr carries the message in every failure case.
 */
namespace CalvaZa.IIMS
{
    using CalvaZa;
    using CalvaZa.Common;
    using System;
    using System.Data;

    public sealed class StowLog
    {
        /// <summary>
        /// The checks stop at the first failure, so szErr holds only one message. A null item,
        /// Action or Operator throws inside the try block, so the method returns 1 with the
        /// exception message.
        /// </summary>
        public static int Log(StowLogItem item, ref string szErr)
        {
            int result = 1;
            try
            {
                if (!Codebar.Verify(item.BookSN))
                {
                    szErr = "【日志】文献条码号格式不正确";
                    return 3;
                }
                if (item.Action.ToString() == "")
                {
                    szErr = "【日志】操作名称不能为空";
                    return 4;
                }
                if (item.Operator.ToString() == "")
                {
                    szErr = "【日志】操作员不能为空";
                    return 5;
                }
                string sql = "INSERT INTO Cir_Stow_Log (BookSn, Memo, Action, ActionTime, Operator) ";
                sql = sql + " VALUES(";
                sql = sql + StrHelper.sfGetSqlString(item.BookSN) + ",";
                sql = sql + StrHelper.sfGetSqlString(item.Memo) + ",";
                sql = sql + StrHelper.sfGetSqlString(item.Action) + ",";
                sql = sql + StrHelper.sfGetSqlString(item.ActionTime) + ",";
                sql = sql + StrHelper.sfGetSqlString(item.Operator);
                sql = sql + ")";
                SqlHelper.ExecuteNonQuery(Globals.SiteInfo.iimsConnectString, CommandType.Text, sql);
                result = 0;
            }
            catch (Exception ex)
            {
                szErr = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
    }
}
