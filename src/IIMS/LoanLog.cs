/*
 * Validates a loan log item and inserts it as one row of Cir_Loan_Log, returning an int code and
 * passing any message back through szErr; the checks mirror CReader.Log, with an extra book
 * barcode check.
 */
using System.Data.SqlClient;
using System.Data;
using System;
using CalvaZa.Globals;

using CalvaZa.Common;

namespace CalvaZa.IIMS
{
	/// <summary>
	/// 借阅操作日志
	/// </summary>
	public sealed class LoanLog
	{
		/// <summary>
		/// 记录借阅信息到数据库
		/// </summary>
		/// <returns>
		/// 1	: 参数不足
		/// 0	: 设置成功
		/// 3	: BookSN 或 UserID 错误
		/// 4	: 没有Action信息
		/// 5   : 没有Operator信息
		/// </returns>
		public static int Log(LoanLogItem item, ref string szErr)
		{
			// Stays at 1 when an exception is caught, and becomes 0 only after the insert
			// succeeds.
			int result = 1;

			try 
			{
			
				if (!Codebar.Verify(item.BookSN))	//判断文献条码格式
				{	
					szErr = "【日志】文献条码号格式不正确";
					return 3;
				}
				// Both barcode failures return 3, so only szErr tells whether the book or the
				// reader barcode was rejected.
				if (!Codebar.Verify(item.UserID))	//判断读者条码格式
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

				string sql = "INSERT INTO Cir_Loan_Log (BookSn, UserID, Action, ActionTime, Operator) ";
				sql += " VALUES(";
				sql += StrHelper.sfGetSqlString(item.BookSN) + ",";
				sql += StrHelper.sfGetSqlString(item.UserID) + ",";
				sql += StrHelper.sfGetSqlString(item.Action) + ",";
				// The time is stored as DateTime.ToString() text in the current culture's format.
				sql += StrHelper.sfGetSqlString(item.ActionTime.ToString()) + ",";
				sql += StrHelper.sfGetSqlString(item.Operator);
				sql += ")";

                SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, sql);
				
				result = 0;
			}
			catch(Exception ex)
			{
				szErr = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			
			return result;
		}
	}
}
