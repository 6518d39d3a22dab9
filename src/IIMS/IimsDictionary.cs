/*
 * Builds four lookup tables when an instance is constructed and exposes them through read-only
 * properties. Literature type, literature table and barcode state are fixed in code, while
 * positions are read from the Cir_Lib_Pos table through SqlHelper using
 * SiteInfo.iimsConnectString, so constructing an instance runs a database query. LiteratureType
 * and LiteratureTable share the keys -1 and -2.
 */
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Collections.Generic;

 

using CalvaZa.Common;
using CalvaZa.Globals;

namespace CalvaZa.IIMS
{
    /// <summary>
    /// 用于存储Iims系统的字典库。
    /// </summary>
    public class IimsDictionary
    {
        #region 成员变量定义

        /// <summary>
        /// 文献类型字典
        /// </summary>
        private Dictionary<int, string> l_LiteratureType; //store the literature type

        /// <summary>
        /// 文献表名字典
        /// </summary>
        private Dictionary<int, string> l_LiteratureTable; //store the literature table name

        /// <summary>
        /// 位置字典
        /// </summary>
        private Dictionary<string, string> l_LiteraturePosition;

        /// <summary>
        /// 条码状态字典
        /// </summary>
        private Dictionary<int, string> l_CodebarState; //store the codebar state

        #endregion

        #region 访问属性定义

        /// <summary>
        /// 文献类型
        /// </summary>
        public Dictionary<int, string> LiteratureType
        {
            // Returns the field itself rather than a copy, so entries a caller adds or removes are
            // seen by every other user of this instance.
            get { return l_LiteratureType; }
        }

        /// <summary>
        /// 文献表名
        /// </summary>
        public Dictionary<int, string> LiteratureTable
        {
            get { return l_LiteratureTable; }
        }

        /// <summary>
        /// 条码状态
        /// </summary>
        public Dictionary<int, string> CodebarState
        {
            get { return l_CodebarState; }
        }

        /// <summary>
        /// 位置属性
        /// </summary>
        public Dictionary<string, string> LiteraturePosition
        {
            get { return l_LiteraturePosition; }
        }

        #endregion

        /// <summary>
        /// 构造函数，用于对本库中关键内容初始化化。
        /// </summary>
        public IimsDictionary()
        {
            // Each builder creates its own dictionary, so all four properties are non-null once
            // the constructor returns; only the position builder depends on the database.
            execBuildDic4LiteratureType();
            execBuildDic4LiteratureTable();
            execBuildDic4LiteraturePostion();
            execBuildDic4CodebarState();
        }


        /// <summary>
        /// 本函数用于对文献类型进行初始化
        /// </summary>
        private void execBuildDic4LiteratureType()
        {
            l_LiteratureType = new Dictionary<int, string>();
            // Keys are negative and match those in LiteratureTable, so one type key yields both a
            // display name (-1 book, -2 periodical) and a table name.
            l_LiteratureType.Add(-1, "图书");
            l_LiteratureType.Add(-2, "期刊");
        }

        /// <summary>
        /// 本函数用于对文献表名进行初始化
        /// </summary>
        private void execBuildDic4LiteratureTable()
        {
            l_LiteratureTable = new Dictionary<int, string>();
            // Kept in step with LiteratureType: for example, key -2 gives "期刊" there and
            // "Bib_Sc_Periodical" here.
            l_LiteratureTable.Add(-1, "Bib_Sc_Book");
            l_LiteratureTable.Add(-2, "Bib_Sc_Periodical");
           
        }

        /// <summary>
        /// 本函数用于对条码状态的初始化
        /// </summary>
        private void execBuildDic4CodebarState()
        {
            l_CodebarState = new Dictionary<int, string>();
            // Codes run from 0 to 9 with no gaps; reading any other code through the indexer
            // throws KeyNotFoundException, so use TryGetValue for unchecked input.
            l_CodebarState.Add(0, "在编");
            l_CodebarState.Add(1, "送典");
            l_CodebarState.Add(2, "验收完毕但尚未分配");
            l_CodebarState.Add(3, "可借阅");
            l_CodebarState.Add(4, "借出");
            l_CodebarState.Add(5, "修补中");
            l_CodebarState.Add(6, "剔旧");
            l_CodebarState.Add(7, "遗失");
            l_CodebarState.Add(8, "收藏");
            l_CodebarState.Add(9, "可阅览");
        }
        /// <summary>
        /// 本函数用于对位置属性进行初始化
        /// </summary>
        private void execBuildDic4LiteraturePostion()
        {
            l_LiteraturePosition = new Dictionary<string, string>();
            // All rows are read, but only the libcode and libname columns are used.
            string sql = "select * from Cir_Lib_Pos";
           
            SqlDataReader reader = SqlHelper.ExecuteReader(SiteInfo.iimsConnectString,
                                                       CommandType.Text, 
                                                       sql);

            while (reader.Read())
            {
                // If libcode repeats, the first row read is kept and later rows are skipped,
                // because Add would throw on a duplicate key.
                if (!l_LiteraturePosition.ContainsKey(reader["libcode"].ToString()))
                {
                    l_LiteraturePosition.Add(reader["libcode"].ToString(),
                                             reader["libname"].ToString());
                }
            }
            reader.Close();
        }
    }
}
