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
            // The checks run in order, so a bad barcode is reported before a missing action or
            // operator. A null Action or Operator throws on ToString and ends in the catch with 1.
            int nRet = 1;

            try
            {
                if (!Codebar.Verify(item.UserID))
                {
                    szErr = "【日志】读者条码号格式不正确";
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

                string strSQL = "INSERT INTO Cir_Usr_Log (UserID, Action, ActionTime, Operator) ";
                strSQL += " VALUES(";
                strSQL += StrHelper.sfGetSqlString(item.UserID) + ",";
                strSQL += StrHelper.sfGetSqlString(item.Action) + ",";
                // The time is stored as text from DateTime.ToString, so its format follows the
                // current culture.
                strSQL += StrHelper.sfGetSqlString(item.ActionTime.ToString()) + ",";
                strSQL += StrHelper.sfGetSqlString(item.Operator);
                strSQL += ")";

                SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, strSQL);
                
                nRet = 0;
            }
            catch(Exception err)
            {
                szErr = err.Message;
                ErrorProcessor.sfWriteErrorLog(err, "");
            }

            return nRet;
        }

        /// <summary>
        /// 检查读者信息是否存在
        /// </summary>
        public static int Verify(string uid, ref string szErr)
        {
            // Returns 0 when any Cir_Usr row matches and 1 otherwise, errors included. szErr is
            // set only when the reader is not found.
            int nRet = 1;

            try
            {
                string strSQL="SELECT * FROM Cir_Usr WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                SqlDataReader reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString, 
                                CommandType.Text, strSQL);
                if (reader.Read()) 
                {
                    nRet = 0; 
                }
                else 
                {
                    szErr = "没有这个读者的信息";
                }
                reader.Close();
            }
            catch(Exception err)
            {
                ErrorProcessor.sfWriteErrorLog(err, "");
            }
            return nRet;
        }


        /// <summary>
        /// 注销读者信息
        /// </summary>
        public static int Delete(string uid, string Operator, ref string szErr)
        {
            
	        int nRet = 1;
            // The connection is opened outside the try, so a failure to open goes to the caller
            // instead of returning 1.
            SqlConnection conn = new SqlConnection(SiteInfo.iimsConnectString);

            conn.Open();
            SqlCommand cmd = conn.CreateCommand();
            SqlTransaction tran = conn.BeginTransaction();

            cmd.Connection = conn;
            cmd.Transaction = tran;

            try
            {
                // Both deletes share one transaction: both commit or both roll back.
                string strSQL = "DELETE FROM Cir_Bespeak WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                cmd.CommandText = strSQL;
                cmd.ExecuteNonQuery();
            
                strSQL = "DELETE FROM Cir_Usr WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                cmd.CommandText = strSQL;
                cmd.ExecuteNonQuery();

                tran.Commit();

                // The log is written after the commit, so a failed log entry does not undo the
                // deletion. Log's return value is ignored, but it can still set szErr while Delete
                // returns 0.
                ReaderLogItem items;
                items.UserID = uid;
                items.Action = "注销";
                items.ActionTime = DateTime.Now;
                items.Operator = Operator;
                Log(items, ref szErr);      //操作写入日志数据库
    
                nRet = 0;
            }
            catch(Exception err)
            {
                tran.Rollback();
                szErr = err.Message;
                ErrorProcessor.sfWriteErrorLog(err, "");
            }
            finally
            {
                conn.Close();
            }
                
            return nRet;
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
            int nRet = 1;
            SqlDataReader reader = null;

            try 
            {
                // If the reader does not exist, nothing changes and 1 is returned with Verify's
                // message in szErr.
                if(Verify(uid, ref szErr) == 0) //检查读者信息
                {
                    string strSQL = "UPDATE Cir_Usr SET Money = Money + " + fmoney + 
                                    " WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                    // The balance is changed and the fine log written before the check below. A
                    // later failure still returns 1 even though the money has already changed.
                    SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, strSQL);

                    FineLogItem items;
                    items.UserID = uid;
                    items.FTime = DateTime.Now;     //罚款时间为当前时间
                    items.Reason = reason;
                    items.FMoney = fmoney;
                    items.Operator = Operator;
                    FineLog.Log(items, ref szErr);  //罚款写入日志数据库
                
                    //检查此次罚款后读者是否有欠款--有欠款,只能查阅
                    strSQL = "SELECT * FROM Cir_Usr WHERE UserID=" + StrHelper.sfGetSqlString(uid);
                    reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString, 
                        CommandType.Text, strSQL);

                    // Money above 0 counts as debt. With a balance of 3 and a fine of 2, the new
                    // balance is 5 and the method returns 2. A balance of 0 or less returns 0.
                    if (reader.Read()) 
                    {
                        double oldMoney = double.Parse(StrHelper.sfGetFieldValue(reader, "money"));
                        if (oldMoney > 0) 
                        {
                            szErr = "该读者有欠款：" + oldMoney + " 元";
                            nRet = 2;
                        }
                        else
                        {
                            nRet = 0;
                        }
                    }
                }
            }
            catch (Exception err) 
            {
                ErrorProcessor.sfWriteErrorLog(err, "");
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            return nRet;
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
            int nReturn = 1;
            SqlDataReader reader = null;

            try 
            {
                if(Verify(uid,ref szErr) == 0) //检查读者信息
                {
                    // Same steps as Fine with the amount subtracted. A reader owing 5 who pays 3
                    // still owes 2, so the method returns 2.
                    string strSQL = "UPDATE Cir_Usr SET Money = Money - " + pmoney + " Where UserID=" +
                                    StrHelper.sfGetSqlString(uid);
                    SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, strSQL);
                    
                    FineLogItem items;
                    items.UserID = uid;
                    items.FTime = DateTime.Now;     //罚款时间为当前时间
                    items.Reason = reason;
                    // Payments are logged as negative amounts, so fines and payments share one log
                    // with opposite signs.
                    items.FMoney = -pmoney;
                    items.Operator = Operator;
                    FineLog.Log(items, ref szErr);  //交款写入日志数据库
                
                    //检查此次交款后读者是否有欠款--有欠款,只能查阅
                    strSQL = "SELECT * From Cir_Usr Where UserID=" + StrHelper.sfGetSqlString(uid);
                    reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString, 
                        CommandType.Text, strSQL);

                    if (reader.Read()) 
                    {
                        double oldMoney = double.Parse(StrHelper.sfGetFieldValue(reader, "money"));
                        if (oldMoney > 0) 
                        {
                            szErr = "该读者有欠款：" + oldMoney + " 元";
                            nReturn = 2;
                        }
                        else
                        {
                            nReturn = 0;
                        }
                    }
                }
            }
            catch (Exception err) 
            {
                ErrorProcessor.sfWriteErrorLog(err, "");
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            return nReturn;
        }

        /// <summary>
        /// 获取读者已借书数量
        /// </summary>
        /// <param name="UserID">读者ID</param>
        /// <returns></returns>
        public static int GetCurrentBooks(string UserID)
        {
            // Errors also return 0, so a failed query looks the same as a reader with no loans.
            // COUNT(BookSn) skips rows whose BookSn is null.
            int nReturn = 0;

            try
            {
                string strSQL = "SELECT COUNT(BookSn) AS CurrentBooks FROM Cir_Loan WHERE ";
                strSQL = strSQL + "UserID = " + StrHelper.sfGetSqlString(UserID);
                SqlDataReader reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString, 
                    CommandType.Text, strSQL);

                if (reader.Read())
                {
                    nReturn = (int)reader["CurrentBooks"];
                }

                reader.Close();
            }
            catch (Exception err)
            {
                ErrorProcessor.sfWriteErrorLog(err, "");
			}
            return nReturn;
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
            int nReturn = 0;

            try
            {
                int ddays;
                double fmoney=0;

                // DateDiff by day counts calendar-day boundaries and ignores the time of day. A
                // due date in the past by any amount of time within yesterday counts as 1 day.
                ddays = (int)Microsoft.VisualBasic.DateAndTime.DateDiff(Microsoft.VisualBasic.DateInterval.Day, edate, DateTime.Now,
                    Microsoft.VisualBasic.FirstDayOfWeek.Sunday, Microsoft.VisualBasic.FirstWeekOfYear.Jan1);

                if (ddays > 0) //超期
                {
                    //根据不同方式计费
                    if (stepday > 0) 
                    {
                        // m / stepday is integer division, so the daily step rises once every
                        // stepday days. With base 0.1, stepday 3, step 0.1 and 5 days, the daily
                        // amounts are 0.1, 0.1, 0.2, 0.2, 0.2, for 0.8 in total.
                        for (int m = 1; m <= ddays; m++) 
                        {
                            fmoney = fmoney + basemoney + stepmoney * (m / stepday);
                        }
                    }
                    else 
                    {
                        // With no step, the charge is basemoney times the overdue days.
                        for (int m = 1; m <= ddays; m++) 
                        {
                            fmoney += basemoney ;
                        }
                    }

                    //计入读者欠款(Attention: 会产生罚款日志)
                    if (bFine) 
                    {
                        // Fine's return value is ignored. It may still leave its debt message in
                        // szErr.
                        Fine(UserID, fmoney, Operator, "超期", ref szErr);
                    }
                }
                // The return value drops the fraction, so 0.8 returns 0 while the full 0.8 is what
                // gets fined. Items not overdue, and errors, also return 0.
                nReturn = (int)fmoney;
            }
            catch (Exception err)
            {
				szErr = err.Message;
				ErrorProcessor.sfWriteErrorLog(err, "");
            }

            return nReturn;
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
            // -1 means the query failed, -2 means it returned no row, and 0 or more is the overdue
            // count.
            int nReturn = -1;
            try
            {
                // Compares EndDate with the server's clock, time of day included. FineMoney
                // instead counts whole days against the local clock.
                string strSQL = "SELECT COUNT(BookSn) AS count FROM Cir_Loan WHERE UserID=" + 
                                StrHelper.sfGetSqlString(UserID) + " AND EndDate < GetDate()";

                SqlDataReader reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString,
                    CommandType.Text, strSQL);
                if (reader.Read()) 
                {
                    nReturn = (int)reader[0]; 
                }
                else 
                {
                    szErr = "【未知错误】";
                    nReturn = -2;
                }
                reader.Close();
            }
            catch (Exception err)
            {
                szErr = err.Message;
                ErrorProcessor.sfWriteErrorLog(err, "");
            }
            
            return nReturn;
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
                // Only the State column changes. Nothing is logged, and true is returned even when
                // no reader matches.
                string strSQL = "UPDATE Cir_Usr SET State='挂失' WHERE UserID=" + 
                                StrHelper.sfGetSqlString(readerID);
                SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, strSQL);
                
                return true;
            }
            catch(Exception err)
            {
                ErrorProcessor.sfWriteErrorLog(err, "");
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
                // Same as Lock with the other state value. It returns true even when no reader
                // matches.
                string strSQL = "UPDATE Cir_Usr SET State='正常' WHERE UserID=" + 
                                StrHelper.sfGetSqlString(readerID);
                SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, strSQL);

                return true;
            }
            catch(Exception err)
            {
                ErrorProcessor.sfWriteErrorLog(err, "");
                return false;
            }
        }
    }
}
