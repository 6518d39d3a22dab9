/*
 * Runs one paged search against the data source that a LingoProject describes, and builds a result
 * table of identifier values with detail columns. Unless DirectSearch is set, ExecSingleSearch
 * first builds or extends the stored WHERE condition, then dispatches on Source_DataType to a
 * query method for that source. Each query method counts the matches into RecCount, loads
 * identifier rows and hands them to ExecFillResultTable. That method cuts out the requested page,
 * adds six result columns and fills them for each row through RecordProcessor. Errors are not
 * thrown; they land in ErrorInfo, which ExecSingleSearch turns into its boolean result.
 */
namespace CalvaZa.Search
{
    using CalvaZa;
    using CalvaZa.Common;
    using CalvaZa.Lingo;
    using CalvaZa.NDataBridge;
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Data.Odbc;
    using System.Data.OracleClient;
    using System.Data.SqlClient;

    public class SingleSearch
    {
        private string l_ErrorInfo;
        private long l_GuestID;
        private string l_IdentifierField;
        /// <summary>
        /// Taken from the project's title field and compared with each identifier column when
        /// IdentifierValue is built.
        /// </summary>
        private string l_ChiefField;
        private string l_FetchFields;
        private string l_Field;
        /// <summary>
        /// The WHERE condition of the latest search, without the WHERE keyword. For the SQL Server,
        /// ODBC and Oracle queries, an empty string means no filter.
        /// </summary>
        private string l_LastCondition;
        private string l_Operator;
        private CalvaZa.Lingo.LingoProject l_Project;
        private int l_RecCount;
        /// <summary>
        /// Joins a second search's condition to the previous one. ExecSingleSearch overwrites it
        /// with a space-padded form.
        /// </summary>
        private string l_Relation;
        private System.Data.DataTable l_ResultTable;
        private bool l_SecondSearch;
        private string l_Word;
        /// <summary>
        /// Each word of the current search chain, joined by "##"; a new chain starts whenever
        /// SecondSearch is false.
        /// </summary>
        private string l_WordPool;
        /// <summary>
        /// When true, ExecSingleSearch skips building a condition and queries with LastCondition
        /// exactly as the caller set it.
        /// </summary>
        private bool l_DirectSearch;
        private int l_PageIndex;
        private int l_PageSize;

        /// <summary>
        /// The identifier, chief and fetch fields are copied from the project only here, so a later
        /// change to the Project property does not update them. A null project makes the first copy
        /// throw, and the remaining defaults are then left unset.
        /// </summary>
        public SingleSearch(LingoProject iProject)
        {
            try
            {
                this.l_ErrorInfo = "";
                this.l_GuestID = 0L;
                this.l_Project = iProject;
                this.l_IdentifierField = l_Project.Source_IdField;
                this.l_ChiefField = l_Project.Source_TitleField;
                this.l_FetchFields = l_Project.Source_FetchFields;
                this.l_Field = "";
                this.l_Operator = "";
                this.l_Word = "";
                this.l_WordPool = "";
                this.l_Relation = "";
                this.l_LastCondition = "";
                // Pages are 1-based: page 1 covers rows 0 to PageSize-1.
                this.PageIndex = 1;
                this.PageSize = 10;
                this.l_RecCount = 0;
                this.l_SecondSearch = false;
                this.DirectSearch = true;
                this.l_ResultTable = null;
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = Microsoft.VisualBasic.Information.Err().Description;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// Returns true when the query left ErrorInfo empty or equal to one accepted message;
        /// otherwise ErrorInfo explains the failure. A Source_DataType that matches no case runs no
        /// query, so ErrorInfo stays empty and the result is true while ResultTable is unchanged.
        /// </summary>
        public bool ExecSingleSearch()
        {
            bool result;
            try
            {
                string condition;
                this.l_ErrorInfo = "";
                if (!this.DirectSearch)
                {
                    if (this.SecondSearch)
                    {
                        // Example: pool "a" and word "b" in a second search give "a##b".
                        this.l_WordPool = this.l_WordPool + "##" + this.l_Word;
                    }
                    else
                    {
                        this.l_WordPool = this.l_Word;
                    }
                    SQLBuilder builder = new SQLBuilder();
                    // An empty word yields an empty condition, which is not combined below. In a
                    // second search, LastCondition then becomes empty and the query runs
                    // unfiltered.
                    if (this.l_Word == "")
                    {
                        condition = "";
                    }
                    else
                    {
                        condition = builder.BuildComplexCondition(this.l_Project, this.l_Field, this.l_Word, this.l_Operator);
                    }
                    if (this.SecondSearch && (condition != ""))
                    {
                        // Trim and ToUpper let the check match regardless of case and of the
                        // padding an earlier call added. For Kbase sources, "AND NOT" becomes "
                        // NOT ".
                        if ((this.Relation.Trim().ToUpper() == "AND NOT") && (this.l_Project.Source_DataType == (int)DataBaseType.Kbase))
                        {
                            this.l_Relation = " NOT ";
                        }
                        else
                        {
                            this.l_Relation = " " + this.l_Relation + " ";
                        }
                        // Example: LastCondition "A", Relation "AND" and new condition "B" give
                        // "(A)  AND B". The stored relation becomes " AND ", and each later call
                        // pads it again.
                        condition = "(" + this.l_LastCondition + ") " + this.l_Relation + condition;
                    }
                    this.l_LastCondition = condition;
                }
                switch (this.l_Project.Source_DataType)
                {
                    case (int)DataBaseType.MsSqlServer:
                        this.QueryForSQL();
                        break;

                    case (int)DataBaseType.NotesDb:
                        this.QueryForNotes();
                        break;

                    case (int)DataBaseType.Kbase:
                        this.QueryForMDLS();
                        break;

                    case (int)DataBaseType.Odbc:
                        this.QueryForODBC();
                        break;

                    case (int)DataBaseType.OracleDb:
                        this.QueryForOracle();
                        break;

                    case (int)DataBaseType.CgrsDb:
                        this.QueryForCGRS();
                        break;

                    case (int)DataBaseType.TrsWcm:
                        this.QueryForTRS();
                        break;
                }
                // The message ExecFillResultTable sets when no rows are copied is not accepted
                // here, so an empty page returns false.
                result = (this.l_ErrorInfo == "") || (this.l_ErrorInfo == "符合匹配条件的记录已全部检出");
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
                result = false;
            }
            return result;
        }

        private void QueryForCGRS()
        {
        }

        /// <summary>
        /// Connects through the TPI client, loads the identifier columns of every matching record,
        /// and leaves paging to ExecFillResultTable.
        /// </summary>
        private void QueryForMDLS()
        {
            try
            {
                this.l_ErrorInfo = "";
                this.l_ResultTable = null;
                IdtsKbase kbase = new IdtsKbase(this.l_Project);
                TPI.Client client = new TPI.Client();
                if (client.Connect(kbase.Source_HostDsnService, 4567, kbase.Source_Account, kbase.Source_Password))
                {
                    TPI.RecordSet recordSet = client.OpenRecordSet("SELECT * FROM " + this.l_Project.Source_RecordSet + " WHERE " + this.l_LastCondition + " ORDER BY " + this.l_IdentifierField);
                    // The count comes from the whole record set, so RecCount covers all matches,
                    // not just the page.
                    this.l_RecCount = recordSet.GetCount();
                    DataTable table = new DataTable();
                    // An identifier can span several columns joined by " || ", and each one
                    // becomes a column of the local table. Example: "A || B" gives columns A and
                    // B.
                    string[] idFields = this.l_IdentifierField.Split(new string[] { " || " }, StringSplitOptions.None);
                    foreach (string strField in idFields)
                    {
                        table.Columns.Add(strField);
                    }
                    for (recordSet.MoveFirst(); !recordSet.IsEOF(); recordSet.MoveNext())
                    {
                        DataRow row = table.NewRow();
                        foreach (string strField in idFields)
                        {
                            row[strField] = recordSet.GetValue(strField);
                        }
                        table.Rows.Add(row);
                    }
                    recordSet.Close();
                    client.Close();
                    // Example: PageIndex 3 and PageSize 10 ask for rows 20 to 29.
                    this.ExecFillResultTable(table, (this.PageIndex - 1) * this.PageSize, (this.PageIndex * this.PageSize) - 1, false);
                    return;
                }
                this.l_ErrorInfo = "连接数据源失败，无法执行查询！";
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        private void QueryForNotes()
        {
        }

        /// <summary>
        /// Loads every matching identifier and pages in memory, so the whole match list is read on
        /// each call.
        /// </summary>
        private void QueryForODBC()
        {
            try
            {
                this.l_ErrorInfo = "";
                this.l_ResultTable = null;
                IdtsOdbc odbc = new IdtsOdbc(this.l_Project);
                // An empty string from ValidConnection is treated as a usable connection; any
                // other value leads to the fixed connection-failure message.
                if (odbc.ValidConnection() == "")
                {
                    // The same WHERE fragment feeds both the count and the identifier query, so
                    // RecCount and the loaded rows agree.
                    string strWhere = (this.l_LastCondition == "") ? "" : " WHERE " + this.l_LastCondition;
                    this.ExecQueryByConnection(new OdbcConnection(odbc.Source_ConnectionString), strWhere,
                        "SELECT " + this.l_IdentifierField + " FROM " + this.l_Project.Source_RecordSet + strWhere + " ORDER BY " + this.l_IdentifierField);
                    return;
                }
                this.l_ErrorInfo = "连接数据源失败，无法执行查询！";
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        private void QueryForOracle()
        {
            try
            {
                this.l_ErrorInfo = "";
                this.l_ResultTable = null;
                IdtsOracle oracle = new IdtsOracle(this.l_Project);
                if (oracle.ValidConnection() == "")
                {
                    string strWhere = (this.l_LastCondition == "") ? "" : " WHERE " + this.l_LastCondition;
                    // ROWNUM is applied outside the ordered subquery, so it limits rows after
                    // sorting and fetches only up to the end of the page. Example: page 2 of 10
                    // fetches 20 rows and keeps rows 10 to 19.
                    this.ExecQueryByConnection(new OracleConnection(oracle.Source_ConnectionString), strWhere,
                        "SELECT * FROM (SELECT " + this.l_IdentifierField + " FROM " + this.l_Project.Source_RecordSet + strWhere + " ORDER BY " + this.l_IdentifierField + ") WHERE ROWNUM <= " + (this.PageIndex * this.PageSize));
                    return;
                }
                this.l_ErrorInfo = "连接数据源失败，无法执行查询！";
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        private void QueryForSQL()
        {
            try
            {
                this.l_ErrorInfo = "";
                this.l_ResultTable = null;
                IdtsMsSql sqlServer = new IdtsMsSql(this.l_Project);
                if (sqlServer.ValidConnection() == "")
                {
                    string sql;
                    if (this.l_LastCondition == "")
                    {
                        // With no filter, the row count is read from sysindexes (indid 0 for a
                        // heap, 1 for a clustered index) instead of running COUNT(*).
                        sql = "SELECT rows FROM sysindexes WHERE id=object_id(" + StrHelper.sfGetSqlString(this.l_Project.Source_RecordSet) + ") AND indid IN (0,1)";
                    }
                    else
                    {
                        sql = "SELECT COUNT(*) FROM " + this.l_Project.Source_RecordSet + " WHERE " + this.l_LastCondition;
                    }
                    SqlDataReader reader = SqlHelper.ExecuteReader(sqlServer.Source_ConnectionString, CommandType.Text, sql);
                    reader.Read();
                    // The cast requires the count to come back as int.
                    this.l_RecCount = (int) reader[0];
                    reader.Close();
                    int firstRow = (this.PageIndex - 1) * this.PageSize;
                    int lastRow = (this.PageIndex * this.PageSize) - 1;
                    if (this.l_LastCondition == "")
                    {
                        if (this.l_Project.SearchInBestMode)
                        {
                            // Best mode treats identifiers as consecutive numbers: the page is the
                            // PageSize rows starting at MIN(id) plus firstRow. Example: with MIN
                            // 1, page 3 of 10 selects ids of 21 and above, which is 21 to 30 when
                            // there are no gaps.
                            sql = "SELECT TOP " + this.PageSize + " " + this.l_IdentifierField + " FROM " + this.l_Project.Source_RecordSet + " WHERE " + this.l_IdentifierField + ">=(" + firstRow +
                                "+(SELECT MIN(" + this.l_IdentifierField + ") FROM " + this.l_Project.Source_RecordSet + " )) ORDER BY " + this.l_IdentifierField;
                        }
                        else
                        {
                          // All rows up to the end of the page are fetched, and
                          // ExecFillResultTable cuts the page out of them.
                          sql = "SELECT TOP " + (this.PageIndex * this.PageSize) + " " + this.l_IdentifierField + " FROM " + this.l_Project.Source_RecordSet + " ORDER BY " + this.l_IdentifierField;
                        }
                    }
                    else
                    {
                        sql = "SELECT TOP " + (this.PageIndex * this.PageSize) + " " + this.l_IdentifierField + " FROM " + this.l_Project.Source_RecordSet + " WHERE " + this.l_LastCondition + "  ORDER BY " + this.l_IdentifierField;
                    }
                    DataTable table = SqlHelper.ExecuteDataset(sqlServer.Source_ConnectionString, CommandType.Text, sql).Tables[0];
                    // Whole-table mode is used only for the best-mode query, because that result
                    // already holds just the page.
                    this.ExecFillResultTable(table, firstRow, lastRow, this.l_Project.SearchInBestMode && (this.l_LastCondition == ""));
                    return;
                }
                this.l_ErrorInfo = "连接数据源失败，无法执行查询！";
            }
            catch (Exception ex)
            {
                this.l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// Copies rows firstRow to lastRow of table, or all rows when blnWholeTable is true, into a
        /// new ResultTable with the same column names and types. It then adds six columns and fills
        /// them for each copied row.
        /// </summary>
        private void ExecFillResultTable(DataTable table, int firstRow, int lastRow, bool blnWholeTable)
        {
            // A start past the end falls back to the first page. Example: with 25 rows, page 4 of
            // 10 asks for rows 30 to 39 and gets 0 to 9, while page 3 asks for 20 to 29 and is
            // clipped to 20 to 24. An empty table ends with lastRow -1, so no rows are copied.
            if (firstRow >= table.Rows.Count)
            {
                firstRow = 0;
                lastRow = (firstRow + this.PageSize) - 1;
            }
            if (lastRow >= table.Rows.Count)
            {
                lastRow = table.Rows.Count - 1;
            }
            this.l_ResultTable = new DataTable();
            for (int i = 0; i <= (table.Columns.Count - 1); i++)
            {
                DataColumn column = new DataColumn {
                    ColumnName = table.Columns[i].ColumnName,
                    DataType = table.Columns[i].DataType
                };
                this.l_ResultTable.Columns.Add(column);
            }
            if (blnWholeTable)
            {
                foreach (DataRow row in table.Rows)
                {
                    DataRow newRow = this.l_ResultTable.NewRow();
                    for (int k = 0; k <= (table.Columns.Count - 1); k++)
                    {
                        newRow[k] = row[k];
                    }
                    this.l_ResultTable.Rows.Add(newRow);
                }
            }
            else
            {
                for (int j = firstRow; j <= lastRow; j++)
                {
                    DataRow newRow = this.l_ResultTable.NewRow();
                    for (int k = 0; k <= (table.Columns.Count - 1); k++)
                    {
                        newRow[k] = table.Rows[j][k];
                    }
                    this.l_ResultTable.Rows.Add(newRow);
                }
            }
            table = null;
            // Columns added to a table that already has rows start as DBNull in each row, and the
            // IdentifierValue step below relies on that.
            DataColumn extraColumn = new DataColumn("ProjectID", System.Type.GetType("System.Int32"));
            this.l_ResultTable.Columns.Add(extraColumn);
            extraColumn = new DataColumn("IdentifierField", System.Type.GetType("System.String"));
            this.l_ResultTable.Columns.Add(extraColumn);
            extraColumn = new DataColumn("IdentifierValue", System.Type.GetType("System.String"));
            this.l_ResultTable.Columns.Add(extraColumn);
            extraColumn = new DataColumn("ChiefTitle_Col", System.Type.GetType("System.String"));
            this.l_ResultTable.Columns.Add(extraColumn);
            extraColumn = new DataColumn("DetailInfo_Col", System.Type.GetType("System.String"));
            this.l_ResultTable.Columns.Add(extraColumn);
            extraColumn = new DataColumn("FulltextLink_Col", System.Type.GetType("System.String"));
            this.l_ResultTable.Columns.Add(extraColumn);
            // An empty ResultTable keeps its columns and gets the no-match message, which
            // ExecSingleSearch reports as a failure.
            if (this.l_ResultTable.Rows.Count <= 0)
            {
                this.l_ErrorInfo = "无符合匹配条件的记录";
            }
            else
            {
                string[] idFields = this.l_IdentifierField.Split(new string[] { " || " }, StringSplitOptions.None);
                for (int j = 0; j <= (this.l_ResultTable.Rows.Count - 1); j++)
                {
                    DataRow resultRow = this.l_ResultTable.Rows[j];
                    resultRow["ProjectID"] = this.l_Project.ID;
                    resultRow["IdentifierField"] = this.l_IdentifierField;
                    // Each identifier column is appended with " || " in column order, whether or
                    // not it is the chief field. Example: columns A and B holding 5 and x give "5
                    // || x".
                    for (int k = 0; k <= (idFields.Length - 1); k++)
                    {
                        if (idFields[k] == this.l_ChiefField)
                        {
                            resultRow["IdentifierValue"] = Microsoft.VisualBasic.Information.IsDBNull(resultRow["IdentifierValue"]) ? resultRow[idFields[k]] : (resultRow["IdentifierValue"] + " || " + resultRow[idFields[k]]);
                        }
                        else
                        {
                            resultRow["IdentifierValue"] = Microsoft.VisualBasic.Information.IsDBNull(resultRow["IdentifierValue"]) ? resultRow[idFields[k]] : (resultRow["IdentifierValue"] + " || " + resultRow[idFields[k]]);
                        }
                    }
                    // RecordProcessor is called once per result row, so the number of detail
                    // fetches grows with PageSize. It receives the project's current
                    // Source_IdField, not the copy kept in l_IdentifierField.
                    RecordProcessor processor = new RecordProcessor(this.l_Project.ID, this.l_Project.Source_DataType, this.l_Project.Source_IdField, resultRow["IdentifierValue"].ToString());
                    processor.ExecFetchDetailInfo(false);
                    resultRow["ChiefTitle_Col"] = processor.ChiefTitle;
                    resultRow["DetailInfo_Col"] = processor.DetailInfo;
                    resultRow["FulltextLink_Col"] = processor.FulltextLink;
                }
            }
        }

        /// <summary>
        /// Runs the count and the identifier query on one open connection, closes it, then pages
        /// the loaded rows. strIdQuery must return the identifier columns by name, because
        /// ExecFillResultTable reads them that way.
        /// </summary>
        private void ExecQueryByConnection(DbConnection connection, string strWhere, string strIdQuery)
        {
            connection.Open();
            DbCommand command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM " + this.l_Project.Source_RecordSet + strWhere;
            // Convert.ToInt32 accepts whichever numeric type the provider returns for COUNT(*).
            this.l_RecCount = Convert.ToInt32(command.ExecuteScalar());
            command.CommandText = strIdQuery;
            DataTable table = new DataTable();
            table.Load(command.ExecuteReader());
            connection.Close();
            this.ExecFillResultTable(table, (this.PageIndex - 1) * this.PageSize, (this.PageIndex * this.PageSize) - 1, false);
        }

        private void QueryForTRS()
        {
        }

        public bool DirectSearch
        {
            get => 
                this.l_DirectSearch;
            set => 
                this.l_DirectSearch = value;
        }

        public string ErrorInfo =>
            this.l_ErrorInfo;

        public string FetchFields =>
            this.l_FetchFields;

        public string Field
        {
            get => 
                this.l_Field;
            set => 
                this.l_Field = value;
        }

        public long GuestID
        {
            get => 
                this.l_GuestID;
            set => 
                this.l_GuestID = value;
        }

        /// <summary>
        /// Can be set by the caller for a direct search, or read after a search to see the
        /// condition that was used.
        /// </summary>
        public string LastCondition
        {
            get => 
                this.l_LastCondition;
            set => 
                this.l_LastCondition = value;
        }

        public string Operator
        {
            get => 
                this.l_Operator;
            set => 
                this.l_Operator = value;
        }

        /// <summary>
        /// 1-based; ExecFillResultTable falls back to page 1 when the page lies past the loaded
        /// rows.
        /// </summary>
        public int PageIndex
        {
            get => 
                this.l_PageIndex;
            set => 
                this.l_PageIndex = value;
        }

        public int PageSize
        {
            get => 
                this.l_PageSize;
            set => 
                this.l_PageSize = value;
        }

        public CalvaZa.Lingo.LingoProject Project
        {
            get => 
                this.l_Project;
            set => 
                this.l_Project = value;
        }

        /// <summary>
        /// Total number of matches reported by the last query, regardless of the page returned.
        /// </summary>
        public int RecCount =>
            this.l_RecCount;

        public string Relation
        {
            get => 
                this.l_Relation;
            set => 
                this.l_Relation = value;
        }

        public System.Data.DataTable ResultTable =>
            this.l_ResultTable;

        /// <summary>
        /// When true in non-direct mode, the new condition is joined to LastCondition through
        /// Relation, and the word is appended to WordPool.
        /// </summary>
        public bool SecondSearch
        {
            get => 
                this.l_SecondSearch;
            set => 
                this.l_SecondSearch = value;
        }

        public string Word
        {
            get => 
                this.l_Word;
            set => 
                this.l_Word = value;
        }

        public string WordPool
        {
            get => 
                this.l_WordPool;
            set => 
                this.l_WordPool = value;
        }
    }
}
