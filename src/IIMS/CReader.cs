/*
 * Static operations on reader accounts in the IIMS database: writing reader actions to
 * Cir_Usr_Log, checking that a reader exists, deleting a reader with its Cir_Bespeak rows, raising
 * or lowering the Money balance with a FineLog entry, counting current and overdue loans in
 * Cir_Loan, computing overdue fines and setting the card State. Most methods return an int code,
 * pass messages back through ref szErr and hand exceptions to ErrorProcessor instead of throwing
 * them. Fine and Payoff call Verify before touching the balance, FineMoney calls Fine when bFine
 * is set, and Delete calls Log after its commit. Only Delete groups statements in a transaction;
 * elsewhere each statement goes to SqlHelper on its own.
 */
using System.Data.SqlClient;
using System.Data;
using System;
using CalvaZa.Globals;

using CalvaZa.Common;

namespace CalvaZa.IIMS
{
    /// <summary>
    /// 读者类
    /// </summary>
    public sealed class CReader
    {
        /// <summary>
        /// 读者操作日志
        /// </summary>
        /// <remarks>
        /// Parse sfErr is Error Info, The return of the Value is 
        /// Success：0
        /// Incomplete input parameters：1
        /// Invalid reader number(条码号格式不正确)：3
        /// Need operation Name：4
        /// Need operator Name：5
        /// </remarks>
        public static int Log(ReaderLogItem item, ref string szErr)
        {
            // Starting at 1 means any exception caught below returns 1, with szErr holding the
            // exception message; the checks that follow return 3, 4 or 5 early, before any SQL is
            // built.
            int result = 1;

            try
            {
                // Codebar.Verify alone decides whether the barcode format is acceptable, so a
                // rejected barcode never reaches the insert.
                if (!Codebar.Verify(item.UserID))
                {
                    szErr = "【日志】读者条码号格式不正确";
                    return 3;
                }
                // A null Action throws on ToString here; the catch then returns 1 rather than 4.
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

                // Each value passes through StrHelper.sfGetSqlString before it is concatenated
                // into the statement.
                string sql = "INSERT INTO Cir_Usr_Log (UserID, Action, ActionTime, Operator) ";
                sql += " VALUES(";
                sql += StrHelper.sfGetSqlString(item.UserID) + ",";
                sql += StrHelper.sfGetSqlString(item.Action) + ",";
                // DateTime.ToString() uses the current culture's format, so the stored time text
                // depends on the culture of the running process.
                sql += StrHelper.sfGetSqlString(item.ActionTime.ToString()) + ",";
                sql += StrHelper.sfGetSqlString(item.Operator);
                sql += ")";

                SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, sql);
                
                // Set to 0 only after the insert returns without throwing.
                result = 0;
            }
            catch(Exception ex)
            {
                szErr = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        /// <summary>
        /// 检查读者信息是否存在
        /// </summary>
        public static int Verify(string uid, ref string szErr)
        {
            // Returns 0 when at least one Cir_Usr row matches uid and 1 otherwise. On an exception
            // the error is only logged and szErr is left as it was, so a caller can get 1 with an
            // empty or earlier message.
            int result = 1;

            try
            {
                string sql="SELECT * FROM Cir_Usr WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                SqlDataReader reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString, 
                                CommandType.Text, sql);
                // One row is enough to prove the reader exists; any further rows are not read.
                if (reader.Read()) 
                {
                    result = 0; 
                }
                else 
                {
                    szErr = "没有这个读者的信息";
                }
                reader.Close();
            }
            catch(Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }


        /// <summary>
        /// 注销读者信息
        /// </summary>
        public static int Delete(string uid, string Operator, ref string szErr)
        {
            
	        // Returns 0 once both deletes have committed and 1 if any of them throws, with szErr
	        // set from the exception.
	        int result = 1;
            SqlConnection connection = new SqlConnection(SiteInfo.iimsConnectString);

            connection.Open();
            SqlCommand cmd = connection.CreateCommand();
            // The transaction is bound to the command below, so both DELETE statements either take
            // effect together or not at all.
            SqlTransaction tran = connection.BeginTransaction();

            cmd.Connection = connection;
            cmd.Transaction = tran;

            try
            {
                // Cir_Bespeak rows for the reader are removed before the Cir_Usr row, inside the
                // same transaction.
                string sql = "DELETE FROM Cir_Bespeak WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            
                sql = "DELETE FROM Cir_Usr WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();

                // The log entry is written only after the commit. Log's return code is ignored, so
                // a logging failure still leaves result at 0, though it can put a message in
                // szErr.
                tran.Commit();

                ReaderLogItem item;
                item.UserID = uid;
                item.Action = "注销";
                item.ActionTime = DateTime.Now;
                item.Operator = Operator;
                Log(item, ref szErr);      //操作写入日志数据库
    
                result = 0;
            }
            catch(Exception ex)
            {
                // Rolls back whichever of the two deletes had already run.
                tran.Rollback();
                szErr = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            finally
            {
                connection.Close();
            }
                
            return result;
        }

        /// <summary>
        /// 罚款------增加读者欠款
        /// </summary>
        /// <param name="uid">读者条码号</param>
        /// <param name="fmoney">新罚款金额</param>
        /// <param name="Operator">操作员名</param>
        /// <param name="reason">罚款原因</param>
        /// <param name="szErr">错误信息</param>
        public static int Fine(string uid, double fmoney, string Operator, string reason, ref string szErr)
        {
            // Codes: 1 when Verify fails (szErr comes from Verify), on an exception, or when the
            // re-read finds no row; 2 when the balance is still above zero after the fine; 0
            // otherwise.
            int result = 1;
            SqlDataReader reader = null;

            try 
            {
                if(Verify(uid, ref szErr) == 0) //检查读者信息
                {
                    // The update, the fine log entry and the balance re-read are separate
                    // statements with no transaction around them, and FineLog.Log's return code is
                    // not checked.
                    string sql = "UPDATE Cir_Usr SET Money = Money + " + fmoney + 
                                    " WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                    SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, sql);

                    FineLogItem item;
                    item.UserID = uid;
                    item.FTime = DateTime.Now;     //罚款时间为当前时间
                    item.Reason = reason;
                    item.FMoney = fmoney;
                    item.Operator = Operator;
                    FineLog.Log(item, ref szErr);  //罚款写入日志数据库
                
                    //检查此次罚款后读者是否有欠款--有欠款,只能查阅
                    sql = "SELECT * FROM Cir_Usr WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                    reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString, 
                        CommandType.Text, sql);

                    if (reader.Read()) 
                    {
                        // For example, a reader owing 3.5 who is fined 2 now has 5.5, so the
                        // method returns 2 and szErr reports 5.5.
                        double balance = double.Parse(StrHelper.sfGetFieldValue(reader, "money"));
                        if (balance > 0) 
                        {
                            szErr = "该读者有欠款：" + balance + " 元";
                            result = 2;
                        }
                        else
                        {
                            result = 0;
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            return result;
        }


        /// <summary>
        /// 交款-----减少读者欠款
        /// </summary>
        /// <param name="uid">读者条码号</param>
        /// <param name="pmoney">新交款</param>
        /// <param name="Operator">操作员名</param>
        /// <param name="reason">交款原因</param>
        /// <param name="szErr">错误信息</param>
        public static int Payoff(string uid, double pmoney, string Operator, string reason, ref string szErr)
        {
            // Uses the same codes as Fine: 1 for an unknown reader, an exception or a missing row;
            // 2 for a balance still above zero; 0 otherwise.
            int result = 1;
            SqlDataReader reader = null;

            try 
            {
                if(Verify(uid,ref szErr) == 0) //检查读者信息
                {
                    string sql = "UPDATE Cir_Usr SET Money = Money - " + pmoney + " Where UserID=" +
                                    StrHelper.sfGetSqlString(uid);
                    SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, sql);
                    
                    FineLogItem item;
                    item.UserID = uid;
                    item.FTime = DateTime.Now;     //罚款时间为当前时间
                    item.Reason = reason;
                    // The payment is logged as a negative amount, so fines and payments share the
                    // fine log as signed entries.
                    item.FMoney = -pmoney;
                    item.Operator = Operator;
                    FineLog.Log(item, ref szErr);  //交款写入日志数据库
                
                    //检查此次交款后读者是否有欠款--有欠款,只能查阅
                    sql = "SELECT * From Cir_Usr Where UserID=" + StrHelper.sfGetSqlString(uid);
                    reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString, 
                        CommandType.Text, sql);

                    if (reader.Read()) 
                    {
                        // For example, owing 5 and paying 3 leaves 2 and returns 2; paying 5
                        // leaves 0 and returns 0; paying 6 leaves -1, which also returns 0.
                        double balance = double.Parse(StrHelper.sfGetFieldValue(reader, "money"));
                        if (balance > 0) 
                        {
                            szErr = "该读者有欠款：" + balance + " 元";
                            result = 2;
                        }
                        else
                        {
                            result = 0;
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            return result;
        }

        /// <summary>
        /// 获取读者已借书数量
        /// </summary>
        /// <param name="UserID">读者ID</param>
        /// <returns></returns>
        public static int GetCurrentBooks(string UserID)
        {
            // An exception also returns 0, so a caller cannot tell a failed query from a reader
            // with no loans.
            int result = 0;

            try
            {
                string sql = "SELECT COUNT(BookSn) AS CurrentBooks FROM Cir_Loan WHERE ";
                sql = sql + "UserID = " + StrHelper.sfGetSqlString(UserID);
                SqlDataReader reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString, 
                    CommandType.Text, sql);

                if (reader.Read())
                {
                    // A COUNT query always yields exactly one row; the direct cast expects the
                    // column to come back as an int.
                    result = (int)reader["CurrentBooks"];
                }

                reader.Close();
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
			}
            return result;
        }

        /// <summary>
        /// 超期罚款
        /// </summary>
        /// <param name="edate">应还日期</param>
        /// <param name="basemoney">基础罚金</param>
        /// <param name="stepday">每递增多少天</param>
        /// <param name="stepmoney">递增多少钱</param>
        /// <param name="bFine">是否将罚款加入读者欠款中</param>
        /// <param name="Operator">操作员ID</param>
        /// <returns></returns>
        public static int FineMoney(string UserID, DateTime edate, double basemoney, int stepday, double stepmoney, string Operator, ref string szErr, bool bFine)
        {
            // Returns the fine truncated to an int: 0 when the book is not overdue or on an
            // exception, with the message in szErr.
            int result = 0;

            try
            {
                int ddays;
                double fmoney=0;

                ddays = (int)Microsoft.VisualBasic.DateAndTime.DateDiff(Microsoft.VisualBasic.DateInterval.Day, edate, DateTime.Now,
                    Microsoft.VisualBasic.FirstDayOfWeek.Sunday, Microsoft.VisualBasic.FirstWeekOfYear.Jan1);

                // Only a positive day difference counts as overdue, so a due date of today or
                // later leaves the fine at 0.
                if (ddays > 0) //超期
                {
                    //根据不同方式计费
                    if (stepday > 0) 
                    {
                        // Day m costs basemoney plus stepmoney times the integer quotient m /
                        // stepday. For example, with stepday 3, basemoney 0.1, stepmoney 0.1 and 7
                        // days, the quotients are 0,0,1,1,1,2,2, so the total is 0.7 + 0.7 = 1.4.
                        for (int m = 1; m <= ddays; m++) 
                        {
                            fmoney = fmoney + basemoney + stepmoney * (m / stepday);
                        }
                    }
                    else 
                    {
                        // With stepday at 0 or below, each day costs a flat basemoney, for a total
                        // of ddays × basemoney.
                        for (int m = 1; m <= ddays; m++) 
                        {
                            fmoney += basemoney ;
                        }
                    }

                    //计入读者欠款(Attention: 会产生罚款日志)
                    if (bFine) 
                    {
                        // Fine receives the full double amount, such as 1.4, and writes its own
                        // fine log entry. Its return code is ignored, but it can set szErr.
                        Fine(UserID, fmoney, Operator, "超期", ref szErr);
                    }
                }
                // The cast truncates, so a 1.4 fine returns 1 even though 1.4 went to the balance.
                result = (int)fmoney;
            }
            catch (Exception ex)
            {
				szErr = ex.Message;
				ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        /// <summary>
        /// 检查这个读者是否有超期的书
        /// </summary>
        /// <returns>
        /// 0 : 读者没有超期的书
        /// 1～n : 超期的书的数量
        /// </returns>
        public static int HaveExceedBook(string UserID, ref string szErr)
        {
            // Returns -1 on an exception and -2 if the count query returns no row; otherwise it
            // returns the count of overdue loans.
            int result = -1;
            try
            {
                // GetDate() is the database server's clock, while FineMoney measures overdue days
                // against the local DateTime.Now.
                string sql = "SELECT COUNT(BookSn) AS count FROM Cir_Loan WHERE UserID=" + 
                                StrHelper.sfGetSqlString(UserID) + " AND EndDate < GetDate()";

                SqlDataReader reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString,
                    CommandType.Text, sql);
                if (reader.Read()) 
                {
                    result = (int)reader[0]; 
                }
                else 
                {
                    szErr = "【未知错误】";
                    result = -2;
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                szErr = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            
            return result;
        }


        /// <summary>
        /// 锁定指定的读者证
        /// </summary>
        /// <param name="readerID">读者ID</param>
        /// <returns>bool</returns>
        public static bool Lock(string readerID)
        {
            try
            {
                // Returns true whenever the update does not throw, even if no Cir_Usr row matched
                // readerID, since the affected row count is not checked.
                string sql = "UPDATE Cir_Usr SET State='挂失' WHERE UserID=" + 
                                StrHelper.sfGetSqlString(readerID);
                SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, sql);
                
                return true;
            }
            catch(Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return false;
            }
        }

        /// <summary>
        /// 解锁指定的读者证
        /// </summary>
        /// <param name="readerID">读者ID</param>
        /// <returns>bool</returns>
        public static bool Unlock(string readerID)
        {
            try
            {
                // Like Lock, this returns true whenever the update does not throw, whether or not
                // a row matched.
                string sql = "UPDATE Cir_Usr SET State='正常' WHERE UserID=" + 
                                StrHelper.sfGetSqlString(readerID);
                SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, sql);

                return true;
            }
            catch(Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return false;
            }
        }
    }
}
