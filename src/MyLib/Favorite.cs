/*
 * Maps one row of MyLib_Favorite to an object that can be loaded by ID, saved and deleted. The ID
 * constructor fills the fields and checks whether any child rows exist. Update inserts a row first
 * when ID is 0, then writes every editable field through a data adapter. Delete removes the row
 * and its MyLib_FavoriteLiteral rows in one transaction. Failures are not thrown: each method
 * stores the exception message in ErrorInfo, writes the error log, and reports failure through its
 * return value or through unchanged fields.
 */
namespace CalvaZa.MyLib
{
    using CalvaZa;
    using CalvaZa.Common;
    using System;
    using System.Data;
    using System.Data.SqlClient;

    public class Favorite
    {
        /// <summary>
        /// Stays null after the ID constructor when no row is found, because only the success path
        /// and the error path assign it.
        /// </summary>
        private string l_ErrorInfo;
        private bool l_HasChild;
        private int l_ID;
        private string l_Memo;
        private bool l_Open;
        private int l_ParentID;
        private string l_Title;
        private int l_UserID;

        /// <summary>
        /// Returns true when no row with this ID exists, because nothing is attempted then. False
        /// comes only from an exception.
        /// </summary>
        public bool Delete()
        {
            bool result = true;
            SqlDataReader reader = null;
            SqlConnection connection = null;
            try
            {
                string sql = "SELECT * FROM MyLib_Favorite WHERE ID=" + this.l_ID;
                reader = SqlHelper.ExecuteReader(Globals.SiteInfo.dbConnection, CommandType.Text, sql);
                if (reader.Read())
                {
                    // The lookup reader stays open until the finally block, so the deletes run on
                    // a second connection of their own.
                    connection = new SqlConnection(Globals.SiteInfo.dbConnection);
                    connection.Open();
                    SqlCommand command = connection.CreateCommand();
                    // Both deletes share this transaction, so either the favorite and its literal
                    // rows are all removed or none are.
                    SqlTransaction transaction = connection.BeginTransaction();
                    command.Connection = connection;
                    command.Transaction = transaction;
                    try
                    {
                        sql = "DELETE FROM [MyLib_Favorite] WHERE ID=" + this.l_ID;
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                        sql = "DELETE FROM [MyLib_FavoriteLiteral] WHERE FavoriteID=" + this.l_ID;
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        this.l_ErrorInfo = ex.Message;
                        ErrorProcessor.sfWriteErrorLog(ex, "");
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
                result = false;
            }
            finally
            {
                // Both objects are null-checked because an exception can occur before either one
                // is created.
                if (connection != null) connection.Close();
                if (reader != null) reader.Close();
            }
            return result;
        }

        public Favorite()
        {
            this.l_ID = 0;
            this.l_Title = "";
            this.l_Memo = "";
            this.l_UserID = 0;
            this.l_Open = false;
            this.l_ParentID = 0;
            this.l_HasChild = false;
            this.l_ErrorInfo = "";
        }

        /// <summary>
        /// If no row has this ID, the fields keep their defaults (0, false, null strings) and ID
        /// stays 0, so callers can test ID to see whether the load worked. A DBNull in any cast
        /// column throws, which leaves the fields read so far set and puts the message in
        /// ErrorInfo.
        /// </summary>
        public Favorite(int ID)
        {
            SqlDataReader reader = null;
            try
            {
                string sql = "SELECT * FROM MyLib_Favorite WHERE ID=" + ID;
                reader = SqlHelper.ExecuteReader(Globals.SiteInfo.dbConnection, CommandType.Text, sql);
                if (reader.Read())
                {
                    this.l_ID = ID;
                    this.l_Title = (string) reader["Title"];
                    this.l_Memo = (string) reader["Memo"];
                    this.l_UserID = (int) reader["UserID"];
                    this.l_Open = (bool) reader["Open"];
                    this.l_ParentID = (int) reader["ParentID"];
                    // HasChild is true when at least one favorite names this one as its ParentID;
                    // only the first such row is read.
                    sql = "SELECT * FROM MyLib_Favorite WHERE ParentID=" + ID;
                    SqlDataReader childReader = SqlHelper.ExecuteReader(Globals.SiteInfo.dbConnection, CommandType.Text, sql);
                    this.l_HasChild = childReader.Read();
                    childReader.Close();
                    this.l_ErrorInfo = "";
                }
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            finally
            {
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// Returns true only when the row was written. For a new object the insert and the update
        /// are separate statements, so if the second step fails, a row holding only the title
        /// remains and l_ID already points at it; the next call then updates that row.
        /// </summary>
        public bool Update()
        {
            bool result = false;
            try
            {
                string sql;
                SqlDataReader reader;
                if (this.l_ID == 0)
                {
                    // The identity value read back becomes the object's ID, and this is the only
                    // place the ID is assigned besides the loading constructor.
                    sql = "INSERT INTO MyLib_Favorite(Title) VALUES(" + StrHelper.sfGetSqlString(this.l_Title) + ");SELECT CAST(@@IDENTITY AS int) AS ID";
                    reader = SqlHelper.ExecuteReader(Globals.SiteInfo.dbConnection, CommandType.Text, sql);
                    reader.Read();
                    this.l_ID = (int) reader[0];
                    reader.Close();
                }
                sql = "SELECT * FROM MyLib_Favorite WHERE ID=" + this.l_ID;
                SqlDataAdapter adapter = new SqlDataAdapter(sql, Globals.SiteInfo.dbConnection);
                // The command builder derives the UPDATE from this SELECT. The brackets quote
                // column names that are also SQL keywords, such as Open.
                SqlCommandBuilder builder = new SqlCommandBuilder(adapter) {
                    QuotePrefix = "[",
                    QuoteSuffix = "]"
                };
                DataTable dataTable = new DataTable();
                adapter.Fill(dataTable);
                // Throws when no row has l_ID; the method then returns false and the message goes
                // to ErrorInfo.
                dataTable.Rows[0]["Title"] = this.l_Title;
                dataTable.Rows[0]["Open"] = this.l_Open;
                dataTable.Rows[0]["Memo"] = this.l_Memo;
                dataTable.Rows[0]["UserID"] = this.l_UserID;
                dataTable.Rows[0]["ParentID"] = this.l_ParentID;
                adapter.Update(dataTable);
                result = true;
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        public string ErrorInfo =>
            this.l_ErrorInfo;

        public bool HasChild =>
            this.l_HasChild;

        public int ID =>
            this.l_ID;

        public string Memo
        {
            get => 
                this.l_Memo;
            set => 
                this.l_Memo = value;
        }

        public bool Open
        {
            get => 
                this.l_Open;
            set => 
                this.l_Open = value;
        }

        public int ParentID
        {
            get => 
                this.l_ParentID;
            set => 
                this.l_ParentID = value;
        }

        public string Title
        {
            get => 
                this.l_Title;
            set => 
                this.l_Title = value;
        }

        public int UserID
        {
            get => 
                this.l_UserID;
            set => 
                this.l_UserID = value;
        }
    }
}
