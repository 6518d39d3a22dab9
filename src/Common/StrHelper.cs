/*
 * Builds quoted SQL string constants and reads record fields as text. For example, O'Neil becomes
 * 'O''Neil', null becomes '', and a DateTime is first formatted as yyyy-MM-dd HH:mm:ss and then
 * quoted the same way.
 */
using System;
using System.Data;

namespace CalvaZa.Common
{
    /// <summary>
    /// 字符串辅助类：生成SQL字符串常量，读取字段值
    /// </summary>
    public sealed class StrHelper
    {
        /// <summary>
        /// 返回带单引号的SQL字符串常量，其中的单引号加倍
        /// </summary>
        public static string sfGetSqlString(string strValue)
        {
            return "'" + (strValue ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// 返回日期时间的SQL字符串常量
        /// </summary>
        public static string sfGetSqlString(DateTime dtmValue)
        {
            return sfGetSqlString(dtmValue.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// 以文本形式返回指定字段的值，空值返回空串
        /// </summary>
        public static string sfGetFieldValue(IDataRecord reader, string strFieldName)
        {
            object value = reader[strFieldName];
            // A DBNull field returns the same empty string as an empty value, so callers cannot
            // tell the two apart.
            return Convert.IsDBNull(value) ? "" : value.ToString();
        }
    }
}
