/*
 * Defines integer codes for field data types and index types, tied to the NDataBridge enums so
 * that both sets hold the same values. For example, UT_TEXT is 1, UT_NUMERIC is 2 and UT_DATETIME
 * is 4.
 */
using CalvaZa.NDataBridge;

namespace CalvaZa.Lingo
{
    /// <summary>
    /// 字段统一数据类型，取值与 SQLFieldDataType 一致
    /// </summary>
    public sealed class UNIFIELDTYPE
    {
        public const int UT_OTHER = 0;
        public const int UT_TEXT = (int)SQLFieldDataType.SQL_Char;
        public const int UT_NUMERIC = (int)SQLFieldDataType.SQL_Number;
        public const int UT_DATETIME = (int)SQLFieldDataType.SQL_Date;
        /// <summary>
        /// 6 lies outside SQLFieldDataType, whose members run from 1 to 5.
        /// </summary>
        public const int UT_BOOLEAN = 6;
    }

    /// <summary>
    /// 字段统一索引类型，取值与 SQLIndexType 一致
    /// </summary>
    public sealed class UNIINDEXTYPE
    {
        public const int UX_NO = 0;
        public const int UX_NORMAL = (int)SQLIndexType.Normal;
        public const int UX_FULLTEXT = (int)SQLIndexType.FullText;
        /// <summary>
        /// 3 is not a member of SQLIndexType, whose members are 1 and 2.
        /// </summary>
        public const int UX_NORMALFULLTEXT = 3;
    }
}
