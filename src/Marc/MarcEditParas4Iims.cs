/*
 * Holds the table names, record identifiers, command strings and MARC editing state for an editor
 * session as public, writable fields. The constructor's one flag picks a book or periodical set of
 * four table names together with a matching negative base ID. It then sets every string field it
 * touches to empty and gives the counters fixed starting values.
 */
namespace CalvaZa.Marc
{
    /// <summary>
    /// MARC编辑工具参数类
    /// 
    /// Description: 在MarcEdit中可能需要修改初始化参数的情况，MarcEdit既可以用作参考数据编辑，也可用作编目记录编辑。
    ///              按类别区分，MarcEdit既可以用作图书编辑，也可用作期刊编辑。这些不同的用法就要求修改MarcEdit中
    ///              对数据表的访问。这个类就是用来实现它们的。该类用对MarcEdit在初始化时所需的参数按类型进行了分组，
    ///              并限制了不同参数的读写权限。以使用起来安全而简单为出发点，对Book和Periodical编辑工具参数进行了
    ///              初始化。
    /// </summary>
    public class MarcEditParas4Iims
    {
        //数据表及视图名参数
        public string tableName4Marc;                   //存储MARC数据的数据表名
        public string tableName4Sc;                     //存储子目数据的数据表名
        public string tableName4RefMarc;                //存储参考数据MARC数据的数据表名
        public string tableName4RefSc;                  //存储参考数据子目数据的数据表名

        //数据标识参数
        public int recID;                               //图书记录或期刊记录ID
        public int refRecID;                            //参考数据记录ID
        public int rowID;                               //该记录在商务数据库里有可能对应的ERP记录Row_Id
        public int refBaseID;                           //图书系统标识(Book:-1;Periodical:-2)
        public int recState;                            //图书馆藏状态

        //各种命令参数
        public string sqlCmd;                           //要执行SQL语句
        public string command;                          //命令字符串

        //MARC数据及辅助参数
        public int childNodeCount;                      //编目记录子节点个数
        public string fieldOnEdit;                      //当前正在编辑的MARC字段
        public string subfieldOnEdit;                   //当前正在编辑的MARC子字段
        public string marcData;                         //编目记录数据
        public string marcHeader;                       //编目记录的头标数据

        /// <summary>
        /// 构造函数
        /// 该类构造时可以按系统语种区分（图书/期刊）对工具的参数进行初始化
        /// </summary>
        /// <param name="blnInit4Book">指定为图书系统语种还是期刊系统语种进行初始化[true-图书；false-期刊]</param>
        public MarcEditParas4Iims(bool blnInit4Book)
        {
            //设置相关参数
            if (blnInit4Book)
            {
                // When the flag is true, all four names end in _Book and the base ID is -1; the
                // two reference tables carry an extra Tpt segment.
                tableName4Marc = "Bib_Marc_Book";
                tableName4Sc = "Bib_Sc_Book";
                tableName4RefMarc = "Bib_Marc_Tpt_Book";
                tableName4RefSc = "Bib_Sc_Tpt_Book";
                refBaseID = -1;
            }
            else
            {
                // Otherwise the same four names end in _Periodical and the base ID becomes -2, so
                // the base ID always matches the chosen table group.
                tableName4Marc = "Bib_Marc_Periodical";
                tableName4Sc = "Bib_Sc_Periodical";
                tableName4RefMarc = "Bib_Marc_Tpt_Periodical";
                tableName4RefSc = "Bib_Sc_Tpt_Periodical";
                refBaseID = -2;
            }

            //初始化 
            sqlCmd = "";
            command = "";
            fieldOnEdit = "";
            subfieldOnEdit = "";
            marcData = "";
            marcHeader = "";
            // recID starts at -1, while rowID and childNodeCount start at 0; refRecID and recState
            // are not assigned and keep the int default of 0.
            recID = -1;
            rowID = 0;
            childNodeCount = 0;
        }
    }
}
