/*
 * Maps one row of MyLib_FavoriteLiteral, a saved record that belongs to a user and a favorite
 * folder, to an editable object. It can be loaded by its own ID or looked up by project,
 * identifier value and user, and then saved with Update or removed with Delete. Update creates a
 * placeholder row when ID is 0 and then overwrites all columns through a data adapter. As in
 * Favorite, errors are caught, logged and stored in ErrorInfo instead of being thrown.
 */
namespace CalvaZa.MyLib
{
    using CalvaZa;
    using CalvaZa.Common;
    using System;
    using System.Data;
    using System.Data.SqlClient;

    public class FavoriteLiteral
    {
        private string l_Content;
        private string l_ErrorInfo;
        private int l_FavoriteID;
        private string l_FulltextLink;
        private string l_IdentifierField;
        private string l_IdentifierValue;
        private int l_ID;
        private int l_ProjectID;
        private string l_ProjectType;
        private string l_Title;
        private int l_UserID;

        /// <summary>
        /// Deletes by ID without checking how many rows matched, so a missing row or an ID of 0
        /// still returns true. Only an exception gives false.
        /// </summary>
        public bool Delete()
        {
            bool result;
            try
            {
                string sql = "DELETE FROM MyLib_FavoriteLiteral WHERE ID=" + this.l_ID;
                SqlHelper.ExecuteNonQuery(Globals.SiteInfo.dbConnection, CommandType.Text, sql);
                result = true;
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// ErrorInfo is not set here and stays null until a method assigns it.
        /// </summary>
        public FavoriteLiteral()
        {
            this.l_ID = 0;
            this.l_UserID = 0;
            this.l_ProjectID = 0;
            this.l_ProjectType = "";
            this.l_IdentifierField = "";
            this.l_IdentifierValue = "";
            this.l_FavoriteID = 0;
            this.l_Title = "";
            this.l_Content = "";
            this.l_FulltextLink = "";
        }

        /// <summary>
        /// Every field is reset before the lookup, so a pID of 0 or less gives a blank object with
        /// ID 0 and runs no query. A missing row sets the fixed read-failure message in ErrorInfo.
        /// A DBNull in any cast column throws, and the fields read up to that point keep their
        /// values.
        /// </summary>
        public FavoriteLiteral(int pID)
        {
            SqlDataReader reader = null;
            try
            {
                this.l_ID = 0;
                this.l_UserID = 0;
                this.l_ProjectID = 0;
                this.l_ProjectType = "";
                this.l_IdentifierField = "";
                this.l_IdentifierValue = "";
                this.l_FavoriteID = 0;
                this.l_Title = "";
                this.l_Content = "";
                this.l_FulltextLink = "";
                if (pID > 0)
                {
                    string sql = "SELECT * FROM MyLib_FavoriteLiteral WHERE ID=" + pID;
                    reader = SqlHelper.ExecuteReader(Globals.SiteInfo.dbConnection, CommandType.Text, sql);
                    if (reader.Read())
                    {
                        this.l_ID = pID;
                        this.l_UserID = (int) reader["UserID"];
                        this.l_ProjectID = (int) reader["ProjectID"];
                        this.l_ProjectType = (string) reader["ProjectType"];
                        this.l_IdentifierField = (string) reader["IdentifierField"];
                        this.l_IdentifierValue = (string) reader["IdentifierValue"];
                        this.l_FavoriteID = (int) reader["FavoriteID"];
                        this.l_Title = (string) reader["Title"];
                        this.l_Content = (string) reader["Content"];
                        this.l_FulltextLink = (string) reader["FulltextLink"];
                    }
                    else
                    {
                        this.l_ErrorInfo = "读取收藏文献详细信息失败！";
                    }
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
        /// Finds the literal that a user saved for one identifier in one project, so callers can
        /// test whether it is already stored: ID is 0 when no row matches. If several rows match,
        /// only the first one is read. Unlike the ID constructor, a miss leaves ErrorInfo null.
        /// </summary>
        public FavoriteLiteral(int pProjectID, string pIdentifierValue, int pUserID)
        {
            SqlDataReader reader = null;
            try
            {
                string sql = "SELECT * FROM MyLib_FavoriteLiteral WHERE ProjectID=" + pProjectID + " AND IdentifierValue=" + StrHelper.sfGetSqlString(pIdentifierValue) + " AND UserID=" + pUserID;
                reader = SqlHelper.ExecuteReader(Globals.SiteInfo.dbConnection, CommandType.Text, sql);
                if (reader.Read())
                {
                    this.l_ID = (int) reader["ID"];
                    this.l_UserID = (int) reader["UserID"];
                    this.l_ProjectID = (int) reader["ProjectID"];
                    this.l_ProjectType = (string) reader["ProjectType"];
                    this.l_IdentifierField = (string) reader["IdentifierField"];
                    this.l_IdentifierValue = (string) reader["IdentifierValue"];
                    this.l_FavoriteID = (int) reader["FavoriteID"];
                    this.l_Title = (string) reader["Title"];
                    this.l_Content = (string) reader["Content"];
                    this.l_FulltextLink = (string) reader["FulltextLink"];
                }
                else
                {
                    // Defaults are assigned here explicitly because this constructor does not
                    // reset the fields before the query, as the ID constructor does.
                    this.l_ID = 0;
                    this.l_UserID = 0;
                    this.l_ProjectID = 0;
                    this.l_ProjectType = "";
                    this.l_IdentifierField = "";
                    this.l_IdentifierValue = "";
                    this.l_FavoriteID = 0;
                    this.l_Title = "";
                    this.l_Content = "";
                    this.l_FulltextLink = "";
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
        /// Example: a new object with l_ID 0 first gets a placeholder row; if the identity comes
        /// back as 57, l_ID becomes 57, and the fill and update then overwrite row 57 with every
        /// field, including the real UserID.
        /// </summary>
        public bool Update()
        {
            bool result;
            try
            {
                string sql;
                SqlDataReader reader;
                if (this.l_ID == 0)
                {
                    // The placeholder UserID is overwritten below in the same call unless a later
                    // step throws. In that case the row keeps the placeholder and l_ID still
                    // points at it, so the next Update call goes straight to the update step.
                    sql = "INSERT INTO MyLib_FavoriteLiteral(UserID) VALUES(1); SELECT CAST(@@IDENTITY AS int)";
                    reader = SqlHelper.ExecuteReader(Globals.SiteInfo.dbConnection, CommandType.Text, sql);
                    reader.Read();
                    this.l_ID = (int) reader[0];
                    reader.Close();
                }
                sql = "SELECT * FROM MyLib_FavoriteLiteral WHERE ID=" + this.l_ID;
                SqlDataAdapter adapter = new SqlDataAdapter(sql, Globals.SiteInfo.dbConnection);
                // The builder generates the UPDATE from the SELECT above. The brackets quote
                // column names for the generated statement.
                SqlCommandBuilder builder = new SqlCommandBuilder(adapter) {
                    QuotePrefix = "[",
                    QuoteSuffix = "]"
                };
                DataTable dataTable = new DataTable();
                adapter.Fill(dataTable);
                // Rows[0] throws when no row has l_ID; Update then returns false and the message
                // is in ErrorInfo.
                dataTable.Rows[0]["UserID"] = this.l_UserID;
                dataTable.Rows[0]["ProjectID"] = this.l_ProjectID;
                dataTable.Rows[0]["ProjectType"] = this.l_ProjectType;
                dataTable.Rows[0]["IdentifierField"] = this.l_IdentifierField;
                dataTable.Rows[0]["IdentifierValue"] = this.l_IdentifierValue;
                dataTable.Rows[0]["FavoriteID"] = this.l_FavoriteID;
                dataTable.Rows[0]["Title"] = this.l_Title;
                dataTable.Rows[0]["Content"] = this.l_Content;
                dataTable.Rows[0]["FulltextLink"] = this.l_FulltextLink;
                // The assignments above mark the single row as modified, so this sends one UPDATE
                // for it.
                adapter.Update(dataTable);
                result = true;
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
                result = false;
            }
            return result;
        }

        public string Content
        {
            get => 
                this.l_Content;
            set => 
                this.l_Content = value;
        }

        /// <summary>
        /// Holds the last failure message. A later successful call does not clear it.
        /// </summary>
        public string ErrorInfo =>
            this.l_ErrorInfo;

        /// <summary>
        /// Links this literal to a MyLib_Favorite row; Favorite.Delete removes literals by this
        /// column.
        /// </summary>
        public int FavoriteID
        {
            get => 
                this.l_FavoriteID;
            set => 
                this.l_FavoriteID = value;
        }

        public string FulltextLink
        {
            get => 
                this.l_FulltextLink;
            set => 
                this.l_FulltextLink = value;
        }

        public string IdentifierField
        {
            get => 
                this.l_IdentifierField;
            set => 
                this.l_IdentifierField = value;
        }

        public string IdentifierValue
        {
            get => 
                this.l_IdentifierValue;
            set => 
                this.l_IdentifierValue = value;
        }

        /// <summary>
        /// Set only by the constructors and by the insert in Update.
        /// </summary>
        public int ID =>
            this.l_ID;

        public int ProjectID
        {
            get => 
                this.l_ProjectID;
            set => 
                this.l_ProjectID = value;
        }

        public string ProjectType
        {
            get => 
                this.l_ProjectType;
            set => 
                this.l_ProjectType = value;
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
