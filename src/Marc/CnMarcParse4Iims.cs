/*
 * Moves bibliographic records between MARC storage and catalogue tables in SQL Server, and derives
 * Dublin Core, keyword and index data from them. The instance holds a connection string, an
 * institution code and the path of a Marc-Dc mapping file. The inherited DataInMarc and DataInXml
 * carry the record being worked on from one call to the next. The two sync methods load a row,
 * convert it with the generator methods, which read DataInXml by regular expression, and write the
 * results back through SqlDataAdapter with SqlCommandBuilder. Most methods catch exceptions and
 * return a default value, usually after logging.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using CalvaZa.Common;
using Microsoft.VisualBasic;
namespace CalvaZa.Marc
{
    public class CnMarcParse4Iims : CnMarcParser
    {
        #region 常量表
        private const string tableName_BookNumber = "Bib_BookNumber";  //图书号表名称
        private const string tableName_WorkLog = "Bib_Work_Log";  //记录元数据插入者的表
        private const string tableName_Journal_Marc = "Bib_Marc_Periodical";  		//当前数据库中期刊，marc数据所在表名称
        private const string tableName_Journal_Sc = "Bib_Sc_Periodical";  		//当前数据库中期刊，简目数据所在表名称
        private const string tableName_Book_Marc = "Bib_Marc_book";  		//图书记录表名称
        private const string tableName_Book_Sc = "Bib_Sc_Book";  		//图书简目数据所在表名称
        
        /// <summary>
        /// Splitting on ';' gives the fifteen Dublin Core element names, which seed the DC
        /// dictionary with empty values. A dc-element attribute in the mapping file must name one
        /// of these, in any letter case since StringDictionary ignores case. Reading a missing key
        /// yields null, and the later Length check then throws, which ends
        /// sfGenerateDcDictionaryFromMarc with a null result.
        /// </summary>
        private const string STRING_DC_ELEMENT = "title;creator;subject;description;publisher;contributor;" + "date;type;format;identifier;source;language;relation;coverage;rights";
        #endregion
        //===================================
        //变量定义
        //===================================
        private string l_Marc2Dc_Location; //内部的Marc-Dc转换XML文件的绝对路径
        /// <summary>
        /// Connection string for every query here. SqlHelper calls receive it directly, and the two
        /// sync methods open their own SqlConnection with it.
        /// </summary>
        private string l_SqlConnection;	//使用Sql查询简编数据的数据缓冲连接字符串
        /// <summary>
        /// First part of the 001 identifier that sfGetRecordIdentifier builds for records that have
        /// no stored MARC yet.
        /// </summary>
        private string l_InstitutionCode;//使用的(作为唯一标识的)机构代码

        //================
        //错误信息常量
        //================
        private const string Error_Invalid_Marc2Dc_XmlFile = "文件<Marc-Dc.xml>位置无效";
        /// <summary>
        /// Put into ErrorInfo by the two MARC generators when no catalogue row exists for the item;
        /// they then return an empty string.
        /// </summary>
        private const string Error_NoScRecord4Trsnalate = "无可供转换的简目数据";
        /// <summary>
        /// Message raised by the sync methods when the MARC table has no row for the requested
        /// item.
        /// </summary>
        private const string Error_NoMarcRecord4Trsnalate = "无可供转换的简目数据";
        /// <summary>
        /// Raised when a generator returns null or an empty MARC string. The raise lands in the
        /// sync method's catch, with the status code set just before it.
        /// </summary>
        private const string Error_Fail2Translate = "数据转换失败";

        //===================================
        //属性
        //===================================
        public string Marc2Dc_Location
        {
            get { return l_Marc2Dc_Location; }
            set { l_Marc2Dc_Location = value; }
        }
        /// <summary>
        /// SQL Server 连接
        /// </summary>
        public string SqlConnection
        {
            get { return l_SqlConnection; }
            set { l_SqlConnection = value; }
        }
        /// <summary>
        /// 编目集中模块所在单位的馆代码
        /// </summary>
        public string InstitutionCode
        {
            get { return l_InstitutionCode; }
            set { l_InstitutionCode = value; }
        }

        //========================
        //方法：类初始化
        //========================
        public CnMarcParse4Iims(string marc2Dc_Location, string sqlConnection,
            string institutionCode)
        {
            // Values are stored as given, with no checks. An empty or wrong path or connection
            // string shows up only when a method loads the mapping file or opens a connection; it
            // is then logged and turned into that method's failure value.
            l_Marc2Dc_Location = marc2Dc_Location;
            l_SqlConnection = sqlConnection;
            l_InstitutionCode = institutionCode;
        }
        /// <summary>
        /// 根据图书记录编号获得指定marc记录
        /// </summary>
        /// <param name="intItemID"></param>
        /// <returns></returns>
        public string sfReadMarcData(int intItemID, string tableName4Marc)
        {
            // Stays empty when the query finds no row, when MarcData is DBNull (whose ToString is
            // empty), or when anything throws, since the catch below discards the exception
            // without logging. Callers cannot tell these cases apart.
            string result = "";
            try
            {
                // tableName4Marc is pasted into the statement as the table name and intItemID as a
                // number; only the first column of the first row is read.
                SqlDataReader reader = SqlHelper.ExecuteReader(l_SqlConnection, CommandType.Text, "SELECT MarcData FROM " + tableName4Marc + " WHERE ItemID=" + intItemID);
                if (reader.Read())
                {
                    result = reader[0].ToString();
                }
                reader.Close();
            }
            catch { }
            return result;
        }
        /// <summary>
        /// 把编目工作者得地区代码插入到中间数据库中
        /// </summary>
        /// <param name="intItemID">图书记录编号</param>
        /// <param name="intBaseID">地区代码</param>
        /// <param name="strOperator">操作者代码</param>
        /// <returns>执行成功返回True,否则返回False</returns>
        public bool sfExecInsertWorkLog(int intItemID, int intBaseID, string strOperator)
        {
            bool result = false;
            try
            {
                // Builds one batch of two statements. The INSERT runs only when no Bib_Work_Log
                // row has the same ItemID and BaseID, so repeating a call adds nothing. For ItemID
                // 12 and BaseID 3 the text is "If Not Exists(SELECT * FROM Bib_Work_Log WHERE
                // ItemID=12 and BaseID=3)", then a line break and the INSERT with Values(12,3,
                // followed by the operator as formatted by StrHelper.sfGetSqlString.
                string sql = "If Not Exists(SELECT * FROM Bib_Work_Log WHERE" +
                    " ItemID=" + intItemID + " and" +
                    " BaseID=" + intBaseID + ")";
                sql += "\r\nINSERT INTO  Bib_Work_Log (ItemID,BaseID,Operator) " +
                    " Values(" + intItemID + "," + intBaseID + ",";
                sql += StrHelper.sfGetSqlString(strOperator) + ")";
                SqlHelper.ExecuteNonQuery(l_SqlConnection, CommandType.Text, sql);
                // Reached whenever the batch runs without error, so true is returned both when a
                // row was inserted and when one already existed.
                result = true;
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
        /// <summary>
        /// 解析XML形式的MARC串,从中获取关键词信息
        /// </summary>
        /// <param name="fieldCode">需要从中解析提取出关键词的字段,如：120</param>
        /// <returns></returns>
        public string sfGetKeywordsFromMarcString(string fieldCode)
        {
            // Reads DataInXml as it currently stands, so the record must already have been
            // converted into it; nothing in this method refreshes it.
            string result = "";
            try
            {
                MatchCollection FieldList;
                //==========================
                //若没有指定字段,则采用系统取词的默认字段60X
                //==========================
                if (fieldCode == "")
                {
                    // With no field code, any tag beginning with 60 qualifies, such as 600 or 606,
                    // and the lazy part runs to the first '>' so the attributes are skipped.
                    // Because a dot does not match a line feed, a field's content is matched only
                    // when its closing tag is on the same line.
                    FieldList = Regex.Matches(DataInXml, "(?<=<data-field tag='60.+?>).+?(?=</data-field>)");
                }
                else
                {
                    // The code is spliced into the pattern followed by a quote, so it must be a
                    // whole tag: "606" finds tag='606', while "60" finds nothing.
                    FieldList = Regex.Matches(DataInXml, "(?<=<data-field tag='" + fieldCode + "'.+?>).+?(?=</data-field>)");
                }
                // Starts with a space so that the membership test below, which looks for the value
                // with a space on each side, works for the first word too. Each kept word is
                // appended as space, word, space: after "history" and "art" the text is "  history
                // art ", which Trim turns into "history  art", with two spaces between words.
                string strMarcWordBuilder = " ";
                //==============
                //获取相应字段中的子段
                //==============
                foreach (Match matchItem in FieldList)
                {
                    // Takes the text after each opening subfield tag whose code is a lower-case
                    // letter, up to the next "</"; subfields with digit codes are not collected.
                    foreach (Match matchItemInfo in Regex.Matches(matchItem.Value, "(?<=[a-z]'>).+?(?=</)"))
                    {
                        // Blank values are dropped, and a value already present as a whole word is
                        // not added again, so a term repeated across fields appears once. The
                        // space padding keeps "art" from being suppressed by an earlier "artist".
                        if (matchItemInfo.Value.Trim() != "" && strMarcWordBuilder.IndexOf(" " + matchItemInfo.Value + " ") < 0)
                        {
                            strMarcWordBuilder += " " + sfRecoveryEncodingString(matchItemInfo.Value) + " ";
                        }
                    }
                }
                result = strMarcWordBuilder.Trim();
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
        /// <summary>
        /// 根据XML格式的MARC（init(string,int)装载)生成DC数据的字典
        /// </summary>
        /// <returns>返回一个StringDictionary类型的DC数据字典，所给数据无效或读源文件失败将返回Null</returns>
        public StringDictionary sfGenerateDcDictionaryFromMarc()
        {
            StringDictionary result = null;
            try
            {
                // Runs before anything reads DataInXml; the code-pair list and every field value
                // below depend on it.
                sfDataInMarc2Xml();
                XmlDocument MARC2DcXml = new XmlDocument();
                XmlElement ElementXML;
                XmlNodeList tempNodeList;
                // Slot meanings used below: 0 source field code, 1 and 2 fixed-position numbers, 3
                // target DC element, 4 scheme field, 5 sub-element label, 6 the code=value lookup
                // list. Slots are overwritten for each mapping node.
                string[] ElementList = new string[7];
                string[] dcElements;
                string value;
                StringDictionary Dc = new StringDictionary();
                //=======================================
                //先生成Dublin Core的15个元素
                //=======================================
                dcElements = STRING_DC_ELEMENT.Split(';');
                // Every one of the fifteen elements is present in the result, empty when no
                // mapping rule fills it. The empty start lets the Length tests below choose
                // between starting a value and extending it.
                for (int k = dcElements.GetLowerBound(0); k <= dcElements.GetUpperBound(0); k++)
                {
                    Dc.Add(dcElements[k], "");
                }
                //=======================================
                //根据given元素表和CodePairs检查Marc-Dc表并筛选
                //=======================================
                string ScreenCodePairs = sfGetCodePairs4FieldAndSubfield();
                // A missing or unreadable file throws here. That is not an InvalidCastException,
                // so it reaches the general catch and the method returns null.
                MARC2DcXml.Load(l_Marc2Dc_Location);//将文件Marc-Dc.xml载入到XML对象
                ElementXML = MARC2DcXml.DocumentElement;//获取Marc-Dc.xml的根节点
                // Only direct children of the root are visited, one mapping rule each. A child
                // without a code attribute makes sfFiltrateElement fail inside its own catch and
                // return false, so such nodes are skipped rather than stopping the loop.
                tempNodeList = ElementXML.ChildNodes;//获取根节点下的所有节点
                //==============================
                //遍历Marc-Dc.xml中的节点
                //==============================
                foreach (XmlNode objXmlDc2MarcNode in tempNodeList)
                {
                    //===================================
                    //筛选出有效结点 1.非注释节点 2.结点中字段不为空且在需转换结点中
                    //===================================
                    if (objXmlDc2MarcNode.NodeType != XmlNodeType.Comment && sfFiltrateElement(ScreenCodePairs, objXmlDc2MarcNode))
                    {
                        //================
                        //根据当前Marc-Dc节点生成一条Dc或拾取值
                        //================
                        ElementList[0] = sfGetNodeAttribute(objXmlDc2MarcNode, "code");
                        ElementList[1] = sfGetNodeAttribute(objXmlDc2MarcNode, "address");
                        ElementList[2] = sfGetNodeAttribute(objXmlDc2MarcNode, "length");
                        ElementList[3] = sfGetNodeAttribute(objXmlDc2MarcNode, "dc-element");
                        ElementList[4] = sfGetNodeAttribute(objXmlDc2MarcNode, "scheme");
                        ElementList[5] = sfGetNodeAttribute(objXmlDc2MarcNode, "subelement");
                        ElementList[6] = sfGetNodeAttribute(objXmlDc2MarcNode, "value-for-select");
                        // When both address and length are numeric, the rule is a coded
                        // fixed-position one. The two numbers go to
                        // sfGetComplexFieldValueFromDataInXml without separators, and the trimmed
                        // result becomes a key into value-for-select.
                        if (Information.IsNumeric(ElementList[1]) && Information.IsNumeric(ElementList[2]))
                        {
                            value = sfGetComplexFieldValueFromDataInXml(ElementList[0], "", "", int.Parse(ElementList[1]), int.Parse(ElementList[2])).Trim();
                            //================================================
                            //根据取得的固定字段值从value-for-select中选取对应的值
                            //================================================
                            value = Regex.Match(ElementList[6] + ";", "(?<=" + value + "=).+?(?=;)").Value;
                        }
                        else
                        {
                            // Other rules take the whole field, with occurrences and subfields
                            // joined by the DC field and subfield separators.
                            value = sfGetComplexFieldValueFromDataInXml(ElementList[0], CHAR_DC_FIELD_SEPARATOR, CHAR_DC_SUBFIELD_SEPARATOR, 0, 0);
                        }
                        //=================================
                        //如果scheme属性值一栏不为空
                        //=================================
                        if (ElementList[4] != "")
                        {
                            // The scheme attribute names another field. Its value, flattened to
                            // one line by sfClearDcData, is put in parentheses before the value: a
                            // scheme value "CLC" and a value "K20" give "(CLC)K20".
                            value = "(" + sfClearDcData(
                                sfGetComplexFieldValueFromDataInXml(ElementList[4], CHAR_DC_FIELD_SEPARATOR, CHAR_DC_SUBFIELD_SEPARATOR, 0, 0)) + ")" + value;
                        }
                        //================
                        //根据dc-element属性值赋给相应Dc元素一个值,值的首部为sub-element属性值
                        //================
                        if (ElementList[5] != "")
                        {
                            // With a sub-element label, new text is appended after the existing
                            // value, so labelled entries keep the mapping file's order; each is
                            // written as label, colon, space, value. A dc-element not among the
                            // fifteen names makes this lookup null, and the Length call then
                            // throws.
                            if (Dc[ElementList[3]].Length != 0)
                            {
                                Dc[ElementList[3]] = Dc[ElementList[3]] + CHAR_DC_FIELD_SEPARATOR + ElementList[5] + ": " + value;
                            }
                            else
                            {
                                Dc[ElementList[3]] = ElementList[5] + ": " + value;
                            }
                        }
                        else
                        {
                            // Unlabelled values go in front of what is already there: two rules
                            // for one element yielding "A" and then "B" leave "B", separator, "A".
                            // An empty value is still joined, leaving a separator with nothing
                            // before it.
                            if (Dc[ElementList[3]].Length != 0)
                            {
                                Dc[ElementList[3]] = value + CHAR_DC_FIELD_SEPARATOR + Dc[ElementList[3]];
                            }
                            else
                            {
                                Dc[ElementList[3]] = value;
                            }
                        }
                    }
                }
                // Set only after every node has been processed, so any exception leaves the result
                // null rather than a partial dictionary.
                result =  Dc ;
            }
            catch (System.InvalidCastException ex)//强制转化失败
            {
                ErrorProcessor.sfWriteErrorLog(ex, Error_Invalid_Marc2Dc_XmlFile);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
        /// <summary>
        /// 根据XML格式的MARC（init(string,int)装载)生成SC数据，存放在一个StringDictionary类型对象中
        /// </summary>
        /// <param name="blnBook">True=>生成图书简目数据;False=>生成期刊简目数据</param>
        /// <returns>若转换数据成功则返回一个StringDictionary类型对象，若转换失败则返回NULL</returns>
        public StringDictionary sfGenerateScDictionaryFromMarc(bool blnBook)
        {
            StringDictionary result = null;
            try
            {
                // As in the DC method, DataInXml is prepared before any field is read.
                sfDataInMarc2Xml();
                StringDictionary Sc = new StringDictionary();
                Sc.Add("Title", "");
                Sc.Add("PubCity", "");
                Sc.Add("Publisher", "");
                // The keys become column names when the sync methods copy this dictionary into
                // Bib_Sc_Book or Bib_Sc_Periodical, so each key needs a matching column in the
                // target table.
                if (blnBook)  //生成图书简目数据
                {
                    Sc.Add("Identifier", "");
                    Sc.Add("ISBN", "");
                    Sc.Add("Author", "");
                    Sc.Add("PubDate", "");
                    Sc.Add("CLC", "");   		//China Library Category
                    Sc.Add("Copies", "");   //图书总藏书统计数量
                }
                else  //生成期刊简目数据
                {
                    Sc.Add("Creator", "");
                    Sc.Add("PubAddress", "");
                    Sc.Add("Nation", "");
                    Sc.Add("Editor", "");
                    Sc.Add("ISSN", "");
                    Sc.Add("CN", "");
                    Sc.Add("Cycle", "");
                    Sc.Add("Count", "");
                    Sc.Add("GetWay", "");
                    Sc.Add("Language", "");
                    Sc.Add("OrderNum", "");
                    Sc.Add("fOrderNum", "");
                    Sc.Add("Account", "");
                    Sc.Add("Bank", "");
                    Sc.Add("Issue", "");
                }
                // Each lookup returns every occurrence of the subfield joined by
                // CHAR_DC_SUBFIELD_SEPARATOR, or an empty string when the field or subfield is
                // absent.
                Sc["Title"] = sfGetFieldValueFromDataInXml("200", "a");
                Sc["PubCity"] = sfGetFieldValueFromDataInXml("210", "a");
                Sc["Publisher"] = sfGetFieldValueFromDataInXml("210", "c");
                string strCopies;

                // 690$a is combined with 905$e as "K20/3" only when 905$e is not blank; otherwise
                // the class stays "K20". Setting the indexer adds CLC even for periodicals, where
                // it was not added above, so Bib_Sc_Periodical needs that column as well.
                string strCLC = sfGetFieldValueFromDataInXml("690", "a");
                string strCLC2 = sfGetFieldValueFromDataInXml("905", "e");
                if (strCLC2.Trim().Length > 0)
                {
                    strCLC = strCLC + "/" + strCLC2;
                }
                Sc["CLC"] = strCLC;
                if (blnBook)
                {
                    // For 001 the subfield argument is ignored and the control field's text is
                    // used as it is.
                    Sc["Identifier"] = sfGetFieldValueFromDataInXml("001", "");

                    Sc["Author"] = sfGetFieldValueFromDataInXml("200", "f");
                    Sc["PubDate"] = sfGetFieldValueFromDataInXml("210", "d");
                    Sc["ISBN"] = sfGetFieldValueFromDataInXml("010", "a");
                }
                else
                {
                    Sc["Creator"] = sfGetFieldValueFromDataInXml("911", "a");
                    Sc["PubAddress"] = sfGetFieldValueFromDataInXml("210", "b");
                    Sc["Nation"] = sfGetFieldValueFromDataInXml("102", "a");
                    Sc["Editor"] = sfGetFieldValueFromDataInXml("200", "f");
                    Sc["CN"] = sfGetFieldValueFromDataInXml("091", "a");
                    Sc["ISSN"] = sfGetFieldValueFromDataInXml("011", "a");

                    Sc["GetWay"] = sfGetFieldValueFromDataInXml("911", "g");
                    Sc["Language"] = sfGetFieldValueFromDataInXml("101", "a");
                    Sc["OrderNum"] = sfGetFieldValueFromDataInXml("092", "b");
                    Sc["fOrderNum"] = sfGetFieldValueFromDataInXml("092", "c");
                    Sc["Account"] = sfGetFieldValueFromDataInXml("911", "d");
                    Sc["Bank"] = sfGetFieldValueFromDataInXml("911", "e");
                    Sc["Count"] = sfGetFieldValueFromDataInXml("911", "f");
                    // Takes the second character of 110$a; a missing or shorter 110$a gives "".
                    Sc["Cycle"] = Strings.Mid(sfGetFieldValueFromDataInXml("110", "a"), 2, 1);
                }
				/**
                 * 生成图书册数
                 */
                strCopies = sfGetFieldValueFromDataInXml("905", "f");
                // Copies is set for periodicals too, so the periodical table also needs that
                // column. A non-numeric value, such as an empty one, gives "0", and a numeric one
                // is normalised by int.Parse, so "012" becomes "12". A string that IsNumeric
                // accepts but int.Parse rejects, such as one with a decimal part, throws and
                // leaves the result null.
                if (!Information.IsNumeric(strCopies))
                {
                    Sc["Copies"] = "0";
                }
                else
                {
                    Sc["Copies"] = int.Parse(strCopies).ToString();
                }
                result = Sc ;
            }
            catch (System.Xml.XmlException ex)//XML 分析异常
            {
                ErrorProcessor.sfWriteErrorLog(ex, "转化后得到的XML数据流不符合规范");
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }
        /// <summary>
        /// 根据传入的分类码获取该分类码下新的图书号
        /// </summary>
        /// <param name="classCode">分类码</param>
        /// <returns></returns>
        public int sfExecGetBookNumber(string classCode)
        {
            int result = -1;
            try
            {

                // Reads the counter for the class. When a row exists, the next number is its value
                // plus one and the row is incremented, so a stored 41 returns 42 and leaves 42
                // stored. With no row, 1 is returned and a row holding 1 is inserted. A NULL
                // BookNumber makes GetInt32 throw, and -1 is returned.
                string sql = "SELECT BookNumber FROM Bib_BookNumber WHERE ClassCode="
                                        + StrHelper.sfGetSqlString(classCode);
                SqlDataReader reader = SqlHelper.ExecuteReader(l_SqlConnection, CommandType.Text, sql);
                if (reader.Read())
                {
                    result = reader.GetInt32(0) + 1;
                    //===========================
                    //若已有此分类码,则更新分类码所对应的图书号
                    //===========================
                    sql = "Update Bib_BookNumber Set BookNumber=BookNumber+1 WHERE ClassCode="
                        + StrHelper.sfGetSqlString(classCode);
                }
                else
                {
                    result = 1;
                    //===========================
                    //若无此分类码,则插入新的分类码和新的图书号
                    //===========================
                    sql = "INSERT INTO Bib_BookNumber(ClassCode,BookNumber) Values(";
                    sql += StrHelper.sfGetSqlString(classCode) + ",1)";
                }
                reader.Close();
                SqlHelper.ExecuteNonQuery(l_SqlConnection, CommandType.Text, sql);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
        /// <summary>
        /// 转换并更新期刊简目数据，并把更新后的数据返回
        /// </summary>
        /// <param name="strItemID">所需转换或更新记录的编号</param>
        /// <param name="blnMarc2Sc">True=>转换所选MARC数据(更新简编数据);False=>转换所选简编数据(更新MARC数据)</param>
        /// <returns>返回值: 1=更新成功; -1=无可供转换的已有数据; -2=数据分析转换失败; -3=Marc数据转换失败; -5=更新失败</returns>
        public int sfExecSynchPeriodical(string strItemID, bool blnMarc2Sc)
        {
            // -5 remains the result for any failure without a more specific code. This includes a
            // non-numeric strItemID, which makes int.Parse throw before any query runs.
            int result = -5;
            try
            {
                // Works on its own connection without a transaction, so each adapter update
                // commits by itself. Unlike the book sync, no index tables are written.
                SqlConnection connection = new SqlConnection();
                SqlCommand command = new SqlCommand();
                connection.ConnectionString = l_SqlConnection;
                connection.Open();
                command.Connection = connection;

                try
                {
                    string sql;
                    SqlDataAdapter adapter;
                    DataTable table;
                    DataRow row;
                    if (blnMarc2Sc)  //根据Marc数据更新简目
                    {
                        //==================
                        //得到指定记录的XML格式的MARC,
                        //==================
                        sql = "SELECT MarcData FROM Bib_Marc_Periodical WHERE ItemID=" + int.Parse(strItemID);
                        command.CommandText = sql;
                        SqlDataReader reader = command.ExecuteReader();
                        //===================
                        //判断当前数据库中是否存在对应记录,若无则抛出异常
                        //===================
                        if (!reader.Read())
                        {
                            reader.Close();
                            result = -1;
                            // Err().Raise throws, so the rest of the branch is skipped and the
                            // inner catch logs the error. result was set to -1 first, so that is
                            // the status the caller sees.
                            Information.Err().Raise(-2147220991, null, Error_NoMarcRecord4Trsnalate, null, null);
                        }
                        else
                        {
                            // Puts the record into DataInMarc, which the following
                            // sfGenerateScDictionaryFromMarc call converts and reads, so this
                            // assignment must come before that call.
                            DataInMarc = reader["MarcData"].ToString();
                            reader.Close();
                        }
                        //===================
                        //转换数据并分析
                        //===================
                        StringDictionary dictionaryCatalogue = sfGenerateScDictionaryFromMarc(false);
                        if (dictionaryCatalogue == null)
                        {
                            result = -2;
                            // Same pattern as above, with status -2 when the catalogue dictionary
                            // could not be built.
                            Information.Err().Raise(-2147220991, null, Error_Fail2Translate, null, null);
                        }
                        //================================
                        //分析转换所得目录数据并插入目标表
                        //================================
                        sql = "SELECT * FROM Bib_Sc_Periodical WHERE ItemID=" + int.Parse(strItemID);
                        command.CommandText = sql;
                        adapter = new SqlDataAdapter(command);
                        // The builder derives INSERT and UPDATE statements from the SELECT * when
                        // adapter.Update runs. Generating the UPDATE needs the table to have a
                        // primary key or unique column.
                        SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
                        table = new DataTable();
                        adapter.Fill(table);
                        // If there is no catalogue row yet, a new row gets ItemID and every
                        // dictionary value; otherwise the first existing row is overwritten.
                        // StringDictionary yields its keys in lower case, and DataRow lookup by
                        // name falls back to a case-insensitive match, so "title" still reaches a
                        // Title column.
                        if (table.Rows.Count == 0)
                        {
                            row = table.NewRow();
                            row["ItemID"] = int.Parse(strItemID);
                            foreach (DictionaryEntry entry in dictionaryCatalogue)
                            {
                                row[entry.Key.ToString()] = entry.Value;
                            }
                            table.Rows.Add(row);
                        }
                        else
                        {
                            row = table.Rows[0];
                            row["ItemID"] = int.Parse(strItemID);
                            foreach (DictionaryEntry entry in dictionaryCatalogue)
                            {
                                row[entry.Key.ToString()] = entry.Value;
                            }
                        }
                        adapter.Update(table);
                    }
                    else //根据简目数据更新Marc
                    {
                        // Builds or rebuilds the MARC from the catalogue row. An empty result is
                        // the generator's failure value and becomes status -3.
                        DataInMarc = sfGenerateJournalMarcFromSc(strItemID);
                        if (DataInMarc.Length == 0)
                        {
                            result = -3;
                            Information.Err().Raise(-2147220991, null, Error_Fail2Translate, null, null);
                        }
                        //===================
                        //插入Marc数据或更新已有Marc数据
                        //===================
                        sql = "SELECT * FROM Bib_Marc_Periodical WHERE ItemID=" + int.Parse(strItemID);
                        command.CommandText = sql;
                        adapter = new SqlDataAdapter(command);
                        SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
                        table = new DataTable();
                        adapter.Fill(table);
                        if (table.Rows.Count == 0)
                        {
                            row = table.NewRow();
                            row["MarcData"] = DataInMarc;
                            table.Rows.Add(row);
                        }
                        else
                        {
                            row = table.Rows[0];
                            row["MarcData"] = DataInMarc;
                        }
                        adapter.Update(table);

                    }
                    // Only reached when no step in either branch threw.
                    result = 1;
                }
                catch (Exception ex)
                {
                    ErrorProcessor.sfWriteErrorLog(ex, "");
                }
                // Runs both after success and after a logged failure, since the inner catch does
                // not rethrow. Only a failure to open the connection skips it and goes to the
                // outer catch.
                connection.Close();
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }
        /// <summary>
        /// 转换并更新图书简目数据或Marc数据，并写入书目信息表
        /// </summary>
        /// <param name="intItemID">所需转换或更新记录的编号</param>
        /// <param name="blnMarc2Sc">True=>转换所选MARC数据(更新简编数据);False=>转换所选简编数据(更新MARC数据)</param>
        /// <returns>返回值: 1=更新成功; -1=无可供转换的已有数据; -2=数据分析转换失败; -3=Marc数据转换失败; -5=更新失败</returns>
        public int sfExecSynchBook(int intItemID, bool blnMarc2Sc)
        {
            // Uses the same status codes as the periodical sync; -5 stays for failures that have
            // no specific code.
            int result = -5;//更新失败
            try
            {
                SqlConnection connection = new SqlConnection();
                SqlCommand command = new SqlCommand();
                SqlTransaction transaction;

                connection.ConnectionString = l_SqlConnection;
                connection.Open();
                // The transaction is attached to command before any statement runs. A SqlCommand
                // used on a connection with an open local transaction must carry that transaction,
                // otherwise execution throws.
                transaction = connection.BeginTransaction();
                command.Connection = connection;
                command.Transaction = transaction;

                try
                {
                    string sql;
                    if (blnMarc2Sc)  //根据Marc数据更新简目
                    {

                        sql = "SELECT MarcData FROM Bib_Marc_book WHERE ItemID=" + intItemID;
                        command.CommandText = sql;
                        SqlDataReader reader = command.ExecuteReader();
                        if (!reader.Read())
                        {
                            reader.Close();
                            result = -1;
                            Information.Err().Raise(-2147220991, null, Error_NoMarcRecord4Trsnalate, null, null);
                        }
                        else
                        {
                            DataInMarc = reader["MarcData"].ToString();
                            reader.Close();
                        }
                        //===================
                        //转换数据并分析
                        //===================
                        StringDictionary dictionaryScData = sfGenerateScDictionaryFromMarc(true);
                        if (dictionaryScData == null)
                        {
                            result = -2;
                            Information.Err().Raise(-2147220991, null, Error_Fail2Translate, null, null);
                        }
                        //================================
                        //分析转换所得目录数据并插入目标表
                        //================================
                        sql = "SELECT * FROM Bib_Sc_Book WHERE ItemID=" + intItemID;
                        command.CommandText = sql;
                        DataTable table = new DataTable();
                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
                        adapter.Fill(table);
                        if (table.Rows.Count == 0)
                        {
                            DataRow row = table.NewRow();
                            row["ItemID"] = intItemID;
                            foreach (DictionaryEntry entry in dictionaryScData)
                            {
                                row[entry.Key.ToString()] = entry.Value;
                            }
                            table.Rows.Add(row);
                        }
                        else
                        {
                            DataRow row = table.Rows[0];
                            row["ItemID"] = intItemID;
                            foreach (DictionaryEntry entry in dictionaryScData)
                            {
                                row[entry.Key.ToString()] = entry.Value;
                            }
                        }
                        adapter.Update(table);
                    }
                    else //根据简目数据更新Marc
                    {
                        // The id is passed as text and parsed back inside the generator. An empty
                        // string is its failure value and becomes status -3.
                        DataInMarc = sfGenerateBookMarcFromSc(intItemID.ToString());
                        if (DataInMarc.Length == 0)
                        {
                            result = -3;
                            Information.Err().Raise(-2147220991, null, Error_Fail2Translate, null, null);
                        }
                        //===================
                        //插入Marc数据或更新已有Marc数据
                        //===================
                        sql = "SELECT * FROM Bib_Marc_book WHERE ItemID=" + intItemID;
                        command.CommandText = sql;
                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
                        DataTable table = new DataTable();
                        adapter.Fill(table);
                        if (table.Rows.Count == 0)
                        {
                            DataRow row = table.NewRow();
                            row["MarcData"] =DataInMarc;
                            table.Rows.Add(row);
                        }
                        else
                        {
                            DataRow row = table.Rows[0];
                            row["MarcData"]= DataInMarc;
                        }
                        adapter.Update(table);
                    }
                    
                    // Runs after either branch, so the index tables are rebuilt from the record
                    // now in DataInXml. The same field separator, subfield separator and connector
                    // are given to sfExtrctBibInfos and to the list overload of ExecWriteBibInfo,
                    // so the splitting there uses the strings used here; changing one call means
                    // changing the other.
                    string DataInXml2Bib_Fields = " // ";
                    string DataInXml2_field_subfield_Sep = " $$ ";
                    string Connector = "-";  //TagText字段的描述信息推荐使用 "-" 连接各个字段
                    sfExtrctBibInfos(DataInXml2Bib_Fields, DataInXml2_field_subfield_Sep, Connector, "", false);
                    // All the index writes share command and its transaction, so they commit or
                    // roll back together with the catalogue or MARC write above.
                    ExecWriteBibInfo(intItemID.ToString(), "Bib_CODEN", this.Bib_Coden, command);
                    ExecWriteBibInfo(intItemID.ToString(), "Bib_ISBN", this.Bib_Isbn, command);
                    ExecWriteBibInfo(intItemID.ToString(), "Bib_ISSN", this.Bib_Issn, command);
                    ExecWriteBibInfo(intItemID.ToString(), "Bib_Title", this.Bib_Title, command);
                    ExecWriteBibInfo(intItemID.ToString(), "Bib_Publish", this.Bib_Publish, command);

                    // With an empty connector, every subfield value becomes its own row.
                    // Bib_Subject passes "-", so each field occurrence is kept as one row with its
                    // subfields joined by hyphens.
                    ExecWriteBibInfo(intItemID, "Bib_Class", this.Bib_Class, DataInXml2Bib_Fields, DataInXml2_field_subfield_Sep, command,"");
                    ExecWriteBibInfo(intItemID, "Bib_Subject", this.Bib_Subject, DataInXml2Bib_Fields, DataInXml2_field_subfield_Sep, command, Connector);
                    ExecWriteBibInfo(intItemID, "Bib_Contributor", this.Bib_Contributor, DataInXml2Bib_Fields, DataInXml2_field_subfield_Sep, command, "");
                    ExecWriteBibInfo(intItemID, "Bib_Title_Extend", this.Bib_Title_Extend, DataInXml2Bib_Fields, DataInXml2_field_subfield_Sep, command, "");
                    
                    // Commit comes only after the main write and all nine index writes, and result
                    // becomes 1 only after it.
                    transaction.Commit();
                    
                    result = 1;
                }
                catch (Exception ex)
                {
                    // Undoes every statement made through command since BeginTransaction. result
                    // keeps the code set before the raise, or -5.
                    transaction.Rollback();
                    ErrorProcessor.sfWriteErrorLog(ex, "");
                }
                connection.Close();
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");

            }

            return result;
        }
        /// <summary>
        /// Keeps one TagText per BookID in the given table, and blank text writes nothing. When
        /// exactly one row matches it is updated; with none, and also with more than one, a new row
        /// is added. Column names ignore case here, so "tagtext" and "TagText" reach the same
        /// column. Nothing is caught, so a failure reaches the caller and rolls back its
        /// transaction.
        /// </summary>
        private void ExecWriteBibInfo(string recID, string bibTable, string bibInfo, 
            SqlCommand command)
        {
            if (bibInfo.Trim().Length > 0)
            {
                string sql = "SELECT * FROM " 
                    + bibTable 
                    + " WHERE BookID=" + recID;
                command.CommandText = sql;

                DataTable table;
                DataRow row;
                SqlDataAdapter adapter = new SqlDataAdapter(command);
                SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
                table = new DataTable();
                adapter.Fill(table);
                if (table.Rows.Count == 1)
                {
                    table.Rows[0]["tagtext"] = bibInfo;
                }
                else
                {
                    //===================================
                    //如果记录不存在，则加入一条新记录
                    //===================================
                    row = table.NewRow();
                    row["TagText"] = bibInfo;
                    row["BookID"] = recID;

                    table.Rows.Add(row);
                }
                adapter.Update(table);
            }
        }
        /// <summary>
        /// Replaces all rows for the book in the given table with rows built from the list. The
        /// list's keys are field codes and its values hold the field occurrences. A null or empty
        /// list leaves the existing rows in place. Exceptions are not caught here and reach the
        /// caller.
        /// </summary>
        private void ExecWriteBibInfo(int recID, string bibTable, SortedList bibInfo,
            string fieldValue_Seprate, string subfieldValue_Seprate, SqlCommand command, string value_Connector)
        {
            if (bibInfo != null && bibInfo.Count > 0)
            {
                //=================================================
                //在入库前把表中同一条记录清空，以免多次生成重复数据
                //否则导致修改记录时不能实时更新
                //===================================================
                string sql = "DELETE FROM " + bibTable + " WHERE BookID=" + recID;
                command.CommandText = sql;
                command.ExecuteNonQuery();

                DataTable table;
                DataRow row;
                // Run after the delete inside the same transaction, this select returns no rows.
                // It gives the adapter the table's schema, so every row added below is an insert.
                sql = "SELECT * FROM " + bibTable + " WHERE BookID=" + recID;
                command.CommandText = sql;
                SqlDataAdapter adapter = new SqlDataAdapter(command);
                SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
                table = new DataTable();
                adapter.Fill(table);
                foreach (DictionaryEntry entry in bibInfo)
                {
                    // Entry 606 with value "A $$ B // C", field separator " // " and subfield
                    // separator " $$ " gives the occurrences "A $$ B" and "C". With no connector
                    // the rows are (606, A), (606, B) and (606, C); with "-" they are (606, A-B)
                    // and (606, C). Empty pieces are dropped, but whitespace-only pieces are kept.
                    string[] occurrences = entry.Value.ToString().Split(new string[] { fieldValue_Seprate }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string occurrence in occurrences)
                    {
                        if (value_Connector == "")
                        {
                            string[] subfieldValues = occurrence.Split(new string[] { subfieldValue_Seprate }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string subfieldValue in subfieldValues)
                            {
                                row = table.NewRow();
                                row["BookID"] = recID;
                                row["FieldCode"] = entry.Key;                                
                                row["TagText"] = subfieldValue;

                                table.Rows.Add(row);
                            }
                        }
                        else //用连接符替换子域分隔符
                        {
                            string tagText = occurrence.Replace(subfieldValue_Seprate, value_Connector);
                            row = table.NewRow();
                            row["BookID"] = recID;
                            row["FieldCode"] = entry.Key;
                            row["TagText"] = tagText;
                            table.Rows.Add(row);
                        }

                    }
                }
                adapter.Update(table);
            }
        }
        #region 类内部使用函数

        /// <summary>
        /// 从XMlＭarc中根据给定域和子域提取字段
        /// </summary>
        /// <param name="fieldCode">域位置编码</param>
        /// <param name="subFieldCode">子域编码</param>
        /// <returns>找到匹配则返回对应字段,否则返回空字符串</returns>
        protected string sfGetFieldValueFromDataInXml(string fieldCode, string subFieldCode)
        {
            // Reads DataInXml as it stands, and any exception is logged and gives an empty string.
            string result = "";
            try
            {
                string value = "";
                //=================
                //获取匹配域的一个Match
                //=================
                if (fieldCode == "001" || fieldCode == "005")
                {
                    if (Regex.Match(DataInXml, "(?<=tag='" + fieldCode + "'>).+?(?=</)") == null)
                    {
                        value = "";
                    }
                    else
                    {
                        value = Regex.Match(DataInXml, "(?<=tag='" + fieldCode + "'>).+?(?=</)").Value;
                    }
                }
                else
                {
                    if (Regex.Match(DataInXml, "(?<=tag='" + fieldCode + "'>).+?(?=</)") == null)
                    {
                        value = "";
                    }
                    else
                    {
                        //======================
                        //有可能出现多组域相同的情况,如果是多组域相同则取多组中给定的域和子域
                        //======================
                        foreach (Match fieldMatch in Regex.Matches(DataInXml, "(?<=tag='" + fieldCode + "'.+?>).+?(?=</data-field)"))
                        {
                            // Every occurrence of the field is scanned and every matching subfield
                            // in it is collected, joined with CHAR_DC_SUBFIELD_SEPARATOR in
                            // document order: two 200 fields with $a "X" and "Y" give X,
                            // separator, Y. An empty subfield code matches no subfield and gives
                            // an empty value.
                            foreach (Match subfieldMatch in Regex.Matches(fieldMatch.Value, "(?<=<subfield code='" + subFieldCode + "'>).+?(?=</subfield>)"))
                            {
                                value = (value == "" ? subfieldMatch.Value : value + CHAR_DC_SUBFIELD_SEPARATOR + subfieldMatch.Value);
                            }
                        }
                    }
                }
                //==========================================        
                //还原双字节字符，中文内码可还原,外文内码则无法还原
                //==========================================
                result = sfRecoveryEncodingString(value);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 清理DC数据多余字符
        /// </summary>
        /// <param name="strSource">字符串</param>
        /// <returns></returns>
        protected string sfClearDcData(string strSource)
        {
            // Replace works left to right without overlap, so three line breaks in a row become
            // two, not one. Both DC separators become spaces, giving one line of text such as the
            // scheme prefix in the DC method. Nothing is caught, so a null input throws to the
            // caller.
            strSource = strSource.Replace("\r\n\r\n", "\r\n");
            strSource = strSource.Replace(CHAR_DC_FIELD_SEPARATOR, " ");
            strSource = strSource.Replace(CHAR_DC_SUBFIELD_SEPARATOR, " ");
            return strSource.Trim();
        }

        /// <summary>
        /// 修饰DC元素中重复的信息
        /// </summary>
        /// <param name="strElement">String 型，传入的DC元素</param>
        /// <returns>String 型，修饰后的返回值</returns>
        protected string sfCorrectDcElement(string strElement)
        {
            // Starts as the input, so any exception returns the input unchanged.
            string result = strElement;
            try
            {
                string[] parts = new string[0];
                string corrected = strElement;
                // Line breaks become the U+001F character, and a space before one is dropped, so
                // each line becomes one part when split below.
                corrected = corrected.Replace("\r\n", "\u001F");
                corrected = corrected.Replace(" \u001F", "\u001F");
                parts = corrected.Split(new char[] { '\u001F' });
                // With at least three parts, any later part equal to two adjacent non-empty parts
                // joined together is blanked: parts "ab", "cd", "abcd" become "ab cd". The
                // remaining non-empty parts are then joined with single spaces.
                if (parts.GetUpperBound(0) >= 2)
                {
                    for (int i = 0; i <= (parts.GetUpperBound(0) - 2); i++)
                    {
                        if ((parts[i].Length > 0) && (parts[i + 1].Length > 0))
                        {
                            for (int j = i + 2; j <= parts.GetUpperBound(0); j++)
                            {
                                if (parts[j] == (parts[i] + parts[i + 1]))
                                {
                                    parts[j] = "";
                                }
                            }
                        }
                    }
                    corrected = "";
                    for (int k = 0; k <= parts.GetUpperBound(0); k++)
                    {
                        if (parts[k].Length > 0)
                        {
                            corrected = corrected + parts[k] + " ";
                        }
                    }
                    corrected = corrected.Trim();
                }
                // A second pass works on words and blanks later copies of an earlier word, so "x y
                // x z" becomes "x y z".
                parts = corrected.Split(new char[] { ' ' });
                corrected = "";
                for (int n = 0; n <= (parts.GetUpperBound(0) - 1); n++)
                {
                    for (int m = n + 1; m <= (parts.GetUpperBound(0) - 1); m++)
                    {
                        if (parts[m] == parts[n])
                        {
                            parts[m] = "";
                        }
                    }
                }
                for (int k = 0; k <= parts.GetUpperBound(0); k++)
                {
                    if (parts[k].Length > 0)
                    {
                        corrected = corrected + parts[k] + ' ';
                    }
                }
                // These characters are still present when the first pass was skipped because there
                // were fewer than three parts, and they are deleted here.
                corrected = corrected.Replace("\u001F", "");
                corrected = corrected.Trim();
                result = corrected;
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 将输入字符串中的尖括号标记删除
        /// </summary>
        /// <param name="strSource">原始字符串</param>
        /// <returns>去掉尖括号标记后的字符串</returns>
        protected string sfClearBracket(string strSource)
        {
            string result = "";
            try
            {
                // Each shortest run from '<' to '>' is removed, so "<b>Title</b>" becomes "Title".
                // A tag broken across lines stays, because the dot does not match a line feed. A
                // null input makes Regex throw, which is logged and gives an empty string.
                result = Regex.Replace(strSource, "<.*?>", "");
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 生成图书馆唯一的记录编号
        /// </summary>
        /// <param name="intItemID"></param>
        /// <returns>marc数据的控制字段</returns>
        protected string sfGetRecordIdentifier(int intItemID)
        {
            // Joins the institution code, a literal 2, the four-digit current year and the item
            // number as six digits. Item 42 becomes 000042, because "000000" is prefixed and the
            // last six characters are kept. Numbers above 999999 keep only their last six digits,
            // so 1234567 gives 234567.
            string strLineTag = l_InstitutionCode + "2";
            strLineTag += DateAndTime.Year(DateTime.Now).ToString();
            strLineTag = strLineTag + ("000000" + intItemID.ToString()).Substring(("000000" + intItemID.ToString()).Length - 6, 6);
            return strLineTag;
        }
        /// <summary>
        /// 生成版本号,精度到秒
        /// <para>版本控制字段构成:</para>
        /// <para>4位年份+2位月+2位日+2位时+2位分+2位秒+1位精度标识</para>
        /// <para>其中: 1表示年月日加时分,2表示年月日,3表示年月,4表示年,5表示精度到秒</para>
        /// </summary>
        /// <returns></returns>
        protected string sfGetVersionIdentifier()
        {
            string lineTag;
            // Month, day, hour, minute and second are each padded by prefixing "0" and keeping the
            // last two characters, so 3 gives "03" and 11 gives "11" from "011". The result is
            // fourteen digits followed by ".5": for month 2, day 3 and time 09:05:07, the part
            // after the year is 0203090507.5.
            lineTag = DateTime.Now.Year.ToString();
            lineTag = lineTag + ("0" + DateAndTime.Month(DateTime.Now).ToString()).Substring(("0" + DateAndTime.Month(DateTime.Now).ToString()).Length - 2, 2);
            lineTag = lineTag + ("0" + DateAndTime.Day(DateTime.Now).ToString()).Substring(("0" + DateAndTime.Day(DateTime.Now).ToString()).Length - 2, 2);
            lineTag = lineTag + ("0" + DateAndTime.Hour(DateTime.Now).ToString()).Substring(("0" + DateAndTime.Hour(DateTime.Now).ToString()).Length - 2, 2);
            lineTag = lineTag + ("0" + DateAndTime.Minute(DateTime.Now).ToString()).Substring(("0" + DateAndTime.Minute(DateTime.Now).ToString()).Length - 2, 2);
            lineTag = lineTag + ("0" + DateAndTime.Second(DateTime.Now).ToString()).Substring(("0" + DateAndTime.Second(DateTime.Now).ToString()).Length - 2, 2);
            lineTag += ".5";
            return lineTag;
        }
        /// <summary>
        /// 得到MARC中所有域子域对
        /// </summary>
        /// <returns>格式如 200$a;210$c; 的字符串</returns>
        protected string sfGetCodePairs4FieldAndSubfield()
        {
            string codePairsString = "";
            try
            {
                //==================
                //获得所有数据字段列表
                //==================
                string fieldString, subfieldString;
                // Only data fields whose tag starts with a digit other than 4 are listed, so 4XX
                // fields never pass the filter, and a field is listed only when it closes on the
                // line where it opens. Each pair is written as field, dollar sign, subfield,
                // semicolon, with repeats kept: a 200 field with $a and $f adds "200$a;200$f;". An
                // exception returns whatever had been built so far.
                foreach (Match matchItem in Regex.Matches(DataInXml, "<data-field tag='[0-35-9].*?data-field>"))
                {
                    //===================================
                    //获得当前数据字段的域编码
                    //===================================
                    fieldString = Regex.Match(matchItem.Value, "(?<=tag=').*?(?=')").Value;
                    //=====================================
                    //获取当前数据字段中的所有子域编码
                    //=====================================
                    foreach (Match matchItemInfo in Regex.Matches(matchItem.Value, "(?<=<subfield code=').*?(?=')"))
                    {
                        subfieldString = matchItemInfo.Value;
                        //===================
                        //取出域子域对(如:<data-field tag='110' indicator='  '><subfield code='a'>中的110$a)
                        //===================
                        codePairsString = codePairsString + fieldString + "$" + subfieldString + ";";
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return codePairsString;
        }
        /// <summary>
        /// 根据域子域对筛选出需转换为DC的MARC子节点
        /// </summary>
        /// <param name="strElementList">需保留的域子域对</param>
        /// <param name="objXmlDc2MarcNode">Marc-Dc.xml文件中当前的结点</param>
        /// <returns>当前结点需要则返回true，否则返回false</returns>
        protected bool sfFiltrateElement(string strElementList, XmlNode objXmlDc2MarcNode)
        {

            bool result = false;
            try
            {
                // The code attribute holds a three-character field, optionally followed by
                // '+'-separated pieces that are each appended straight after it. A bare "200"
                // passes when "200" occurs anywhere in the pair list. "200$a+$e" tests "200$a" and
                // then "200$e", and one hit is enough. A code shorter than three characters, or a
                // node without the attribute, throws and is logged, giving false.
                string nodeCode = objXmlDc2MarcNode.Attributes["code"].Value;
                string mainCode = nodeCode.Substring(0, 3);
                if (nodeCode.Substring(3) == "")
                {
                    if ((strElementList.IndexOf(mainCode) + 1) > 0)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    string fieldCodeList;
                    string[] fieldCodeArray;
                    int k;
                    fieldCodeList = nodeCode.Substring(3);
                    fieldCodeArray = fieldCodeList.Split('+');
                    result = false;
                    for (k = fieldCodeArray.GetLowerBound(0); k <= fieldCodeArray.GetUpperBound(0); k++)
                    {
                        if ((strElementList.IndexOf(mainCode + fieldCodeArray[k]) + 1) > 0)
                        {
                            result = true;
                            break;
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
        /// <summary>
        /// 将数据库简目数据转换为期刊格式Marc
        /// </summary>
        /// <param name="strItemID">记录的编号</param>
        /// <returns></returns>
        protected string sfGenerateJournalMarcFromSc(string strItemID)
        {
            string result = "";
            try
            {
                /**
                 * 如果存储旧MRC则原样装载,不存在则从简编数据生成
                 */
                string sql;
                SqlDataReader reader;
                string recordIdentifier, versionIdentifier;
                bool blnMarcFound;
                // Each entry is a field code, '$' and a subfield code; the loop below takes the
                // field from the first three characters and the subfield from the fifth.
                string[] fieldRelator = new string[ 18 ]{"200$a"//书名
                    ,"911$a"//来源
                    ,"210$a"//出版地
                    ,"210$c"//出版者
                    ,"210$b"//发行地
                    ,"102$a"//一般性国别代码
                    ,"200$f"//责任者
                    ,"011$a"//ISSN号
                    ,"091$a"//CN
                    ,"110$a"//期刊代码
                    ,"911$f"
                    ,"911$g"
                    ,"101$a"//语种
                    ,"690$a"//分类号
                    ,"092$b"//订购号
                    ,"092$c"//fOrderNum
                    ,"911$d"
                    ,"911$e"//Bank
                    };

                // When a MARC row exists, it is converted and used as the base, so only the listed
                // subfields are replaced and all other fields stay. A listed subfield missing from
                // that record is not added, because the replace then finds nothing. GetString
                // needs a non-null MarcData; otherwise it throws and the method returns an empty
                // string.
                sql = "SELECT MarcData FROM Bib_Marc_Periodical WHERE ItemID=" + int.Parse(strItemID);
                reader = SqlHelper.ExecuteReader(l_SqlConnection, CommandType.Text, sql);
                blnMarcFound = reader.Read();
                if (blnMarcFound)
                {
                    DataInMarc = reader.GetString(0);
                }
                reader.Close();

                //===================
                //判断Marc是否已经存在
                //===================
                if (blnMarcFound)
                {
                    sfDataInMarc2Xml();
                }
                else
                {
                    //=============================
                    //获取生成的记录编号,以馆代码+年+6位记录号
                    //=============================
                    recordIdentifier = sfGetRecordIdentifier(int.Parse(strItemID));
                    //====================
                    //获取生成的版本编号,以年+月+日+时+分+秒
                    //====================
                    versionIdentifier = sfGetVersionIdentifier();
                    // The skeleton has an empty subfield for each of the 18 pairs, so every
                    // replace below finds its target. 092$a is preset and is not in the pair list,
                    // so the loop leaves it as built.
                    DataInXml = "<?xml version='1.0' encoding='gb2312'?>\r\n";
                    DataInXml = DataInXml + "<marc header=''>\r\n";
                    //===========
                    // 001相当于生成的记录编号
                    //===========
                    DataInXml = DataInXml + "<control-field tag='001'>" + recordIdentifier + "</control-field>\r\n";
                    DataInXml = DataInXml + "<control-field tag='005'>" + versionIdentifier + "</control-field>\r\n";
                    //===========
                    // 011为ISSN
                    //===========
                    DataInXml = DataInXml + "<data-field tag='011' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";
                    //===========
                    // 091为CN
                    //===========
                    DataInXml = DataInXml + "<data-field tag='091' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";
                    //===========
                    // 092为订购信息
                    //===========
                    DataInXml = DataInXml + "<data-field tag='092' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'>" + "CN" + "</subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='b'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='c'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";


                    DataInXml = DataInXml + "<data-field tag='101' indicator='0 '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='102' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='110' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'>" + "auaaa  0ya0" + "</subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='200' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='f'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='210' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='b'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='c'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='690' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='911' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='d'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='e'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='f'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='g'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + STRING_MARC_TAIL;
                }
                /**
                 * 从简目数据生成数据流
                 */
                sql = "SELECT * FROM Bib_Sc_Periodical WHERE ItemID=" + int.Parse(strItemID);
                reader = SqlHelper.ExecuteReader(l_SqlConnection, CommandType.Text, sql);
                if (reader.Read())
                {
                    // Walks the 18 entries of fieldRelator in order; column j+1 of the
                    // Bib_Sc_Periodical row must hold the value for fieldRelator[j], so the column
                    // order of that table and this array must stay in step.
                    for( int j=0; j<=17; j++ )
                    {
                        string valueToUpdate;
                        if (j == 9)
                        {
                            // For index 9 (field 110$a) the stored single code is spliced between
                            // fixed padding, so a stored "b" becomes "abaaa  0ya0". This is the
                            // inverse of the read side, which takes the second character of 110$a
                            // as Cycle.
                            valueToUpdate = "a" + reader[j + 1].ToString() + "aaa  0ya0";
                        }
                        else
                        {
                            valueToUpdate = reader[j + 1].ToString();
                        }
                        // Replace changes every match, so if a stored record repeats the field or
                        // the subfield, each occurrence receives the same value. The value passes
                        // through sfFormatXmlString before it is placed in the XML.
                        string fieldCodeToUpdate = fieldRelator[j].Substring(0, 3);
                        string subfieldCodeToUpdate = fieldRelator[j].Substring(4, 1);
                        // The subfield is looked for up to the end of its field, whatever the
                        // field's indicator, across the line breaks of the skeleton built above.
                        DataInXml = Regex.Replace(DataInXml,
                            "(?<=<data-field tag='" + fieldCodeToUpdate + "' indicator='..'>(?:(?!</data-field>)[\\s\\S])*<subfield code='" + subfieldCodeToUpdate + "'>).*?(?=</subfield>)",
                            sfFormatXmlString(valueToUpdate));
                    }
                    reader.Close();

                    // The returned MARC is read from DataInMarc after this call. The sync caller
                    // also stores that same DataInMarc.
                    sfDataInXml2Marc(false);
                    result = DataInMarc;
                }
                else
                {
                    reader.Close();
                    //=================
                    //记录错误信息
                    //=================
                    ErrorInfo = Error_NoScRecord4Trsnalate;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }
        /// <summary>
        /// 将简目数据转换成入库Marc
        /// </summary>
        /// <param name="strItemID"></param>
        /// <returns></returns>
        protected string sfGenerateBookMarcFromSc(string strItemID)
        {
            string result = "";
            try
            {
                /**
                 * 如果存储旧MRC则原样装载,不存在则从简编数据生成
                 */
                string sql;
                SqlDataReader reader;
                string recordIdentifier, versionIdentifier;
                bool blnMarcFound;
                // Twelve pairs in the same field, '$', subfield form as the periodical list, read
                // by the loop below in this order.
                string[] fieldRelator = new string[12]{"010$a"
                    ,"200$a"
                    ,"200$f"
                    ,"210$a"
                    ,"210$c"
                    ,"210$d"
                    ,"690$a"
                    ,"905$f"     
                    ,"215$d"
                    ,"205$a"
                    ,"215$a"
                    ,"010$d"
                };
                /**
                 * 如果存储旧MRC则原样装载,不存在则从简目数据生成
                 */
                sql = "SELECT MarcData FROM Bib_Marc_book WHERE ItemID=" + int.Parse(strItemID);
                reader = SqlHelper.ExecuteReader(l_SqlConnection, CommandType.Text, sql);
                blnMarcFound = reader.Read();
                if (blnMarcFound)
                {
                    DataInMarc = reader["MarcData"].ToString();
                }
                reader.Close();

                /**
                 * 判断Marc是否已经存在	
                 */
                int i;
                string valueToUpdate, fieldCodeToUpdate, subfieldCodeToUpdate;
                // As in the periodical generator, a stored record is converted and edited in
                // place, keeping any fields outside the twelve pairs; only a record with no stored
                // MARC gets the skeleton.
                if (blnMarcFound)
                {
                    sfDataInMarc2Xml();
                }
                else
                {
                    // Record and version identifiers are generated only for a new record, so a
                    // stored MARC keeps its own 001 and 005.
                    recordIdentifier = sfGetRecordIdentifier(int.Parse(strItemID));
                    versionIdentifier = sfGetVersionIdentifier();
                    DataInXml = "<?xml version='1.0' encoding='gb2312'?>\r\n";
                    DataInXml = DataInXml + "<marc header=''>\r\n";
                    DataInXml = DataInXml + "<control-field tag='001'>" + recordIdentifier + "</control-field>\r\n";
                    DataInXml = DataInXml + "<control-field tag='005'>" + versionIdentifier + "</control-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='010' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='d'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='100' indicator='0 '>\r\n";
                    // 100$a begins with the current date as eight digits. Each part is built by
                    // adding 10000 to the year, or 100 to the month or day, and dropping the first
                    // character: month 3 gives "103" and then "03". A fixed string follows the
                    // date.
                    DataInXml = DataInXml + "<subfield code='a'>" + ((10000 + DateTime.Now.Year).ToString()).Substring(1, 4) +
                        ((DateTime.Now.Month + 100).ToString()).Substring(1, 2) + ((DateTime.Now.Day + 100).ToString()).Substring(1, 2) +
                        "d2004    km y0chiy50      ea" + "</subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='101' indicator='0 '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'>" + "chi" + "</subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='102' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'>" + "CN" + "</subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='200' indicator='1 '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='f'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='205' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    // 210$b is in the skeleton but not in the pair list, so it stays empty in a
                    // new record.
                    DataInXml = DataInXml + "<data-field tag='210' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='b'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='c'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='d'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='215' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "<subfield code='d'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='690' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='a'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + "<data-field tag='905' indicator='  '>\r\n";
                    DataInXml = DataInXml + "<subfield code='f'></subfield>\r\n";
                    DataInXml = DataInXml + "</data-field>\r\n";

                    DataInXml = DataInXml + STRING_MARC_TAIL;
                }
                // A missing catalogue row leaves the result empty, whether or not a stored MARC
                // was loaded above.
                sql = "SELECT * FROM Bib_Sc_Book WHERE ItemID=" + int.Parse(strItemID);
                reader = SqlHelper.ExecuteReader(l_SqlConnection, CommandType.Text, sql);
                if (reader.Read())
                {
                    // Column i+2 of the Bib_Sc_Book row feeds pair i, so columns 2 through 13 of
                    // that table must follow the order of fieldRelator, and the first two columns
                    // are not read.
                    for (i = 0; i <= 11; i++)
                    {
                        valueToUpdate = reader[i + 2].ToString();
                        fieldCodeToUpdate = fieldRelator[i].Substring(0, 3);
                        subfieldCodeToUpdate = fieldRelator[i].Substring(4, 1);
                        DataInXml = Regex.Replace(DataInXml,
                             "(?<=<data-field tag='" + fieldCodeToUpdate +
                             "' indicator='..'>(?:(?!</data-field>)[\\s\\S])*<subfield code='" + subfieldCodeToUpdate + "'>).*?(?=</subfield>)",
                              sfFormatXmlString(valueToUpdate));
                    }
                    reader.Close();
                    sfDataInXml2Marc(false);
                    result = DataInMarc;
                }
                else
                {
                    reader.Close();

                    ErrorInfo = Error_NoScRecord4Trsnalate;
                }

            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
        #endregion
    }

}
