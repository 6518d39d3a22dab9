/*
 * Validates a fine record and inserts it as one row into the Cir_Fine_Log table, returning a
 * status code and passing an error message back through szErr. All checks run before any
 * connection is opened, so a rejected item never reaches the database.
 */
using Microsoft.VisualBasic;
using System;
using System.Data;
using System.Data.SqlClient;
using CalvaZa.Common;
using CalvaZa.Globals;

namespace CalvaZa.IIMS
{
  public sealed  class FineLog
    {
      public static int Log(FineLogItem item,ref string szErr)
      {
          // Stays 1 if an exception is thrown before the insert completes; 0 means success, and 3,
          // 4 and 5 are returned early by the checks, so callers can tell a rejected field from a
          // database failure.
          int result = 1;
          try
          {
              // The reader barcode must pass Codebar.Verify, and a reason that trims to empty is
              // rejected with the same code 3.
              if (!Codebar.Verify(item.UserID))
              {
                  szErr = "【日志】读者条码号格式不正确";
                  return 3;
              }
              if (item.Reason.Trim() == "")
              {
                  szErr = "【日志】罚款原因格式不正确";
                  return 3;
              }
              if (item.FTime.ToString() == "")
              {
                  szErr = "【日志】操作时间不能为空";
                  return 4;
              }
              // Information.IsNumeric from the Visual Basic runtime accepts any value it can read
              // as a number, so FMoney is checked before being bound as @FMoney.
              if (!Information.IsNumeric(item.FMoney))
              {
                  szErr = "【日志】罚款数目必须为数字";
                  return 4;
              }
              if (item.Operator.ToString() == "")
              {
                  szErr = "【日志】操作者不能为空";
                  return 5;
              }

              string sql = "INSERT INTO Cir_Fine_Log ( UserID, Reason, FTime, FMoney, Operator) ";
              sql += " VALUES(@UserID, @Reason, @FTime, @FMoney, @Operator)";

              using (SqlConnection connection = new SqlConnection(SiteInfo.iimsConnectString))
              using (SqlCommand cmd = new SqlCommand(sql, connection))
              {
                  cmd.CommandType = CommandType.Text;
                  cmd.Parameters.AddWithValue("@UserID", (object)item.UserID ?? DBNull.Value);
                  cmd.Parameters.AddWithValue("@Reason", (object)item.Reason ?? DBNull.Value);
                  // FTime is bound as its string form, leaving the conversion to the column type
                  // to the database.
                  cmd.Parameters.AddWithValue("@FTime", item.FTime.ToString());
                  cmd.Parameters.AddWithValue("@FMoney", item.FMoney);
                  cmd.Parameters.AddWithValue("@Operator", (object)item.Operator ?? DBNull.Value);
                  connection.Open();
                  cmd.ExecuteNonQuery();
              }

              result = 0;

          }
          catch (Exception ex)
          {
              // Exceptions thrown by the checks above also land here, so they yield code 1 with
              // the exception message rather than a validation code.
              szErr =ex.Message;
              ErrorProcessor.sfWriteErrorLog(ex, "");
          }
          return result;
      }
    }
}
