/*
 * Loads one user's ID and department from MDLS_UserImported in the jxConnection database while the
 * object is constructed. The ID is sent as a parameter, and the connection, command and reader are
 * all disposed when the lookup ends.
 */
using System.Data.SqlClient;

namespace CalvaZa.Role
{
    /// <summary>
    /// 从高级认证系统导入的用户（jxConnection 数据库的 MDLS_UserImported 表）
    /// </summary>
    public class UserImported
    {
        /// <summary>
        /// 用户ID，没有该用户时为 0
        /// </summary>
        public int userID;

        /// <summary>
        /// 所属单位
        /// </summary>
        public string deptName;

        public UserImported(int id)
        {
            // These defaults stay when no row matches, so a userID of 0 marks an unknown user.
            userID = 0;
            deptName = "";
            using (SqlConnection connection = new SqlConnection(Globals.SiteInfo.jxConnection))
            using (SqlCommand command = new SqlCommand("SELECT UserID, DeptName FROM MDLS_UserImported WHERE UserID=@UserID", connection))
            {
                command.Parameters.AddWithValue("@UserID", id);
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Only the first matching row is read. The cast throws unless the column
                        // holds int, and a NULL DeptName becomes an empty string through DBNull's
                        // ToString.
                        userID = (int)reader["UserID"];
                        deptName = reader["DeptName"].ToString();
                    }
                }
            }
        }
    }
}
