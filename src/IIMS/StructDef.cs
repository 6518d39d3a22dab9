using System;

namespace CalvaZa.IIMS
{
	/// <summary>
	/// 文献
	/// </summary>
	public struct Literature
	{
		public string	BookSN;     /* 条形码 */
		public int		DatabaseID; /* 分库ID */
		public int		CataID;		/* 分类表ID */
		public string	PositionID; /* 索书号 */
		public int		State;	    /* 借阅状态 */
		/// <summary>
		/// The time is kept as a string, not a DateTime.
		/// </summary>
		public string	RegTime;	/* 入库时间 */
	}

	/// <summary>
	/// 读者操作日志结构
	/// </summary>
	public struct ReaderLogItem
	{
		/// <summary>
		/// Every field is set by the caller before the struct is passed, as C# requires for a local
		/// struct.
		/// </summary>
		public string	UserID;
		public string	Action;
		public DateTime ActionTime;	
		public string	Operator;
	}


	/// <summary>
	/// 借阅操作日志
	/// </summary>
	public struct LoanLogItem
	{
		public string	BookSN;
		public string	UserID;
		public string	Action;
		public DateTime ActionTime;
		public string	Operator;
	}


	/// <summary>
	/// 库存操作日志
	/// </summary>
	public struct StowLogItem
	{
		public string	BookSN;
		public string	Memo;
		public string	Action;
		public DateTime ActionTime;
		public string	Operator;
	}


	/// <summary>
	/// 罚金操作日志
	/// </summary>
	public struct FineLogItem
	{
		public string	UserID;
		public string	Reason;
		public DateTime FTime;
		/// <summary>
		/// Fines are positive and payments negative, as Fine and Payoff write them.
		/// </summary>
		public double	FMoney;
		public string	Operator;
	}
}
