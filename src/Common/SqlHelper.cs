/*
 * Runs one SQL Server command per call, and each call opens its own connection from the connection
 * string it is given. All three public methods build the command through sfCreateCommand.
 * ExecuteNonQuery and ExecuteDataset are finished with their connection before they return, while
 * ExecuteReader hands the open connection to the reader it returns.
 */
using System.Data;
using System.Data.SqlClient;

namespace CalvaZa.Common
{
    /// <summary>
    /// SQL Server 数据访问辅助类
    /// </summary>
    public sealed class SqlHelper
    {
        private static SqlCommand sfCreateCommand(SqlConnection connection, CommandType commandType, string commandText)
        {
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            return command;
        }

        /// <summary>
        /// 执行命令，返回的读取器拥有自己的连接，关闭读取器即关闭连接
        /// </summary>
        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                // CloseConnection ties the connection's life to the reader, so the caller must
                // close or dispose the reader or the connection stays open.
                return sfCreateCommand(connection, commandType, commandText).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // If Open or ExecuteReader throws, no reader owns the connection yet, so it is
                // closed here; the bare throw keeps the original stack trace.
                connection.Close();
                throw;
            }
        }

        /// <summary>
        /// 执行命令，返回受影响的行数
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                return sfCreateCommand(connection, commandType, commandText).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 执行命令，返回结果数据集
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                DataSet dataSet = new DataSet();
                // The connection is never opened here because Fill opens a closed connection
                // itself and closes it again when done.
                new SqlDataAdapter(sfCreateCommand(connection, commandType, commandText)).Fill(dataSet);
                return dataSet;
            }
        }
    }
}
