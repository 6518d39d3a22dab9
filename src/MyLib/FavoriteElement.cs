/*
 * Holds one favorite record from the MyLib_FavoriteElement table (user, element type, element id
 * and title) and moves it to and from the database through SqlHelper and SiteInfo.dbConnection. A
 * constructor either starts an empty record with ID 0 or loads one by ID or by the user, type and
 * element triple. Update inserts a row first when ID is 0 and then writes all four fields; Delete
 * removes the row with the current ID. Failures are never thrown: they are logged through
 * ErrorProcessor, the message is kept in ErrorInfo, and Update and Delete return false boxed as
 * object.
 */
using CalvaZa.Common;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using CalvaZa.Globals;

namespace CalvaZa.MyLib
{
    //*******************************************************
    //**
    //** 类名：   FavoriteElement
    //** 功能：   元素收藏详细信息类
    //** 创建日期：2005-11-29
    //** 最后修改日期：2005-11-30
    //**
    //*******************************************************
    public class FavoriteElement
    {
        /// <summary>
        /// Zero means the record has no row yet. Update inserts one and stores the new identity
        /// here; the ID property has no setter.
        /// </summary>
        private int l_ID;
        private int l_UserID;
        private int l_ElementType;
        private int l_ElementID;
        private string l_ElementTitle;
        /// <summary>
        /// Stays null until a load finds no row or an operation fails. It is never cleared, so an
        /// old message remains after a later success.
        /// </summary>
        private string l_ErrorInfo;

        //属性
        public string ErrorInfo
        {
            get
            {
                return l_ErrorInfo;
            }
        }

        public string ElementTitle
        {
            get
            {
                return l_ElementTitle;
            }
            set
            {
                l_ElementTitle = value;
            }
        }

        public int ElementID
        {
            get
            {
                return l_ElementID;
            }
            set
            {
                l_ElementID = value;
            }
        }

        public int ElementType
        {
            get
            {
                return l_ElementType;
            }
            set
            {
                l_ElementType = value;
            }
        }

        public int UserID
        {
            get
            {
                return l_UserID;
            }
            set
            {
                l_UserID = value;
            }
        }

        public int ID
        {
            get
            {
                return l_ID;
            }
        }

        //构造函数
        public FavoriteElement()
        {
            l_ID = 0;
            l_UserID = 0;
            l_ElementType = 0;
            l_ElementID = 0;
            l_ElementTitle = "";
        }

        /// <summary>
        /// Loads the row with the given ID; if none exists, all fields are reset to zero or empty
        /// and ErrorInfo says so. If the query or a cast fails, the message goes to ErrorInfo and
        /// fields not yet assigned keep their defaults, so ElementTitle may be null rather than
        /// empty.
        /// </summary>
        public FavoriteElement(int pID)
        {
            SqlDataReader reader = null;
            try
            {
                string sql = "SELECT * FROM MyLib_FavoriteElement WHERE ID=" + pID;
                reader = SqlHelper.ExecuteReader(SiteInfo.dbConnection, CommandType.Text, sql);

                // Only the first matching row is read. The casts need non-null values of exactly
                // these types; otherwise an InvalidCastException lands in the catch.
                if (reader.Read())
                {
                    //数据填充
                    l_ID = pID;
                    l_UserID = (int)reader["UserID"];
                    l_ElementType = (int)reader["ElementType"];
                    l_ElementID = (int)reader["ElementID"];
                    l_ElementTitle = (string)reader["ElementTitle"];
                }
                else
                {
                    l_ID = 0;
                    l_UserID = 0;
                    l_ElementType = 0;
                    l_ElementID = 0;
                    l_ElementTitle = "";
                    l_ErrorInfo = "读取元素收藏详细信息失败！";
                }
            }
            catch (System.Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            finally
            {
                // The reader is closed on every path once opened. It stays null if ExecuteReader
                // itself threw.
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// Looks up a favorite by user, element type and element id instead of by ID. If several
        /// rows match, only the first returned is used. Its ID is taken from the row, so a later
        /// Update changes that row.
        /// </summary>
        public FavoriteElement(int pUserID, int pElementType, int pElementID)
        {
            SqlDataReader reader = null;
            try
            {
                string sql;

                sql = "SELECT * FROM MyLib_FavoriteElement WHERE UserID=" + pUserID + " AND ElementType=" + pElementType + " AND ElementID=" + pElementID;

                reader = SqlHelper.ExecuteReader(SiteInfo.dbConnection, CommandType.Text, sql);

                if (reader.Read())
                {
                    //数据填充
                    l_ID = (int)reader["ID"];
                    l_UserID = (int)reader["UserID"];
                    l_ElementType = (int)reader["ElementType"];
                    l_ElementID = (int)reader["ElementID"];
                    l_ElementTitle = (string)reader["ElementTitle"];
                }
                else
                {
                    l_ID = 0;
                    l_UserID = 0;
                    l_ElementType = 0;
                    l_ElementID = 0;
                    l_ElementTitle = "";
                    l_ErrorInfo = "读取元素收藏详细信息失败！";
                }
            }
            catch (System.Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            finally
            {
                if (reader != null) reader.Close();
            }
        }

        //*******************************************************
        //** 功能：   更新
        //*******************************************************
        public object Update()
        {
            // The result is a boxed bool: true only when every step completed, false after any
            // logged failure.
            object result = false;
            try
            {
                string sql;
                // A new record first gets a row holding only UserID, and @@IDENTITY is read back
                // as its ID. The other fields are written by the update below, so a failure in
                // between leaves a row with only UserID set and l_ID already pointing at it.
                if (l_ID == 0)
                {
                    //添加
                    sql = "INSERT INTO MyLib_FavoriteElement(UserID) VALUES(" + l_UserID + "); SELECT CAST(@@IDENTITY AS int)";
                    SqlDataReader reader = SqlHelper.ExecuteReader(SiteInfo.dbConnection, CommandType.Text, sql);
                    reader.Read();
                    l_ID = (int)reader[0];
                    reader.Close();
                }

                //更新
                sql = "SELECT * FROM MyLib_FavoriteElement WHERE ID=" + l_ID;
                // The command builder derives its UPDATE statement from this SELECT, so the result
                // must include the table's key column. The brackets quote the column names it
                // writes.
                SqlDataAdapter objAdapter = new SqlDataAdapter(sql, SiteInfo.dbConnection);
                SqlCommandBuilder objCommandBuilder = new SqlCommandBuilder(objAdapter);
                objCommandBuilder.QuotePrefix = "[";
                objCommandBuilder.QuoteSuffix = "]";

                DataTable objDataTable = new DataTable();
                objAdapter.Fill(objDataTable);

                // Rows[0] throws when no row has this ID, for example after the row was deleted,
                // and the method then returns false.
                objDataTable.Rows[0]["UserID"] = l_UserID;
                objDataTable.Rows[0]["ElementID"] = l_ElementID;
                objDataTable.Rows[0]["ElementType"] = l_ElementType;
                objDataTable.Rows[0]["ElementTItle"] = l_ElementTitle;
                // Writes the changed row back through the command the builder generated.
                objAdapter.Update(objDataTable);

                result = true;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        //*******************************************************
        //** 功能：   删除
        //*******************************************************
        public object Delete()
        {
            // Deletes by the current ID without checking it; with ID 0 the statement matches only
            // a row whose ID is 0, and true is still returned. The object keeps its ID and field
            // values after the delete.
            object result = false;
            try
            {
                string sql = "DELETE FROM MyLib_FavoriteElement WHERE ID=" + l_ID;
                SqlHelper.ExecuteNonQuery(SiteInfo.dbConnection, CommandType.Text, sql);
                result = true;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
    }
}
