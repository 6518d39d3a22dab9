/*
 * Keeps the Cir_Codebar table, where each row ties a barcode (BookSn) to a catalog record
 * (CataID), a database (DatabaseID), a position and a numeric state. The static methods add,
 * delete, rename and re-state rows, and turn a state code or barcode into display text. Every
 * query goes through Param, RunNonQuery and RunReader, which open a fresh connection from
 * Globals.SiteInfo.iimsConnectString on each call. Add and Change check new barcodes with Verify
 * first, and Delete and Change read the row first and refuse while its state is BOOK_STATE_OUT.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.VisualBasic;
using CalvaZa.Common;

namespace CalvaZa.IIMS
{
	/// <summary>
	/// 条码
	/// </summary>
	public sealed class Codebar	
	{
		/// <summary>
		/// 文献状态: 在编 
		/// </summary>
		public const int BOOK_STATE_0 = 0;
		/// <summary>
		/// 文献状态: 送典中
		/// </summary>
		public const int BOOK_STATE_1 = 1;
		/// <summary>
		/// 文献状态: 验收完毕但尚未分配库位置
		/// </summary>
		public const int BOOK_STATE_2 = 2;
		/// <summary>
		/// 文献状态: 可流通 
		/// </summary>
		public const int BOOK_STATE_IN = 3;
		/// <summary>
		/// 文献状态: 借出 
		/// </summary>
		public const int BOOK_STATE_OUT = 4;
		/// <summary>
		/// 文献状态: 修补中
		/// </summary>
		public const int BOOK_STATE_5 = 5;
		/// <summary>
		/// 文献状态: 剔旧
		/// </summary>
		public const int BOOK_STATE_6 = 6;
		/// <summary>
		/// 文献状态: 遗失
		/// </summary>
		public const int BOOK_STATE_7 = 7;
		/// <summary>
		/// 文献状态: 收藏
		/// </summary>
		public const int BOOK_STATE_8 = 8;
		/// <summary>
		/// 文献状态: 可阅览（不流通）
		/// </summary>
		public const int BOOK_STATE_9 = 9;
        /// <summary>
		/// 添加条码
		/// </summary>
		/// <param name="item">新条码</param>
		public static int Add(Literature item,ref string szErr)
		{
			// Returns 0 on success, 1 on other SQL errors, 2 for a duplicate, 3 for a bad barcode,
			// and 4 or 5 for an empty CataID or DatabaseID; only SqlException is caught, so other
			// exceptions reach the caller.
			int result;
			try
			{
				result = 1;
				if (Verify(item.BookSN) == false) 
				{
					szErr = "条码号格式不正确";
					return  3;
				}

				if (item.CataID.ToString()=="")
				{
					szErr = "记录控制号不能为空";
					return 4;
				}
				if (item.DatabaseID.ToString() == "")
				{
					szErr = "数据库编号不能为空";
					return 5;
				}

				string sql="INSERT INTO Cir_Codebar (BookSn, CataID, DatabaseID, PositionID, State, RegTime) ";

				sql += " VALUES(@BookSn, @CataID, @DatabaseID, @PositionID, @State, @RegTime)";

				RunNonQuery(sql,
					Param("@BookSn", item.BookSN),
					Param("@CataID", item.CataID),
					Param("@DatabaseID", item.DatabaseID),
					Param("@PositionID", item.PositionID),
					Param("@State", item.State),
					Param("@RegTime", item.RegTime));
				result = 0;
			}
			catch(System.Data.SqlClient.SqlException ex)
			{
				// 2627 is SQL Server's error number for a primary key or unique constraint
				// violation, so a key that already exists maps to code 2.
				if (ex.Number == 2627)
				{
					szErr = "重复的条码记录号";
					result = 2;
				}
				else 
				{
					szErr = ex.Message;
					Common.ErrorProcessor.sfWriteErrorLog(ex,"");
					result = 1;
				}
			}
			return result;
		}

		/// <summary>
		/// 删除条码（需要判断当前状态，借出状态下不能删除）
		/// </summary>
		/// <param name="sn">条码</param>
		public static int Delete(string sn, string dbid, string cataid, ref string szErr)
		{
			int result = 1;
			SqlDataReader reader = null;
			try
			{
				// The row must match barcode, database and catalog together; a null dbid or cataid
				// is sent as an empty string, not NULL, so it matches only rows holding empty
				// text.
				string sql = "SELECT * FROM Cir_Codebar Where BookSn = @BookSn" +
					" AND DatabaseID=@DatabaseID AND CataID=@CataID";
				reader = RunReader(sql, Param("@BookSn", sn), Param("@DatabaseID", dbid ?? ""), Param("@CataID", cataid ?? ""));
				// Returns 0 when deleted, 2 with no matching row, 3 while lent out, and 1 on any
				// exception.
				if (reader.Read())
				{
					if ((int)reader["State"] != Codebar.BOOK_STATE_OUT)
					{
						sql = "DELETE FROM Cir_Codebar Where BookSn = @BookSn" +
							" AND DatabaseID=@DatabaseID AND CataID=@CataID";
						// The delete runs on its own connection while the reader still holds the
						// first one open; the finally block closes the reader and, through
						// CommandBehavior.CloseConnection, its connection too.
						RunNonQuery(sql, Param("@BookSn", sn), Param("@DatabaseID", dbid ?? ""), Param("@CataID", cataid ?? ""));
						result = 0;
					}
					else
					{
						szErr = "该文献的状态是【" + Codebar.GetBookState(reader["State"].ToString()) + "】,无法删除";
						result = 3;
					}
				}
				else
				{
					szErr = "条码库没有这个条码！";
					result = 2;
				}
			}
			catch(Exception ex)
			{
				// A failure leaves result at 1.
				szErr = ex.Message;
				Common.ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			finally
			{
				if (reader != null) reader.Close();
			}
			return result;
		}
		/// <summary>
		/// 修改条码号码（需要判断当前状态，借出状态下不能修改）
		/// </summary>
		/// <param name="snold">原条码</param>
		/// <param name="snnew">新条码</param>
		public static int Change(string snold, string snnew, string dbid, string cataid, ref string szErr)
		{
			int result = 1;
			SqlDataReader reader = null;

			try
			{
				//验证条码
				if (Verify(snnew) == false) 
				{
					szErr = "条码号格式不正确";
					result = 3;
					return result;
				}

				string sql = "SELECT * FROM Cir_Codebar Where BookSn = @BookSn" +
					" AND DatabaseID=@DatabaseID AND CataID=@CataID";
				reader = RunReader(sql, Param("@BookSn", snold), Param("@DatabaseID", dbid ?? ""), Param("@CataID", cataid ?? ""));
				if (reader.Read())
				{
					if ((int)reader["State"] != Codebar.BOOK_STATE_OUT)
					{
						sql = "UPDATE Cir_Codebar SET BookSn=@NewBookSn Where BookSn = @BookSn";
						RunNonQuery(sql, Param("@NewBookSn", snnew), Param("@BookSn", snold));
						result = 0;
					}
					else
					{
						szErr = "该文献的状态是【" + Codebar.GetBookState(reader["State"].ToString()) + "】,无法修改";
						result = 3;
					}
				}
				else
				{
					szErr = "条码库没有这个条码！";
					result = 2;
				}
			}
			catch(System.Data.SqlClient.SqlException ex)
			{
					// A database error from the lookup or update ends here and leaves result at 1;
					// exceptions that are not SqlException propagate, though the finally block
					// still closes the reader.
					szErr = ex.Message;
					Common.ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			finally
			{
				if (reader != null) reader.Close();
			}
			return result;
		}
		/// <summary>
		/// 设置条码记录的状态（0：在编，1：送典中，2：验收完毕但尚未分配库位置，3：可流通，4：借出，5：修补中，6：剔旧，7：遗失）
		/// </summary>
		/// <param name="sn">条码</param>
		/// <param name="state">状态</param>
		public static int SetState(string sn, int state, ref string szErr)
		{
			int result = 1;

			try
			{
				// Accepts 0 to 7 only, so BOOK_STATE_8 and BOOK_STATE_9 are rejected with code 2.
				if (state < 0 || state > 7) 
				{
					szErr = "不是有效的状态值";
					result = 2;
					return result; 
				}

				string sql = "UPDATE Cir_Codebar SET State=@State Where BookSn = @BookSn";
				// The affected row count is not checked: an unknown barcode still returns 0, and
				// every row with this barcode gets the new state.
				RunNonQuery(sql, Param("@State", state), Param("@BookSn", sn));
				result = 0;
			}
			catch(System.Data.SqlClient.SqlException ex)
			{
				szErr = ex.Message;
				Common.ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			return result;
		}
		/// <summary>
		/// 获取条码记录的状态
		/// </summary>
		/// <param name="state">条码状态</param>
		public static string GetBookState(string state)
		{
			// Codes outside "0" to "9", including null, fall through to default and keep this
			// initial text.
			string result = "已剔除";
			try
			{
				switch (state)
				{
					case "0":
						result = "在编";
						break;
					case "1":
						result = "送典中";
						break;
					case "2":
						result = "验收完毕但尚未分配库位置";
						break;
					case "3":
						result = "可流通";
						break;
					case "4":
						result = "借出";
						break;
					case "5":
						result = "修补中";
						break;
					case "6":
						result = "剔旧";
						break;
					case "7":
						result = "遗失";
						break;
					case "8":
						result = "收藏";
						break;
					case "9":
						result = "可阅览（不流通）";
						break;
					default:
						break;
				}
			}
			catch(Exception ex)
			{
				Common.ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			return result;
		}

		/// <summary>
		/// 获取条码记录的位置
		/// </summary>
		/// <param name="barcode">条码</param>
		public static string GetBookPos(string barcode)
		{
			string result;
            try
            {
                result = "";
                // Joins the barcode row to Cir_Lib_Pos by PositionID; no row back means either the
                // barcode is unknown or its PositionID matches no libcode, and both give the
                // unassigned text.
                string sql = "SELECT libname From Cir_Lib_Pos as a, Cir_Codebar as b Where a.libcode = b.PositionID AND BookSN = @BookSn";
                SqlDataReader reader = RunReader(sql, Param("@BookSn", barcode));
                if (reader.Read())
                {
                    result = StrHelper.sfGetFieldValue(reader, "libname");
                }
                else
                {
                    result = "(暂未分配馆藏位置)";
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                return "【馆藏错误】" + ex.Message;
            }
			return result;
		}

		private static SqlParameter Param(string name, object value)
		{
			SqlParameter parameter = new SqlParameter();
			parameter.ParameterName = name;
			// A null value becomes DBNull.Value so the parameter is sent as SQL NULL; the
			// parameter's type is inferred from the value.
			parameter.Value = value ?? DBNull.Value;
			return parameter;
		}

		private static void RunNonQuery(string sql, params SqlParameter[] parameters)
		{
			// Each call opens and disposes its own connection, so consecutive calls share no
			// transaction.
			using (SqlConnection connection = new SqlConnection(Globals.SiteInfo.iimsConnectString))
			using (SqlCommand cmd = new SqlCommand(sql, connection))
			{
				cmd.Parameters.AddRange(parameters);
				connection.Open();
				cmd.ExecuteNonQuery();
			}
		}

		private static SqlDataReader RunReader(string sql, params SqlParameter[] parameters)
		{
			SqlConnection connection = new SqlConnection(Globals.SiteInfo.iimsConnectString);
			try
			{
				SqlCommand cmd = new SqlCommand(sql, connection);
				cmd.Parameters.AddRange(parameters);
				connection.Open();
				// CommandBehavior.CloseConnection ties the connection to the reader, so the caller
				// must close the reader to release it; if anything fails before the reader exists,
				// the connection is closed here and the exception rethrown.
				return cmd.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				connection.Close();
				throw;
			}
		}

		/// <summary>
		/// 条码验证
		/// </summary>
		/// <param name="barcode">条码</param>
		/// <returns>true：格式正确，false：格式不正确</returns>
		public static bool Verify(string barcode)
		{
			bool result = false;
			try
			{
				int sum; 
				int []values = new int[14];

				// Only 12-character barcodes pass; a null barcode, or a non-digit among the first
				// 11 characters whose int.Parse fails, throws inside the try and also yields
				// false.
				if (barcode.Length!=12) 
				{ return result; }

				sum = 0;
				for (int i = 1; i <= 11; i++)
				{ 
					// Positions 1 to 11 are 1-based: odd positions are doubled, and a two-digit
					// product is replaced by its digit sum (9 doubles to 18, giving 1+8=9); even
					// positions count as they are.
					if ((i % 2)==0)
					{
						values[i] = int.Parse(barcode.Substring(i-1, 1));
					}
					else
					{
						int doubled = int.Parse(barcode.Substring(i-1, 1)) * 2;
						if (doubled >= 10)
						{
							values[i] = int.Parse( Strings.Left(doubled.ToString(), 1)) + int.Parse(Strings.Right(doubled.ToString(), 1));
						}
						else
						{
							values[i] = doubled;
						}
					}
					 sum += values[i];
				}
		
				// The 12th character must equal the last digit of 10 minus the sum's last digit;
				// for "900000000001" the sum is 9 and 10-9=1, so it passes, while a sum ending in
				// 0 gives 10, whose last digit 0 is expected.
				if (barcode.Substring(barcode.Length - 1, 1) == Strings.Right((10 - int.Parse(Strings.Right(sum.ToString(), 1))).ToString(), 1))
				{ result = true; }  
			}
			catch(Exception ex)
			{
				Common.ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			return result;
		}
	}
}
