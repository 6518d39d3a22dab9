using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using CoreEx.Entity;
using DistributedFramework;
using CalvaZa.Common;
using CalvaZa.Lingo;

namespace CalvaZa.Lingo
{
	/// <summary>
	/// 分布式服务器
	/// </summary>
	public class DistributedServer
	{
		#region 属性
		private int l_ID;
		private Dictionary<string, TableInfo> l_Tables;
		private string l_MachineName;
		private int l_Port;
		private string l_ObName;
		/// <summary>
		/// ID号
		/// </summary>
		public int ID
		{
			get { return this.l_ID; }
		}
		/// <summary>
		/// 表信息集合
		/// </summary>
		public Dictionary<string, TableInfo> Tables
		{
			get
			{
				return l_Tables;
			}
			set
			{
				l_Tables = value;
			}
		}
		/// <summary>
		/// 机器名
		/// </summary>
		public string MachineName
		{
			get
			{
				return l_MachineName;
			}
			set
			{
				l_MachineName = value;
			}
		}
		/// <summary>
		/// 端口号
		/// </summary>
		public int Port
		{
			get
			{
				return l_Port;
			}
			set
			{
				l_Port = value;
			}
		}
		/// <summary>
		/// 对象名
		/// </summary>
		public string ObName
		{
			get
			{
				return l_ObName;
			}
			set
			{
				l_ObName = value;
			}
		}
		#endregion

		#region 方法
		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="ID">ID号</param>
		/// <param name="connectionString">连接字符串</param>
		public DistributedServer(int ID, string connectionString)
		{
			SqlDataReader reader = null;
			try
			{
				// ID is an int, so concatenating it into the SQL text cannot inject quotes.
				string sql = "SELECT * FROM EasySite2.dbo.Lingo_Servers WHERE ID=" + ID;
				reader = SqlHelper.ExecuteReader(connectionString, CommandType.Text, sql);

				// When no row matches, the fields fall back to ID 0, an empty machine and object
				// name, and port 8000.
				if (reader.Read())
				{
					l_ID = (int)reader["ID"];
					l_MachineName = (string)reader["MachineName"];
					l_Port = (int)reader["Port"];
					l_ObName = (string)reader["ObName"];
					l_Tables = new Dictionary<string, TableInfo>();
				}
				else
				{
					l_ID = 0;
					l_MachineName = "";
					l_Port = 8000;
					l_ObName = "";
					l_Tables = new Dictionary<string, TableInfo>();
				}
			}
			catch(Exception ex)
			{
				// On a query failure the exception is logged and, as when no row matches, the machine
				// name is empty and the table set is empty.
				CalvaZa.Common.ErrorProcessor.sfWriteErrorLog(ex,"");
				l_MachineName = "";
				l_Tables = new Dictionary<string, TableInfo>();
			}
			finally
			{
				if (reader != null) reader.Close();
			}
		}
		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="i_MachineName">机器名</param>
		/// <param name="i_Port">端口号</param>
		/// <param name="i_ObName">对象名</param>
		public DistributedServer(string i_MachineName, int i_Port, string i_ObName)
		{
			l_ID = 0;
			l_MachineName = i_MachineName;
			l_Port = i_Port;
			l_ObName = i_ObName;
			l_Tables = new Dictionary<string, TableInfo>();
		}
		/// <summary>
		/// 重新加载表
		/// </summary>
		public void ReloadTables()
		{
			try
			{
				// Activator.GetObject only builds a proxy; the first remote call is what actually
				// contacts the server.
				IComputeUnit server = (IComputeUnit)Activator.GetObject(typeof(IComputeUnit), this.GetURL());
				List<TableInfo> tables = server.GetTableInfos();
				// A null result keeps the previous table set, while any list, even an empty one,
				// replaces it.
				if(tables != null)
				{
					l_Tables = new Dictionary<string, TableInfo>();
					foreach(TableInfo table in tables)
					{
						// When the server reports duplicate names, the first table with that name
						// wins.
						if(!l_Tables.ContainsKey(table.Name))
						{
							l_Tables.Add(table.Name, table);
						}
					}
				}
			}
			catch(Exception ex)
			{
				CalvaZa.Common.ErrorProcessor.sfWriteErrorLog(ex,"");
			}
		}
		/// <summary>
		/// 增加表
		/// </summary>
		/// <param name="table">表信息</param>
		public void AddTable(TableInfo table)
		{
			// The remote call runs first, so if it throws, the local dictionary is left unchanged.
			IComputeUnit server = (IComputeUnit)Activator.GetObject(typeof(IComputeUnit), this.GetURL());
			server.CreateTable(table);
			if(!l_Tables.ContainsKey(table.Name))
			{
				l_Tables.Add(table.Name, table);
			}
		}
		/// <summary>
		/// 增加表
		/// </summary>
		/// <param name="o">表信息</param>
		public void _addTable(object o)
		{

		}
		/// <summary>
		/// 删除表
		/// </summary>
		/// <param name="table">表信息</param>
		public void DeleteTable(TableInfo table)
		{
			// The table is dropped on the server before the local entry is removed, so a failed
			// remote call keeps the local view intact.
			IComputeUnit server = (IComputeUnit)Activator.GetObject(typeof(IComputeUnit), this.GetURL());
			server.DropTable(table);
			if(l_Tables.ContainsKey(table.Name))
			{
				l_Tables.Remove(table.Name);
			}
		}
		/// <summary>
		/// 获得编目远程服务
		/// </summary>
		/// <returns>分布服务</returns>
		public IComputeUnit GetDistributedServer()
		{
			return (IComputeUnit)Activator.GetObject(typeof(IComputeUnit), this.GetURL());
		}
		/// <summary>
		/// 获得编目访问URL
		/// </summary>
		/// <returns>访问URL</returns>
		public string GetURL()
		{
			return string.Format("tcp://{0}:{1}/{2}", l_MachineName, l_Port, l_ObName);
		}
		#endregion
	}
}
