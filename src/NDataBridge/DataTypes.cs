namespace CalvaZa.NDataBridge
{
    /// <summary>
    /// 数据源类型，即 DataBridge.Source_DataType 的取值
    /// </summary>
    public enum DataBaseType
    {
        MsSqlServer = 0,
        Odbc = 1,
        OracleDb = 2,
        Kbase = 3,
        NotesDb = 4,
        TrsWcm = 5,
        CgrsDb = 7
    }

    /// <summary>
    /// 数据交换的源类型
    /// </summary>
    public sealed class ExchangeDataType
    {
        public const int DT_MDLSQLSERVER = (int)DataBaseType.MsSqlServer;
        /// <summary>
        /// XML 文件，没有对象文件路径可解析
        /// </summary>
        public const int DT_XML = 6;
    }

    /// <summary>
    /// 字段的统一数据类型，即 LingoFieldInfo.UniDataType 的取值
    /// </summary>
    public enum SQLFieldDataType
    {
        SQL_Char = 1,
        SQL_Number = 2,
        SQL_Double = 3,
        SQL_Date = 4,
        SQL_Text = 5
    }

    /// <summary>
    /// 字段的统一索引类型，即 LingoFieldInfo.UniIndexType 的取值
    /// </summary>
    public enum SQLIndexType
    {
        Normal = 1,
        FullText = 2
    }
}

namespace CalvaZa.NGlobalDataType
{
    /// <summary>
    /// 全局类型代码
    /// </summary>
    public sealed class VarType
    {
        /// <summary>
        /// 数据源类型
        /// </summary>
        public sealed class eum_SourceDataType
        {
            public const int dtKBASE = (int)NDataBridge.DataBaseType.Kbase;
            /// <summary>
            /// Access 97 数据库文件，没有对象文件路径可解析
            /// </summary>
            public const int dtMSACCESS_97_MDB = 8;
        }
    }
}
