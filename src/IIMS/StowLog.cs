namespace CalvaZa.IIMS
{
    using CalvaZa;
    using CalvaZa.Common;
    using System;
    using System.Data;

    public sealed class StowLog
    {
        public static int Log(StowLogItem item, ref string szErr)
        {
            int num = 1;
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
                string str = "INSERT INTO Cir_Stow_Log (BookSn, Memo, Action, ActionTime, Operator) ";
                str = str + " VALUES(";
                str = str + StrHelper.sfGetSqlString(item.BookSN) + ",";
                str = str + StrHelper.sfGetSqlString(item.Memo) + ",";
                str = str + StrHelper.sfGetSqlString(item.Action) + ",";
                str = str + StrHelper.sfGetSqlString(item.ActionTime) + ",";
                str = str + StrHelper.sfGetSqlString(item.Operator);
                str = str + ")";
                SqlHelper.ExecuteNonQuery(Globals.SiteInfo.iimsConnectString, CommandType.Text, str);
                num = 0;
            }
            catch (Exception exception)
            {
                szErr = exception.Message;
                ErrorProcessor.sfWriteErrorLog(exception, "");
            }
            return num;
        }
    }
}
