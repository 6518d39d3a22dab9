/*
 * Fetches one record's details from a configured data source and exposes them as a title, a
 * secrecy value, flat text, an XML fragment and an optional full-text link. ExecFetchDetailInfo
 * loads the project and has ExecFetchDetailField build the field-name and caption lists, which run
 * in parallel. It then turns the id field/value pairs into a WHERE condition and passes it to the
 * SQL Server, ODBC, Oracle or Kbase fetcher chosen by project type. The fetcher reads the first
 * matching row, fills the l_ fields behind the read-only properties, and expands the source's path
 * and flag templates against that row through ExecTranslateFormattedString. Exceptions are caught
 * inside ExecFetchDetailInfo and reported through ErrorInfo, so callers construct the object, call
 * ExecFetchDetailInfo, then read the properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using CalvaZa.Common;
using CalvaZa.Globals;
using CalvaZa.Lingo;
using System.Collections.Specialized;
using Microsoft.VisualBasic;
using System.Data.Odbc;
using System.Xml;
using CalvaZa;
using CalvaZa.NDataBridge;
using TPI;
using System.Data.OracleClient;

namespace CalvaZa.NDataBridge
{
    public sealed class RecordProcessor
    {
        //主要属性
	    private Int32 l_ProjectID;
        /// <summary>
        /// Compared against the DataBaseType values to pick a fetcher; the value 4 also stops the
        /// fetch early, right after the field lists are built.
        /// </summary>
        private Int32 l_ProjectType;
        /// <summary>
        /// One or more field names joined by " || ", paired by position with the parts of l_IdValue
        /// to locate the record.
        /// </summary>
        private string l_IdField;
        private string l_IdValue;
        private string l_ChiefTitle;
        private string l_FulltextLink;
        private string l_SecretLevel;
        private string l_DetailInfo;
        /// <summary>
        /// Serialized XML of the fetched row: a Record root holding one Element per non-blank
        /// field, with FieldType and Caption attributes.
        /// </summary>
        private string l_DetailInfoInXml;
        /// <summary>
        /// Empty after construction; set instead of throwing whenever a step fails, so callers
        /// check it after ExecFetchDetailInfo.
        /// </summary>
        private string l_ErrorInfo;
        /// <summary>
        /// Created in ExecFetchDetailInfo; ExecFetchDetailField and every fetcher read it, so none
        /// of them can run before that call sets it.
        /// </summary>
        LingoProject baseProject;

	    /// <summary>
	    /// Display field names joined by " || ", built by ExecFetchDetailField. It is only appended
	    /// to, so a second ExecFetchDetailInfo on the same instance would add the fields again.
	    /// </summary>
	    private string DetailFields="";
	    /// <summary>
	    /// Captions joined by " || ", kept in step with DetailFields so caption i belongs to field
	    /// i.
	    /// </summary>
	    private string DetailFieldTitles= "";
	    /// <summary>
	    /// The project's title field; its value goes to ChiefTitle and is kept out of DetailInfo.
	    /// </summary>
	    private string ChiefTitleField="";
	    /// <summary>
	    /// Holds the path template taken from the source and is then overwritten by its expanded
	    /// text for the current row.
	    /// </summary>
	    private string FulltextPath="";
	    /// <summary>
	    /// Holds the flag template and then its expanded text; a non-empty result lets the path
	    /// become FulltextLink.
	    /// </summary>
	    private string FulltextFlag="";
        /// <summary>
        /// Reset at the start of each translation, so it only describes the most recent
        /// ExecTranslateFormattedString call.
        /// </summary>
        private string FunctionError = "";

        //Property ChiefTitle
        public string ChiefTitle
        {
            get
            {
                return l_ChiefTitle;
            }
        }
        //Property FulltextLink
        public string FulltextLink
        {
            get
            {
                return l_FulltextLink;
            }
        }
        //Property ErrorInfo
        public string ErrorInfo
        {
            get
            {
                return l_ErrorInfo;
            }
        }
        //Property DetailInfo
        public string DetailInfo
        {
            get
            {
                return l_DetailInfo;
            }
        }
        //Property SecretLevel
        public string SecretLevel
        {
            get
            {
                return l_SecretLevel;
            }
        }
        //Property SecurityLevelCode
        public int SecurityLevelCode
        {
            get
            {
                // Worked out on every read from the current l_SecretLevel, which is still "" until
                // a fetch finds a security field with a value.
                return mySecurity.GetSecurityLevelCode(l_SecretLevel);
            }
        }
        //Property SecurityLevelName
        public string SecurityLevelName
        {
            get
            {
                // Same source as SecurityLevelCode, asking mySecurity for the name instead of the
                // code.
                return mySecurity.GetSecurityLevelName(l_SecretLevel);
            }
        }
        //Property DetailInfoInXml
        public string DetailInfoInXml
        {
            get
            {
                return l_DetailInfoInXml;
            }
        }


        //构造函数
	    public RecordProcessor(Int32 iProjectID,Int32 iProjectType,string iIdField,string iIdValue)
	    {
            // The constructor only stores the locator; nothing is queried until
            // ExecFetchDetailInfo runs.
            l_ProjectID = iProjectID;
            l_ProjectType = iProjectType;
            l_IdField = iIdField;
            l_IdValue = iIdValue;
            // Outputs start as "" rather than null, so a fetch that stops early still leaves every
            // property readable as an empty string.
            l_ChiefTitle = "";
            l_FulltextLink = "";
            l_SecretLevel = "";
            l_ErrorInfo = "";
            l_DetailInfo = "";
            l_DetailInfoInXml = "";
	    }

        //最主要的执行过程，获取记录详细信息
	    public void ExecFetchDetailInfo(bool blnWirteViewRecordLog)
	    {
		    try
		    {
                // A non-positive project id makes the whole call a no-op, and ErrorInfo stays
                // empty.
                if (l_ProjectID > 0)
                {
                    // The fetchers build their source objects from this field, so it must be set
                    // before any of them runs.
                    baseProject = new LingoProject(l_ProjectID, SiteInfo.dbConnection);

                    //获取显信息字段列表 
                    if (this.ExecFetchDetailField())
                    {
                        //云库显示方式特殊
                        if (l_ProjectType == 4)
                        {
                            // For this project type only the field lists are prepared; no row is
                            // read, so the title, detail and link properties stay empty.
                            return; //不再往下执行
                        }
                        SQLBuilder iBuilder = new SQLBuilder();

                        //不需要经过logic处理的SQL语句
                        string condition = "", strItem = "";

                        //允许同时定位多条记录，记录间用双竖线区分
                        string[] arrField = l_IdField.Split(new string[] { " || " }, StringSplitOptions.None);
                        // arrValue[i] is read for each field position, so the value string needs
                        // at least as many " || " parts as the field string; a shorter one raises
                        // an exception that the outer catch puts into ErrorInfo.
                        string[] arrValue = l_IdValue.Split(new string[] { " || " }, StringSplitOptions.None);

                        LingoProject project = new LingoProject(l_ProjectID, SiteInfo.dbConnection);
                        for (int i = 0; i < arrField.Length; i++)
                        {
                            // Each pair becomes an exact-match condition. For example, fields "ID
                            // || YEAR" with values "12 || 2001" give two items joined as item1 AND
                            // item2.
                            strItem = iBuilder.BuildSingleCondition(project, arrField[i], arrValue[i], "完全匹配");
                            // Items that come back empty are left out, so a pair that yields
                            // nothing does not add a dangling AND.
                            if (strItem != "")
                            {
                                condition = (condition == "") ? strItem : condition + " AND " + strItem;
                            }
                        }
                        // With no usable condition the query would have an empty WHERE, so the
                        // fetch stops here with the failure message.
                        if (condition == "")
                        {
                            l_ErrorInfo = "获取记录的详细信息失败";
                            return;
                        }
                        //执行获取记录详细信息过程
                        switch (l_ProjectType)
                        {
                            //sqlserver
                            case (int)DataBaseType.MsSqlServer:
                                this.ExecFetchDetailInfoOfSQL(condition);
                                break;
                            //odbc
                            case (int)DataBaseType.Odbc:
                                this.ExecFetchDetailInfoOfODBC(condition);
                                break;
                            //oracle
                            case (int)DataBaseType.OracleDb:
                                this.ExecFetchDetailInfoOfOracle(condition);
                                break;
                            //kbase
                            case (int)DataBaseType.Kbase:
                                this.ExecFetchDetailInfoOfKbase(condition);
                                break;
                        }
                    }
                    else
                    {
                        l_ErrorInfo = "获取记录的详细信息失败";
                        return;
                    }
                }
		    }
            catch (Exception ex)
		    {
                // Only the message reaches callers; the full exception goes to the error log.
                l_ErrorInfo = ex.Message;
			    ErrorProcessor.sfWriteErrorLog(ex, "");
		    }
	    }

        //获取SqlServer数据源中的记录的详细信息
	    private void ExecFetchDetailInfoOfSQL(string Condition)
	    {
            // Declared outside the try so the finally block can close it whether the query
            // succeeds, finds no row or throws.
            SqlDataReader reader = null;
		    try
		    {
                IdtsMsSql dtsBase = new IdtsMsSql(baseProject);

			    //验证数据库连接
			    if (dtsBase.ValidConnection()=="")
			    {
				    // The table name is bracket-quoted for SQL Server; the condition built by
				    // ExecFetchDetailInfo is appended as is.
				    string sql="SELECT * FROM ["+ dtsBase.Source_RecordSet +"] WHERE "+ Condition ;
				    reader=SqlHelper.ExecuteReader(dtsBase.Source_ConnectionString,CommandType.Text,sql);

                    XmlDocument doc = new XmlDocument();
                    // The declaration names gb2312 encoding, and doc.OuterXml below returns the
                    // declaration along with the Record element.
                    doc.LoadXml("<?xml version=\"1.0\" encoding=\"gb2312\"?><Record></Record>");
                    XmlElement root = doc.DocumentElement;

                    StringBuilder FieldContent = new StringBuilder();
				    // Only the first matching row is used; any further rows are ignored.
				    if (reader.Read())
				    {
					    // Empty names are dropped from the field list while the caption split
					    // keeps empty entries, and CaptionArr[i] is read by the same index as
					    // FieldArr[i].
					    string[] FieldArr = this.DetailFields.Split(new string[] { " || " }, StringSplitOptions.RemoveEmptyEntries);
					    string[] CaptionArr=this.DetailFieldTitles.Split(new string[] { " || " }, StringSplitOptions.None);

					    string FieldValue;
					    for (int i=0;i<= FieldArr.Length-1;i++)
					    {
						    //取字段值,并将ASCII码为[0]的字符去掉
						    FieldValue=ExecSqlNullToEmpty(reader,FieldArr[i]);
						    // Blank values produce neither XML nor detail text, so the XML can
						    // hold fewer elements than the field list.
						    if (FieldValue.Trim()!="")
						    {
                                string strFieldType = "normal";
                                //写入文献字段类型
                                if (FieldArr[i] == dtsBase.Source_SecurityField)
                                {
                                    //识别为密级字段
                                    l_SecretLevel = FieldValue;
                                    strFieldType = "security";
                                }

							    if (FieldArr[i]==ChiefTitleField)
							    {
								    l_ChiefTitle = FieldValue;
                                    strFieldType = "title";
							    }
							    else
							    {
                                    // Each value is followed by a space and the whole text is
                                    // trimmed after the loop; values "A" and "B" give "A B", the
                                    // same spacing the other fetchers produce by joining.
                                    FieldContent.Append(FieldValue + " ");
							    }
							
							    //生成详细信息Xml
								XmlElement element = doc.CreateElement("Element");
                                element.InnerText = FieldValue;
								XmlAttribute att=doc.CreateAttribute("FieldType");
								att.Value=strFieldType;
								element.Attributes.Append(att);
								att=doc.CreateAttribute("Caption");
								att.Value=CaptionArr[i];
								element.Attributes.Append(att);
								root.AppendChild(element);
						    }
					    }
					    // Only non-title values are here; the title goes to ChiefTitle alone.
					    l_DetailInfo = FieldContent.ToString().Trim();

                        //从数据源链接文件处获取关联的全文路径
                        FulltextFlag = dtsBase.Source_objFileFlag;
                        FulltextPath = dtsBase.Source_objFileProfile;
                        // An empty path template means the source has no full text, so
                        // FulltextLink stays "" and no error is set.
                        if (FulltextPath != "")
                        {
                            // Expands the template against the row the reader is still on, which
                            // is why this has to happen before the reader is closed in finally.
                            FulltextPath = this.ExecTranslateFormattedString(ref reader, FulltextPath);
                            if (FulltextPath == "")
                            {
                                // The detail text and XML are still produced when only the path
                                // expansion fails.
                                l_ErrorInfo = "全文路径解析错误";
                            }
                            else
                            {
                                // With no flag template the expanded path is used as is.
                                if (FulltextFlag == "")
                                {
                                    l_FulltextLink = FulltextPath;
                                }
                                else
                                {
                                    FulltextFlag = this.ExecTranslateFormattedString(ref reader, FulltextFlag);
                                    // The flag works as a gate: if its expansion is empty, for
                                    // example because the column it names is blank, no link is set
                                    // and no error is reported.
                                    if (FulltextFlag != "")
                                    {
                                        l_FulltextLink = FulltextPath;
                                    }
                                }
                            }
                        }
                        // Set only on the found-row branch, so a missing record leaves the XML as
                        // "".
                        l_DetailInfoInXml = doc.OuterXml;
				    }
				    else
				    {
                        l_ErrorInfo = "获取记录的详细信息失败";
				    }
			    }
			    else
			    {
				    l_ErrorInfo = "无法打开到数据源的连接，获取文献详细信息失败！";
			    }
		    }
		    catch (Exception ex)
		    {
                l_ErrorInfo = ex.Message;
			    ErrorProcessor.sfWriteErrorLog(ex,"");
		    }
            finally
            {
                // Runs on every exit from the try, including early returns and exceptions.
                if (reader != null) reader.Close();
            }
	    }

        //获取Kbase数据源中的记录的详细信息
        private void ExecFetchDetailInfoOfKbase(string Condition)
	    {
		    try
		    {
			    IdtsKbase dtsBase = new IdtsKbase(baseProject);

                // This source is reached through the client object instead of an ADO.NET
                // connection, so it has no ValidConnection check; a failed Connect goes to the
                // else branch below.
                TPI.Client kbClient = new TPI.Client();
                if (kbClient.Connect(dtsBase.Source_HostDsnService, 4567, dtsBase.Source_Account, dtsBase.Source_Password))
                {
                    try
                    {
                        // Unlike the SQL Server query, the table name is not bracket-quoted.
                        string sql = "SELECT * FROM " + dtsBase.Source_RecordSet + " WHERE " + Condition;
                        RecordSet rsKb = kbClient.OpenRecordSet(sql);

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml("<?xml version=\"1.0\" encoding=\"gb2312\"?><Record></Record>");
                        XmlElement root = doc.DocumentElement;

                        // A count above zero is treated as found, and the values are read through
                        // rsKb.GetValue.
                        if (rsKb.GetCount() > 0)
                        {
                            string[] FieldArr = this.DetailFields.Split(new string[] { " || " }, StringSplitOptions.RemoveEmptyEntries);
                            string[] CaptionArr = this.DetailFieldTitles.Split(new string[] { " || " }, StringSplitOptions.None);

                            string FieldValue;
                            for (int i = 0; i <= FieldArr.Length - 1; i++)
                            {
                                //取字段值
                                FieldValue = rsKb.GetValue(FieldArr[i]);
                                if (FieldValue.Trim() != "")
                                {
                                    string strFieldType = "normal";
                                    //写入文献字段类型
                                    if (FieldArr[i] == dtsBase.Source_SecurityField)
                                    {
                                        //识别为密级字段
                                        l_SecretLevel = FieldValue;
                                        strFieldType = "security";
                                    }

                                    if (FieldArr[i] == ChiefTitleField)
                                    {
                                        l_ChiefTitle = FieldValue;
                                        strFieldType = "title";
                                    }
                                    else
                                    {
                                        // Joins values with one space; since l_DetailInfo starts
                                        // as "", the first value has no leading space.
                                        l_DetailInfo = (l_DetailInfo == "") ? FieldValue : l_DetailInfo + " " + FieldValue;
                                    }

                                    //生成详细信息Xml
                                    System.Xml.XmlElement element = doc.CreateElement("Element");
                                    element.InnerText = FieldValue;
                                    XmlAttribute att = doc.CreateAttribute("FieldType");
                                    att.Value = strFieldType;
                                    element.Attributes.Append(att);
                                    att = doc.CreateAttribute("Caption");
                                    att.Value = CaptionArr[i];
                                    element.Attributes.Append(att);
                                    root.AppendChild(element);
                                }
                            }

                            //生成详细页的全文路径
                            FulltextFlag = dtsBase.Source_objFileFlag;
                            FulltextPath = dtsBase.Source_objFileProfile;
                            if (FulltextPath != "")
                            {
                                // The record set is passed straight to the RecordSet overload,
                                // which looks up fields directly instead of copying the row into a
                                // dictionary first.
                                FulltextPath = this.ExecTranslateFormattedString(ref rsKb, FulltextPath);
                                if (FulltextPath == "")
                                {
                                    l_ErrorInfo = "全文路径解析错误";
                                }
                                else
                                {
                                    if (FulltextFlag == "")
                                    {
                                        l_FulltextLink = FulltextPath;
                                    }
                                    else
                                    {
                                        FulltextFlag = this.ExecTranslateFormattedString(ref rsKb, FulltextFlag);
                                        if (FulltextFlag != "")
                                        {
                                            l_FulltextLink = FulltextPath;
                                        }
                                    }
                                }
                            }
                            // Set only after both the field loop and the link step have finished.
                            l_DetailInfoInXml = doc.OuterXml;
                            rsKb.Close();
                        }
                        else
                        {
                            l_ErrorInfo = "获取记录的详细信息失败";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors inside the session put their message into ErrorInfo without
                        // writing to the error log; kbClient.Close below still runs after this
                        // catch.
                        l_ErrorInfo = ex.Message;
                    }
                    kbClient.Close();
                }
                else
                {
                   l_ErrorInfo = "获取记录的详细信息失败";
                }
            }
		    catch (Exception ex)
		    {
			    // This outer catch logs the exception but leaves ErrorInfo as it was.
			    ErrorProcessor.sfWriteErrorLog(ex,"");
		    }
	    }

        //获取Odbc数据源中的记录的详细信息
        private void ExecFetchDetailInfoOfODBC(string Condition)
	    {
            try
            {
                IdtsOdbc dtsBase = new IdtsOdbc(baseProject);

                //数据库连接有效则继续
                if (dtsBase.ValidConnection() == "")
                {
                    // The condition is used exactly as ExecFetchDetailInfo built it; the table
                    // name is not quoted.
                    string sql = "SELECT * FROM " + dtsBase.Source_RecordSet + " WHERE " + Condition;
                    OdbcConnection connection = new OdbcConnection(dtsBase.Source_ConnectionString);
                    OdbcCommand command = new OdbcCommand(sql, connection);

                    // An exception from Open skips the inner try and reaches the outer catch,
                    // which records the driver's message.
                    connection.Open();
                    try
                    {
                        OdbcDataReader reader = command.ExecuteReader();
                        // As with SQL Server, only the first row is read.
                        if (reader.Read())
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml("<?xml version=\"1.0\" encoding=\"gb2312\"?><Record></Record>");
                            XmlElement root = doc.DocumentElement;

                            string[] FieldArr = this.DetailFields.Split(new string[] { " || " }, StringSplitOptions.RemoveEmptyEntries);
                            string[] CaptionArr = this.DetailFieldTitles.Split(new string[] { " || " }, StringSplitOptions.None);

                            string FieldValue;
                            for (int i = 0; i <= FieldArr.Length - 1; i++)
                            {
                                //取字段值,并将ASCII码为[0]的字符去掉
                                FieldValue = this.ExecSqlNullToEmpty(reader, FieldArr[i]);
                                if (FieldValue.Trim() != "")
                                {
                                    string strFieldType = "normal";
                                    //写入文献字段类型
                                    if (FieldArr[i] == dtsBase.Source_SecurityField)
                                    {
                                        //识别为密级字段
                                        l_SecretLevel = FieldValue;
                                        strFieldType = "security";
                                    }

                                    if (FieldArr[i] == ChiefTitleField)
                                    {
                                        l_ChiefTitle = FieldValue;
                                        strFieldType = "title";
                                    }
                                    else
                                    {
                                        l_DetailInfo = (l_DetailInfo == "") ? FieldValue : l_DetailInfo + " " + FieldValue;
                                    }

                                    //生成详细信息Xml
                                    System.Xml.XmlElement element = doc.CreateElement("Element");
                                    element.InnerText = FieldValue;
                                    XmlAttribute att = doc.CreateAttribute("FieldType");
                                    att.Value = strFieldType;
                                    element.Attributes.Append(att);
                                    att = doc.CreateAttribute("Caption");
                                    att.Value = CaptionArr[i];
                                    element.Attributes.Append(att);
                                    root.AppendChild(element);
                                }
                            }

                            //从数据源链接文件处获取关联的全文路径
                            FulltextFlag = dtsBase.Source_objFileFlag.Trim();
                            FulltextPath = dtsBase.Source_objFileProfile.Trim();
                            if (FulltextPath != "")
                            {
                                // Must happen while the reader is still open and on the current
                                // row; reader.Close comes after this block.
                                FulltextPath = this.ExecTranslateFormattedString(ref reader, FulltextPath);
                                if (FulltextPath == "")
                                {
                                    l_ErrorInfo = "全文路径解析错误";
                                }
                                else
                                {
                                    if (FulltextFlag == "")
                                    {
                                        l_FulltextLink = FulltextPath;
                                    }
                                    else
                                    {
                                        FulltextFlag = this.ExecTranslateFormattedString(ref reader, FulltextFlag);
                                        if (FulltextFlag != "")
                                        {
                                            l_FulltextLink = FulltextPath;
                                        }
                                    }
                                }
                            }
                           
                            l_DetailInfoInXml = doc.OuterXml;
                        }
                        else
                        {
                            l_ErrorInfo = "获取记录的详细信息失败";
                        }
                        // Not reached when the reader throws; the catch then skips it and only the
                        // connection is closed.
                        reader.Close();
                    }
                    catch (Exception)
                    {
                        // Any exception while reading is reported with the generic failure message
                        // instead of the driver's message.
                        l_ErrorInfo = "获取记录的详细信息失败";
                    }
                    // Runs after the inner try/catch whatever happened while reading, as long as
                    // Open succeeded.
                    connection.Close();
                }
                else
                {
                    l_ErrorInfo = "无法打开到数据源的连接，获取文献详细信息失败！";
                }
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        //获取Oracle数据源中的记录的详细信息
        private void ExecFetchDetailInfoOfOracle(string Condition)
        {
            try
            {
                IdtsOracle dtsBase = new IdtsOracle(baseProject);

                //数据库连接有效则继续
                if (dtsBase.ValidConnection() == "")
                {
                    // Same query shape as the ODBC fetcher; the table name comes unquoted from the
                    // source settings.
                    string sql = "SELECT * FROM " + dtsBase.Source_RecordSet + " WHERE " + Condition;
                    OracleConnection connection = new OracleConnection(dtsBase.Source_ConnectionString);
                    OracleCommand command = new OracleCommand(sql, connection);

                    // A failure here reaches the outer catch, which records the provider's message
                    // and logs it.
                    connection.Open();
                    try
                    {
                        OracleDataReader reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml("<?xml version=\"1.0\" encoding=\"gb2312\"?><Record></Record>");
                            XmlElement root = doc.DocumentElement;

                            string[] FieldArr = this.DetailFields.Split(new string[] { " || " }, StringSplitOptions.RemoveEmptyEntries);
                            string[] CaptionArr = this.DetailFieldTitles.Split(new string[] { " || " }, StringSplitOptions.None);

                            string FieldValue;
                            for (int i = 0; i <= FieldArr.Length - 1; i++)
                            {
                                //取字段值,并将ASCII码为[0]的字符去掉
                                FieldValue = this.ExecSqlNullToEmpty(reader, FieldArr[i]);
                                if (FieldValue.Trim() != "")
                                {
                                    string strFieldType = "normal";
                                    //写入文献字段类型
                                    if (FieldArr[i] == dtsBase.Source_SecurityField)
                                    {
                                        //识别为密级字段
                                        l_SecretLevel = FieldValue;
                                        strFieldType = "security";
                                    }

                                    if (FieldArr[i] == ChiefTitleField)
                                    {
                                        l_ChiefTitle = FieldValue;
                                        strFieldType = "title";
                                    }
                                    else
                                    {
                                        l_DetailInfo = (l_DetailInfo == "") ? FieldValue : l_DetailInfo + " " + FieldValue;
                                    }

                                    //生成详细信息Xml
                                    System.Xml.XmlElement element = doc.CreateElement("Element");
                                    element.InnerText = FieldValue;
                                    XmlAttribute att = doc.CreateAttribute("FieldType");
                                    att.Value = strFieldType;
                                    element.Attributes.Append(att);
                                    att = doc.CreateAttribute("Caption");
                                    att.Value = CaptionArr[i];
                                    element.Attributes.Append(att);
                                    root.AppendChild(element);
                                }
                            }

                            //从数据源链接文件处获取关联的全文全文路径,并在路径根据相应字段替换掉对应部分
                            FulltextFlag = dtsBase.Source_objFileFlag.Trim();
                            FulltextPath = dtsBase.Source_objFileProfile.Trim();
                            if (FulltextPath != "")
                            {
                                // Copies the current row's columns into a dictionary and expands
                                // the template against it.
                                FulltextPath = this.ExecTranslateFormattedString(ref reader, FulltextPath);
                                if (FulltextPath == "")
                                {
                                    l_ErrorInfo = "全文路径解析错误";
                                }
                                else
                                {
                                    if (FulltextFlag == "")
                                    {
                                        l_FulltextLink = FulltextPath;
                                    }
                                    else
                                    {
                                        FulltextFlag = this.ExecTranslateFormattedString(ref reader, FulltextFlag);
                                        if (FulltextFlag != "")
                                        {
                                            l_FulltextLink = FulltextPath;
                                        }
                                    }
                                }
                            }
                            l_DetailInfoInXml = doc.OuterXml;
                        }
                        else
                        {
                            l_ErrorInfo = "获取记录的详细信息失败";
                        }
                        reader.Close();
                    }
                    catch (Exception)
                    {
                        // The generic message replaces the provider's exception text, and nothing
                        // is logged on this path.
                        l_ErrorInfo = "获取记录的详细信息失败";
                    }
                    connection.Close();
                }
                else
                {
                    l_ErrorInfo = "无法打开到数据源的连接，获取文献详细信息失败！";
                }
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        //获取显示方式加工记录时所需执行的方法
        private bool ExecFetchDetailField()
	    {
		    try
		    {
			    LingoFieldInfo DetailField;
                // The title field comes from the project itself, not from the per-field flags
                // below.
                ChiefTitleField = baseProject.Source_TitleField;

			    //循环获取显示方式中指定的字段名、题名、密级字段及附属路径字段
                foreach (KeyValuePair<string, LingoFieldInfo> item in baseProject.Source_FieldInfo)
                {
                    DetailField = item.Value;
                    // A field is listed if it is shown in details, is the security field or is the
                    // title field, so the fetchers always see the title and security columns when
                    // those flags are set.
                    if (DetailField.IsShowInDetail || DetailField.IsSecurityField || DetailField.IsTitleField)
                    {
                        // Titles must be updated before names because both use DetailFields == ""
                        // to spot the first entry. If the order were swapped, the first caption
                        // would become " || Caption" and every caption would be one slot off its
                        // field.
                        DetailFieldTitles = (DetailFields == "") ? DetailField.FieldCaption : DetailFieldTitles + " || " + DetailField.FieldCaption;
                        DetailFields = (DetailFields == "") ? DetailField.FieldName : DetailFields + " || " + DetailField.FieldName;

                    }
                }
			    // Success depends only on the title field being set; an empty field list still
			    // returns true.
			    if (ChiefTitleField != "")
			    {
				    return true;
			    }
			    else
			    {
				    return false;
			    }
		    }
		    catch (Exception ex)
		    {
			    ErrorProcessor.sfWriteErrorLog(ex, "");
			    // On an exception ExecFetchDetailInfo sees false and reports the generic failure.
			    return false;
		    }
	    }

        //sqlserver数据库专用，将字段Null值以""形式返回
        public string ExecSqlNullToEmpty(SqlDataReader reader, string strFieldName)
        {
            // GetOrdinal throws IndexOutOfRangeException when the column is absent, so callers
            // must list only columns the query returns.
            if (!reader.IsDBNull(reader.GetOrdinal(strFieldName)))
            {
                //去除('\0')空格
                return reader[strFieldName].ToString().Replace("\0", "");
            }
            else
            {
                return "";
            }
        }

        //odbc数据库专用，将字段Null值以""形式返回
        public string ExecSqlNullToEmpty(OdbcDataReader reader, string strFieldName)
        {
            // Same rule as the SQL Server overload: a missing column throws, DBNull becomes "".
            if (!reader.IsDBNull(reader.GetOrdinal(strFieldName)))
            {
                //去除('\0')空格
                return reader[strFieldName].ToString().Replace("\0", "");
            }
            else
            {
                return "";
            }
        }

        //Oracle数据库专用，将字段Null值以""形式返回
        public string ExecSqlNullToEmpty(OracleDataReader reader, string strFieldName)
        {
            // Same rule for Oracle: a missing column throws, DBNull becomes "".
            if (!reader.IsDBNull(reader.GetOrdinal(strFieldName)))
            {
                //去除('\0')空格
                return reader[strFieldName].ToString().Replace("\0", "");
            }
            else
            {
                return "";
            }
        }

        //字典类型(加工处理过后的记录）专用，将字段Null值以""形式返回
        public string ExecSqlNullToEmpty(StringDictionary record, string strFieldName)
        {
            try
            {
                // StringDictionary keys are case-insensitive, so {id} and {ID} find the same
                // column; unlike the reader overloads, the value is trimmed and a missing key
                // gives "".
                return (record.ContainsKey(strFieldName)) ? record[strFieldName].ToString().Trim() : "";
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return "";
            }
        }

        //Kbase专用，将字段Null值以""形式返回
        public string ExecSqlNullToEmpty(RecordSet recordSet, string strFieldName)
        {
            try
            {
                // Any exception from the record set, such as an unknown field, is logged and
                // turned into "".
                return recordSet.GetValue(strFieldName).ToString();
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return "";
            }
        }

        //翻译格式化字符串,根据相应字段替换掉对应部分
        public string ExecTranslateFormattedString(ref SqlDataReader reader, string FulltextLink)
        {
            try
            {
                StringDictionary record = new StringDictionary();
                for (int i = 0; i <= reader.FieldCount - 1; i++)
                {
                    // StringDictionary.Add throws on a duplicate key, so a row with two columns of
                    // the same name sends this method to the catch and returns "".
                    record.Add(reader.GetName(i), this.ExecSqlNullToEmpty(reader, reader.GetName(i)));
                }
                // The dictionary is passed on and expanded by the StringDictionary overload.
                return this.ExecTranslateFormattedString(ref record, FulltextLink);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return "";
            }
        }

        //翻译格式化字符串,根据相应字段替换掉对应部分
        public string ExecTranslateFormattedString(ref OdbcDataReader reader, string FulltextLink)
        {
            try
            {
                StringDictionary record = new StringDictionary();
                for (int i = 0; i <= reader.FieldCount - 1; i++)
                {
                    // Same copy as the SQL Server overload: one dictionary entry per column of the
                    // current row.
                    record.Add(reader.GetName(i), this.ExecSqlNullToEmpty(reader, reader.GetName(i)));
                }
                return this.ExecTranslateFormattedString(ref record, FulltextLink);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return "";
            }
        }

        //翻译格式化字符串,根据相应字段替换掉对应部分
        public string ExecTranslateFormattedString(ref OracleDataReader reader, string FulltextLink)
        {
            try
            {
                StringDictionary record = new StringDictionary();
                for (int i = 0; i <= reader.FieldCount - 1; i++)
                {
                    // Copies the Oracle row column by column; names are matched without regard to
                    // case afterwards.
                    record.Add(reader.GetName(i), this.ExecSqlNullToEmpty(reader, reader.GetName(i)));
                }
                return this.ExecTranslateFormattedString(ref record, FulltextLink);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return "";
            }
        }

        //翻译格式化字符串,根据相应字段替换掉对应部分
        public string ExecTranslateFormattedString(ref RecordSet recordSet, string FulltextLink)
        {
            try
            {
                // Cleared so a parameter error from an earlier call does not carry over.
                FunctionError = "";
                string strItem, fieldName;

                //防止格式替换字符为全角字符
                FulltextLink = FulltextLink.Replace("＋", "+");

                //定义系统识别的替换字符，识别+号
                string[] StrArr = FulltextLink.Split('+');
                string TranStr="";
                for (int i = StrArr.GetLowerBound(0); i <= StrArr.GetUpperBound(0); i++)
                {
                    strItem = StrArr[i].Trim();
                    // An empty part, as in "a++b" or a trailing '+', makes the whole translation
                    // "".
                    if (strItem == "")
                    {
                        return "";
                    }

                    //Left函数
                    if (strItem.IndexOf("left(") + 1 == 1)
                    {
                        int iStart = strItem.IndexOf("{");
                        int iEnd = strItem.IndexOf("}");

                        // Missing braces, braces in the wrong order or empty "{}" make the result
                        // "" without setting FunctionError.
                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            return "";
                        }
                        fieldName = strItem.Substring(iStart + 1, iEnd - iStart - 1);

                        // The length is the text between the first comma and the first ')'; in
                        // left({CODE},2) that is "2".
                        iStart = strItem.IndexOf(",");
                        iEnd = strItem.IndexOf(")");
                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            this.FunctionError = "LEFT函数参数错误";
                            return "";
                        }
                        // Text that is not a number makes int.Parse throw, and the catch returns
                        // "".
                        int Len = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));
                        if (Len <= 0)
                        {
                            this.FunctionError = "LEFT函数参数错误";
                            return "";
                        }

                        // Strings.Left returns the whole value when it is shorter than Len, so
                        // left({CODE},9) on "AB123" gives "AB123".
                        strItem = Strings.Left(this.ExecSqlNullToEmpty(recordSet, fieldName), Len);
                    }

                    //Right函数
                    if (strItem.IndexOf("right(") + 1 == 1)
                    {
                        int iStart = strItem.IndexOf("{");
                        int iEnd = strItem.IndexOf("}");

                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            return "";
                        }
                        fieldName = strItem.Substring(iStart + 1, iEnd - iStart - 1);

                        iStart = strItem.IndexOf(",");
                        iEnd = strItem.IndexOf(")");
                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            this.FunctionError = "RIGHT函数参数错误";
                            return "";
                        }
                        int Len = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));
                        if (Len <= 0)
                        {
                            this.FunctionError = "RIGHT函数参数错误";
                            return "";
                        }

                        // right({CODE},3) on "AB123" gives "123"; if Len is longer than the value,
                        // the whole value is returned.
                        strItem = Strings.Right(this.ExecSqlNullToEmpty(recordSet, fieldName), Len);
                    }

                    //Mid函数
                    if (strItem.IndexOf("mid(") + 1 == 1)
                    {
                        int iStart = strItem.IndexOf("{");
                        int iEnd = strItem.IndexOf("}");

                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            // Unlike left and right, a malformed field reference in mid also sets
                            // FunctionError.
                            this.FunctionError = "MID函数参数错误";
                            return "";
                        }
                        fieldName = strItem.Substring(iStart + 1, iEnd - iStart - 1);

                        // The last comma and the last ')' are used, so a second comma marks the
                        // three-argument form.
                        iStart = strItem.LastIndexOf(",");
                        iEnd = strItem.LastIndexOf(")");
                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            this.FunctionError = "MID函数参数错误";
                            return "";
                        }

                        //判断MID函数类型
                        if (iStart > strItem.IndexOf(","))
                        {
                            int Len = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));

                            iStart = strItem.IndexOf(",");
                            iEnd = strItem.LastIndexOf(",");
                            int start = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));

                            // Start is 1-based as in Strings.Mid; a length of 0 is allowed and
                            // gives "".
                            if (start <= 0 || Len < 0)
                            {
                                this.FunctionError = "MID函数参数错误";
                                return "";
                            }
                            // mid({T},3,4) on "ABCDEFGH" gives "CDEF".
                            strItem = Strings.Mid(this.ExecSqlNullToEmpty(recordSet, fieldName), start, Len);
                        }
                        else
                        {
                            // In the two-argument form the start runs from the only comma to the
                            // last ')'; mid({T},3) on "ABCDEFGH" gives "CDEFGH". This branch has
                            // no start check, so a start of 0 or less reaches Strings.Mid, which
                            // throws, and the catch returns "".
                            int start = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));
                            strItem = Strings.Mid(this.ExecSqlNullToEmpty(recordSet, fieldName), start);
                        }
                    }

                    //数据项换位
                    if (strItem.IndexOf("{") + 1 == 1)
                    {
                        strItem = strItem.Replace("{", "");
                        strItem = strItem.Replace("}", "");
                        strItem = this.ExecSqlNullToEmpty(recordSet, strItem);
                        strItem = strItem.Trim();
                    }

                    // 字符换位
                    if (strItem.IndexOf("\"") + 1 == 1)
                    {
                        // A part starting with a quote is a literal; all quote characters in it
                        // are removed, so "docs/" becomes docs/.
                        strItem = strItem.Replace("\"", "");
                    }
                    // Text that matches no form is appended unchanged.
                    TranStr += strItem;
                }
                return TranStr;
            }
            catch (Exception ex)
            {
                // Unlike the StringDictionary overload, this catch does not copy the message into
                // FunctionError.
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return "";
            }
        }

        //翻译格式化字符串,根据相应字段替换掉对应部分
        public string ExecTranslateFormattedString(ref StringDictionary record, string FulltextLink)
        {
            // Stays "" until the loop finishes, so every early return and the catch path give "".
            string result="";
            try
            {
                FunctionError = "";
                string strItem, fieldName;

                //防止格式替换字符为全角字符
                FulltextLink = FulltextLink.Replace("＋", "+");

                //定义系统识别的替换字符，识别+号
                string[] StrArr = FulltextLink.Split('+');
                string TranStr="";
                for (int i = StrArr.GetLowerBound(0); i <= StrArr.GetUpperBound(0); i++)
                {
                    strItem = StrArr[i].Trim();
                    // An empty part from a doubled or trailing '+' makes the whole result "".
                    if (strItem == "")
                    {
                        return result;
                    }

                    //Left函数
                    if (strItem.IndexOf("left(") + 1 == 1)
                    {
                        int iStart = strItem.IndexOf("{");
                        int iEnd = strItem.IndexOf("}");

                        // Malformed or empty braces end the translation with "" and leave
                        // FunctionError unset.
                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            return result;
                        }
                        fieldName = strItem.Substring(iStart + 1, iEnd - iStart - 1);

                        iStart = strItem.IndexOf(",");
                        iEnd = strItem.IndexOf(")");
                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            this.FunctionError = "LEFT函数参数错误";
                            return result;
                        }
                        // int.Parse throws on a non-number; the catch below stores its message in
                        // FunctionError.
                        int Len = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));
                        if (Len <= 0)
                        {
                            this.FunctionError = "LEFT函数参数错误";
                            return result;
                        }

                        // The dictionary overload trims the looked-up value before Strings.Left
                        // cuts it.
                        strItem = Strings.Left(ExecSqlNullToEmpty(record, fieldName), Len);
                    }

                    //Right函数
                    if (strItem.IndexOf("right(") + 1 == 1)
                    {
                        int iStart = strItem.IndexOf("{");
                        int iEnd = strItem.IndexOf("}");

                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            return result;
                        }
                        fieldName = strItem.Substring(iStart + 1, iEnd - iStart - 1);

                        iStart = strItem.IndexOf(",");
                        iEnd = strItem.IndexOf(")");
                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            this.FunctionError = "RIGHT函数参数错误";
                            return result;
                        }
                        int Len = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));
                        if (Len <= 0)
                        {
                            this.FunctionError = "RIGHT函数参数错误";
                            return result;
                        }

                        // Values are trimmed before the cut, so right({CODE},3) on " AB123 " gives
                        // "123".
                        strItem = Strings.Right(ExecSqlNullToEmpty(record, fieldName), Len);
                    }

                    //Mid函数
                    if (strItem.IndexOf("mid(") + 1 == 1)
                    {
                        int iStart = strItem.IndexOf("{");
                        int iEnd = strItem.IndexOf("}");

                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            this.FunctionError = "MID函数参数错误";
                            return result;
                        }
                        fieldName = strItem.Substring(iStart + 1, iEnd - iStart - 1);

                        // The last comma and ')' decide between the two mid forms, as in the
                        // RecordSet overload.
                        iStart = strItem.LastIndexOf(",");
                        iEnd = strItem.LastIndexOf(")");
                        if (iStart == -1 || iEnd == -1 || iEnd < iStart || iEnd == iStart + 1)
                        {
                            this.FunctionError = "MID函数参数错误";
                            return result;
                        }

                        //判断MID函数类型
                        if (iStart > strItem.IndexOf(","))
                        {
                            int Len = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));

                            iStart = strItem.IndexOf(",");
                            iEnd = strItem.LastIndexOf(",");
                            // With mid({T},2,3) the start is the text between the two commas, "2",
                            // and the length after the last comma, "3".
                            int start = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));

                            if (start <= 0 || Len < 0)
                            {
                                this.FunctionError = "MID函数参数错误";
                                return result;
                            }
                            strItem = Strings.Mid(ExecSqlNullToEmpty(record, fieldName), start, Len);
                        }
                        else
                        {
                            int start = int.Parse(strItem.Substring(iStart + 1, iEnd - iStart - 1));
                            // A start of 0 or less makes Strings.Mid throw; the catch keeps result
                            // as "" and records the message.
                            strItem = Strings.Mid(ExecSqlNullToEmpty(record, fieldName), start);
                        }
                    }

                    //数据项换位
                    if (strItem.IndexOf("{") + 1 == 1)
                    {
                        strItem = strItem.Replace("{", "");
                        strItem = strItem.Replace("}", "");
                        // Brace-free name looked up without regard to case; a missing field gives
                        // "".
                        strItem = ExecSqlNullToEmpty(record, strItem);
                        strItem = strItem.Trim();
                    }

                    // 字符换位
                    if (strItem.IndexOf("\"") + 1 == 1)
                    {
                        strItem = strItem.Replace("\"", "");
                    }
                    // Parts are joined with no separator, so spaces between parts must be written
                    // inside quoted literals.
                    TranStr += strItem;
                }
                result = TranStr;
            }
            catch (Exception ex)
            {
                // The exception message is kept in FunctionError, so this overload reports parse
                // and lookup exceptions there as well as in the log.
                this.FunctionError = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
    }
}
