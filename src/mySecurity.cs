/*
 * Maps a security-level string to its code, 0 to 4, and to its canonical name by looking the
 * string up among each level's name and aliases.
 */
using System;

namespace CalvaZa
{
    /// <summary>
    /// 密级：与数据桥导入时写入的 SYS_Security_Level 取值相同（公开 0 … 绝密 4）
    /// </summary>
    public sealed class mySecurity
    {
        /// <summary>
        /// 每个密级的名称及其别名，下标即密级代码
        /// </summary>
        private static readonly string[][] l_Levels =
        {
            new string[] { "公开", "gk", "" },
            new string[] { "内部", "军内", "nb" },
            new string[] { "秘密", "mm" },
            new string[] { "机密", "jm" },
            new string[] { "绝密", "juem" }
        };

        /// <summary>
        /// 密级字符串对应的密级代码，无法识别的按公开处理
        /// </summary>
        public static int GetSecurityLevelCode(string stringMJ)
        {
            // Levels are tried from lowest to highest, and the first row that holds the lowered
            // input wins; for example, JM lowers to jm, which is found in row 3, so 3 is returned.
            // A null argument throws on ToLower.
            for (int i = 0; i < l_Levels.Length; i++)
            {
                if (Array.IndexOf(l_Levels[i], stringMJ.ToLower()) >= 0)
                {
                    return i;
                }
            }
            // Any string not found in a row falls back to code 0.
            return 0;
        }

        /// <summary>
        /// 密级字符串对应的密级名称
        /// </summary>
        public static string GetSecurityLevelName(string stringMJ)
        {
            // Element 0 of each row is the canonical name, so an alias or an unknown string still
            // yields that name.
            return l_Levels[GetSecurityLevelCode(stringMJ)][0];
        }
    }
}
