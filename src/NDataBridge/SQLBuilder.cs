/*
 * Turns a user's search text, a comma-separated field list and a Chinese operator name into a
 * condition string whose syntax depends on the project's source database type. BuildClauseForQuery
 * and BuildComplexCondition split the field list and break the text into terms, quoted phrases,
 * AND/OR/NOT and parentheses. Each term goes to BuildSingleCondition, which dispatches on
 * project.Source_DataType to one builder per dialect. Each builder reads the field's UniDataType
 * and UniIndexType from project.Source_FieldInfo and picks the operator form, using SqlNumber and
 * SqlDate to check numeric and date words. Caught exceptions are logged through ErrorProcessor,
 * stored in the shared ErrorInfo field and turn that method's result into an empty string.
 */
using System;
using CalvaZa.Lingo;
using CalvaZa.Common;
using System.Collections.Specialized;
using System.Globalization;

namespace CalvaZa.NDataBridge
{
    /// <summary>
    /// 建立SQL辅助类
    /// </summary>
    public class SQLBuilder
    {
        /// <summary>
        /// Backing store for ErrorInfo. Apart from the setter, only the catch blocks below write
        /// it, so it keeps the message of the most recent caught exception on this instance until
        /// the caller overwrites it.
        /// </summary>
        private string l_ErrorInfo;

        /// <summary>
        /// 取数值型字段的查询词（必须是有效数值）
        /// </summary>
        private static string SqlNumber(string Word)
        {
            // A null word is treated as empty text, which then fails to parse. Null therefore ends
            // in the FormatException below rather than a NullReferenceException, and the message
            // shows an empty word.
            string number = Word == null ? "" : Word.Trim();
            double value;
            // NumberStyles.Float with the invariant culture accepts surrounding whitespace, a
            // leading sign, a '.' decimal point and an exponent, but not thousands separators. The
            // invariant culture parses "NaN" and "Infinity" successfully, so those are rejected
            // explicitly. For example "1.5e3" passes, while "1,500" and "12a" throw.
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value))
                throw new FormatException("查询词不是有效的数值：" + Word);
            // The method only validates. It returns the trimmed original text rather than a
            // reformatted value, so " 1.5e3 " goes into the SQL as "1.5e3", not "1500".
            return number;
        }

        /// <summary>
        /// 取日期型字段的查询词（必须是有效日期）
        /// </summary>
        private static string SqlDate(string Word)
        {
            DateTime value;
            // Parsing uses the invariant culture and DateTimeStyles.None. A null word becomes
            // empty text and fails, so any unparseable or missing word throws FormatException.
            if (!DateTime.TryParse(Word == null ? "" : Word.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                throw new FormatException("查询词不是有效的日期：" + Word);
            // Whatever input form was accepted, the output is re-rendered in the fixed invariant
            // "yyyy-MM-dd HH:mm:ss" pattern with a 24-hour clock, so a date-only input gains a
            // 00:00:00 time. No delimiters are added here; the ODBC builder wraps the result in
            // '#' marks.
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Exposes the message of the last exception caught by any build method on this instance.
        /// The build methods never clear it, so a caller that needs the error of one particular
        /// call must reset it through the setter before that call.
        /// </summary>
        public string ErrorInfo
        {
            get
            {
                return l_ErrorInfo;
            }
            set
            {
                l_ErrorInfo = value;
            }
        }

        /// <summary>
        /// 为查询构造语句
        /// </summary>
        /// <param name="project">课题</param>
        /// <param name="strQueryItem">查询字段</param>
        /// <param name="strQueryWord">查询词</param>
        /// <param name="strOperator">操作符</param>
        /// <returns>符合条件语句</returns>
        public string BuildClauseForQuery(LingoProject project, string strQueryItem, string strQueryWord, string strOperator)
        {
            // Passes the same arguments straight to BuildComplexCondition, so both public entry
            // points produce identical output, including the empty string returned after a caught
            // error.
            return BuildComplexCondition(project, strQueryItem, strQueryWord, strOperator);
        }

        /// <summary>
        /// 为复杂组合查询构造语句
        /// </summary>
        /// <param name="project">课题</param>
        /// <param name="FieldName">查询字段名</param>
        /// <param name="Word">查询词</param>
        /// <param name="Operator">操作符</param>
        /// <returns>符合条件语句</returns>
        public string BuildComplexCondition(LingoProject project, string FieldName, string Word, string Operator)
        {
            // Stays empty when an exception is caught below. On the TRS path it can also be empty
            // when the single builder produced nothing. On other paths a successful run always
            // yields at least one parenthesised group.
            string result = "";
            try
            {
                string strQueryClause = "";
                // TRS sources skip the field split and the tokenizer. The whole FieldName string,
                // commas included, and the whole rewritten word go to one BuildSingleCondition
                // call. The result is not wrapped in parentheses.
                if (project.Source_DataType == (int)DataBaseType.TrsWcm)        //TRS类型，特殊处理
                {
                    // Full-width parentheses become ASCII ones, so grouping typed with either
                    // input method looks the same to the TRS syntax.
                    Word = Word.Replace("（", "(");
                    Word = Word.Replace("）", ")");
                    // " AND NOT" must be replaced before " AND ". Otherwise "a AND NOT b" would
                    // first become "a*NOT b" and never reach the "-" form; in this order it
                    // becomes "a- b". Example: "a AND b OR c" becomes "a*b+c". The matches are
                    // case-sensitive and need the surrounding spaces, so "a and b" is left
                    // unchanged.
                    Word = Word.Replace(" AND NOT", "-");
                    Word = Word.Replace(" AND ", "*");
                    Word = Word.Replace(" OR ", "+");
                    strQueryClause = BuildSingleCondition(project,FieldName,Word,Operator);
                }
                else
                {
                    // The split keeps empty entries and does not trim. "Title,,Body" yields an
                    // empty field name, and "Title, Body" yields " Body" with a leading space;
                    // each is passed on exactly as split.
                    String[] sField = FieldName.Split(new char[] { ',' });//处理多字段空
                    // The untouched query text is kept because the loop rewrites Word in place;
                    // without the reset at the top of each pass, the second field would start from
                    // text the first pass had already padded and stripped of quotes.
                    string sWord = Word;
                    foreach (string sItem in sField)//多字段分开处理
                    {
                        Word = sWord;//每个字段都从原查询词开始处理
                        string strCondition = "";
                        // True means the text is split into terms and operators below. False means
                        // the switch has already turned the whole text into one condition through
                        // a single BuildSingleCondition call.
                        bool bComplex = true;       //标识是否需要支持复杂查询语句
                        //全文索引字段不支持过滤词
                        switch (project.Source_DataType)
                        {
                            // Notes sources always take the whole text as one condition, whatever
                            // the field type, so AND/OR/NOT and parentheses are not interpreted
                            // here.
                            case (int)DataBaseType.NotesDb:
                                strCondition = BuildSingleCondition(project, sItem, Word, Operator);
                                bComplex = false;
                                break;
                            case (int)DataBaseType.MsSqlServer:
                                // Only SQL Server sources look the field up at this point. A
                                // full-text indexed field likewise gets the whole text in one
                                // condition, while other index types fall through to the
                                // tokenizer. Every other database type leaves bComplex true.
                                LingoFieldInfo fieldinfo = project.Source_FieldInfo[sItem];
                                if (fieldinfo.UniIndexType == (int)SQLIndexType.FullText)
                                {
                                    strCondition = BuildSingleCondition(project, sItem, Word, Operator);
                                    bComplex = false;
                                }
                                break;
                        }

                        // Splits the text and rebuilds it with each plain term replaced by a field
                        // condition. Example for field Title: "apple AND (pear OR plum)" becomes
                        // the tokens apple, AND, (, pear, OR, plum, ) and then "C(apple) AND (
                        // C(pear) OR C(plum) )", where C(x) is BuildSingleCondition(project,
                        // "Title", x, Operator).
                        if (bComplex)
                        {
                            //支持复杂的组合查询条件
                            Word = Word.Replace("（", "(");
                            Word = Word.Replace("）", ")");
                            // Padding parentheses with spaces makes them separate tokens even when
                            // typed against a word, so "(pear" becomes " ( pear". The doubled
                            // spaces this creates produce empty pieces, which the loop below
                            // skips.
                            Word = Word.Replace("(", " ( ");//用空格分隔开
                            Word = Word.Replace(")", " ) ");
                            string[] arrWord;
                            // Text enclosed as a whole in a pair of double or single quotes is
                            // treated as one literal: spaces no longer separate terms, so "\"red
                            // apple\"" yields the single term red apple. A text consisting of one
                            // '"' also satisfies both tests, ends up empty after stripping and
                            // produces no term.
                            if (Word.StartsWith("\"") && Word.EndsWith("\"")
                                || Word.StartsWith("'") && Word.EndsWith("'"))
                            {
                                // Every occurrence of the enclosing quote character is removed,
                                // not only the outer pair, so inner quotes of the same kind
                                // disappear too.
                                if (Word.StartsWith("'") && Word.EndsWith("'"))//html过滤不支持单引号
                                    Word = Word.Replace("'", "");
                                else
                                    Word = Word.Replace("\"", "");
                                // ToCharArray turns "###" into three '#' separators, so the split
                                // happens at every single '#' character and text without '#' stays
                                // one element. For example "a#b" gives a and b, while "a b" stays
                                // one term "a b".
                                arrWord = Word.Split("###".ToCharArray());
                            }
                            else
                                arrWord = Word.Split(' ');
                            string strPhrase;
                            bool bInPhrase;
                            StringCollection oStrCol;

                            strPhrase = "";
                            bInPhrase = false;
                            oStrCol = new StringCollection();
                            // Regroups the pieces: a piece starting with '"' opens a phrase, and
                            // the following pieces are joined to it until one ends with '"'.
                            // Example: a "red apple" b yields a, "red apple" and b, with the
                            // quotes kept inside the phrase term passed to the builder.
                            for (int j = arrWord.GetLowerBound(0); j <= arrWord.GetUpperBound(0); j++)
                            {
                                // Trimming plus the length test drops the empty pieces left by
                                // repeated spaces or padded parentheses.
                                string strItem = arrWord[j].Trim();
                                if (strItem.Length > 0)
                                {
                                    if (bInPhrase == false)
                                    {
                                        if (strItem.IndexOf("\"") == 0)
                                        {
                                            bInPhrase = true;
                                            strPhrase = strItem;
                                            // A piece that both starts and ends with '"', such as
                                            // "apple" in quotes, is a complete one-word phrase and
                                            // is added at once without opening a phrase.
                                            if (strPhrase.LastIndexOf("\"") == strPhrase.Length - 1)
                                            {
                                                bInPhrase = false;
                                                oStrCol.Add(strPhrase);
                                            }
                                        }
                                        else oStrCol.Add(strItem);
                                    }
                                    else
                                    {
                                        // Each continuation piece is joined with exactly one
                                        // space, so runs of spaces inside a quoted phrase collapse
                                        // to one.
                                        strPhrase = strPhrase == "" ? strItem : strPhrase + " " + strItem;
                                        // If the text ends before a closing quote, the open phrase
                                        // is never added to oStrCol and its words do not reach the
                                        // condition. For example a "red apple yields only the term
                                        // a.
                                        if (strPhrase.LastIndexOf("\"") == strPhrase.Length - 1)
                                        {
                                            bInPhrase = false;
                                            oStrCol.Add(strPhrase);
                                        }
                                    }
                                }
                            }

                            // Keywords and parentheses are recognised case-insensitively through
                            // ToUpper but copied in the user's own spelling. Terms with no keyword
                            // between them are just joined by a space, so "pear plum" gives
                            // "C(pear) C(plum)".
                            for (int j = 0; j <= oStrCol.Count - 1; j++)//根据检索词组建查询语句
                            {
                                if (oStrCol[j].ToUpper() == "OR"
                                    || oStrCol[j].ToUpper() == "AND"
                                    || oStrCol[j].ToUpper() == "NOT"
                                    || oStrCol[j].ToUpper() == "(" || oStrCol[j].ToUpper() == ")")
                                {
                                    // Operators and parentheses are appended as separate
                                    // space-joined tokens, so the grouping the user typed is kept
                                    // verbatim around the generated conditions.
                                    strCondition = strCondition == "" ? oStrCol[j] : strCondition + " " + oStrCol[j];
                                }
                                else
                                {
                                    // Each term, including a quoted phrase with its quotes, goes
                                    // to the single builder for the current field sItem with the
                                    // same Operator. For example, prefix matching on an ODBC char
                                    // field yields one LIKE prefix condition per term.
                                    strCondition = strCondition == "" ? BuildSingleCondition(project, sItem, oStrCol[j], Operator) : strCondition + " " + BuildSingleCondition(project, sItem, oStrCol[j], Operator);
                                }
                            }
                        }
                        // Example: fields "Title,Body" give "(C_Title) OR (C_Body)". With one
                        // field the result is still wrapped, as "(C_Title)".
                        strQueryClause = strQueryClause == "" ? "(" + strCondition + ")" : strQueryClause + " OR (" + strCondition + ")";//字段间关系为或						
                    }
                }
                result = strQueryClause;
            }
            catch (Exception ex)
            {
                // Any exception here, such as a null Word or FieldName reaching Replace or Split,
                // ends the whole build. The partial clause is discarded, result stays empty, the
                // message goes to ErrorInfo and the error is logged.
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 构造单一查询条件语句
        /// </summary>
        /// <param name="project">课题</param>
        /// <param name="FieldName">字段名</param>
        /// <param name="Word">查询词</param>
        /// <param name="Operator">操作符</param>
        /// <returns>符合条件语句</returns>
        public string BuildSingleCondition(LingoProject project, string FieldName, string Word, string Operator)
        {
            // Returns an empty string for a Source_DataType value that matches no case. Each case
            // forwards its arguments unchanged. This is a public entry point, so a direct caller
            // gets no tokenizing or TRS rewriting. The dialect builders catch their own
            // exceptions, so their failures arrive here as empty strings.
            string result = "";
            switch (project.Source_DataType)
            {
                case (int)DataBaseType.CgrsDb:
                    result = BuildConditionForCGRS(project, FieldName, Word, Operator);
                    break;
                case (int)DataBaseType.NotesDb:
                    result = BuildConditionForNotes(project, FieldName, Word, Operator);
                    break;
                case (int)DataBaseType.Odbc:
                    result = BuildConditionForODBC(project, FieldName, Word, Operator);
                    break;
                case (int)DataBaseType.OracleDb:
                    result = BuildConditionForOracle(project, FieldName, Word, Operator);
                    break;
                case (int)DataBaseType.MsSqlServer:
                    result = BuildConditionForMsSql(project, FieldName, Word, Operator);
                    break;
                case (int)DataBaseType.TrsWcm:
                    result = BuildConditionForTRS(project, FieldName, Word, Operator);
                    break;
                case (int)DataBaseType.Kbase:
                    result = BuildConditionForKbase(project, FieldName, Word, Operator);
                    break;
            }
            return result;
        }

        /// <summary>
        /// 构造单一条件查询语句
        /// </summary>
        /// <param name="FieldName">字段名</param>
        /// <param name="Word">查询词</param>
        /// <param name="Operator">操作符</param>
        /// <returns>查询语句</returns>
        private string BuildConditionForNotes(LingoProject project, string FieldName, string Word, string Operator)
        {
            // Brackets the field name and inserts the word as given, with no quoting or
            // validation. Char fields get the same CONTAINS form for exact, fuzzy and prefix
            // matching; Number, Double and Date fields get comparisons. Any other pairing of
            // operator and field type, or an operator not listed, leaves the result empty.
            string result = "";
            try
            {
                string strStatement = "";
                // The field's UniDataType decides which operator forms apply. If this lookup
                // throws, the catch below returns an empty string and records the message.
                LingoFieldInfo uniField = project.Source_FieldInfo[FieldName];

                switch (Operator)
                {
                    case "完全匹配":
                        if (uniField.UniDataType == (int)SQLFieldDataType.SQL_Char)//只有Char型字段才支持模糊等操作（几种匹配没有区别）
                        {
                            // Example: field Subject and word apple give "[Subject] CONTAINS
                            // (apple)"; fuzzy and prefix matching produce exactly the same text.
                            strStatement = "[" + FieldName + "] CONTAINS (" + Word + ")";
                        }
                        break;
                    case "模糊匹配":
                        if (uniField.UniDataType == (int)SQLFieldDataType.SQL_Char)
                        {
                            strStatement = "[" + FieldName + "] CONTAINS (" + Word + ")";
                        }
                        break;
                    case "前向匹配":
                        if (uniField.UniDataType == (int)SQLFieldDataType.SQL_Char)
                        {
                            strStatement = "[" + FieldName + "] CONTAINS (" + Word + ")";
                        }
                        break;
                    case "等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                            case (int)SQLFieldDataType.SQL_Date:
                                // Example: field Price, equality and word 10 give "[Price] = 10".
                                // A Date word is inserted just as bare, so its text must already
                                // be in a form the target accepts.
                                strStatement = "[" + FieldName + "] = " + Word;
                                break;
                        }
                        break;
                    case "不等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                            case (int)SQLFieldDataType.SQL_Date:
                                // Not-equal is written as a negated equality, for example
                                // "!([Price] = 10)".
                                strStatement = "!([" + FieldName + "] = " + Word + ")";
                                break;
                        }
                        break;
                    case "大于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] > " + Word;
                                break;
                        }
                        break;
                    case "大于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] >= " + Word;
                                break;
                        }
                        break;
                    case "小于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] < " + Word;
                                break;
                        }
                        break;
                    case "小于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] <= " + Word;
                                break;
                        }
                        break;
                    case "扩展匹配":
                        break;
                }
                result = strStatement;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 构造单一条件查询语句
        /// </summary>
        /// <param name="FieldName">字段名</param>
        /// <param name="Word">查询词</param>
        /// <param name="Operator">操作符</param>
        /// <returns>查询语句</returns>
        private string BuildConditionForODBC(LingoProject project, string FieldName, string Word, string Operator)
        {
            // Besides operator and field type, the provider name matters. Compared after ToUpper,
            // "ACCESS", "MICROSOFT SQL SERVER" and "EXCEL" get a bracketed field name, while any
            // other provider gets a bare one. Only "ACCESS" and "EXCEL" get SqlDate-checked dates
            // between '#' marks. Char fields support exact, fuzzy, prefix and equal; Number and
            // Date support equality and ordering; Double and Text fields give an empty result.
            string result = "";
            try
            {
                string strStatement = "";
                LingoFieldInfo uniField = project.Source_FieldInfo[FieldName];

                switch (Operator)
                {
                    case "完全匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                // A null Source_OdbcDriverProvidor throws on ToUpper; the catch
                                // below turns that into an empty condition.
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        // Example with provider "access" (matched
                                        // case-insensitively) and field Name: "[Name] = " followed
                                        // by the word as rendered by StrHelper.sfGetSqlString. Any
                                        // provider outside the three names gives "Name = ..."
                                        // instead.
                                        strStatement = "[" + FieldName + "] = " + StrHelper.sfGetSqlString(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " = " + StrHelper.sfGetSqlString(Word);
                                        break;
                                }
                                break;
                            case (int)SQLFieldDataType.SQL_Number:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        // SqlNumber throws for non-numeric text such as "12a", and
                                        // the catch empties the condition. For "12" the result is
                                        // "[Qty] = 12".
                                        strStatement = "[" + FieldName + "] = " + SqlNumber(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " = " + SqlNumber(Word);
                                        break;
                                }
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "EXCEL":
                                        // The word is parsed and re-rendered by SqlDate, so for
                                        // example "[Created] = #" plus the normalized value plus
                                        // "#". An unparseable word throws and empties the
                                        // condition.
                                        strStatement = "[" + FieldName + "] = #" + SqlDate(Word) + "#";
                                        break;
                                    case "MICROSOFT SQL SERVER":
                                        // This provider and the default branch pass the date word
                                        // through sfGetSqlString without SqlDate, so the text is
                                        // not checked as a date here.
                                        strStatement = "[" + FieldName + "] = " + StrHelper.sfGetSqlString(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " = " + StrHelper.sfGetSqlString(Word);
                                        break;
                                }
                                break;
                        }
                        break;
                    case "模糊匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        // The '%' wildcards are attached before sfGetSqlString
                                        // renders the string, so they end up inside the literal.
                                        // Word ab gives the contains pattern %ab%, and prefix
                                        // matching below gives ab% instead.
                                        strStatement = "[" + FieldName + "] LIKE " + StrHelper.sfGetSqlString("%" + Word + "%");
                                        break;
                                    default:
                                        strStatement = FieldName + " LIKE " + StrHelper.sfGetSqlString("%" + Word + "%");
                                        break;
                                }
                                break;
                        }
                        break;
                    case "前向匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] LIKE " + StrHelper.sfGetSqlString(Word + "%");
                                        break;
                                    default:
                                        strStatement = FieldName + " LIKE " + StrHelper.sfGetSqlString(Word + "%");
                                        break;
                                }
                                break;
                        }
                        break;
                    // For Char, Number and Date fields this produces the same text as exact
                    // matching above, provider by provider.
                    case "等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] = " + StrHelper.sfGetSqlString(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " = " + StrHelper.sfGetSqlString(Word);
                                        break;
                                }
                                break;
                            case (int)SQLFieldDataType.SQL_Number:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] = " + SqlNumber(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " = " + SqlNumber(Word);
                                        break;
                                }
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] = #" + SqlDate(Word) + "#";
                                        break;
                                    case "MICROSOFT SQL SERVER":
                                        strStatement = "[" + FieldName + "] = " + StrHelper.sfGetSqlString(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " = " + StrHelper.sfGetSqlString(Word);
                                        break;
                                }
                                break;
                        }
                        break;
                    // Not-equal has no Char case, so for text fields this operator and the
                    // ordering operators below give an empty condition. Number words go through
                    // SqlNumber and use the "<>" operator.
                    case "不等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] <> " + SqlNumber(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " <> " + SqlNumber(Word);
                                        break;
                                }
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] <> #" + SqlDate(Word) + "#";
                                        break;
                                    case "MICROSOFT SQL SERVER":
                                        strStatement = "[" + FieldName + "] <> " + StrHelper.sfGetSqlString(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " <> " + StrHelper.sfGetSqlString(Word);
                                        break;
                                }
                                break;
                        }
                        break;
                    case "大于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        // Example with field Qty and word 5: a bracketing provider
                                        // gives "[Qty] > 5", and any other provider gives "Qty >
                                        // 5".
                                        strStatement = "[" + FieldName + "] > " + SqlNumber(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " > " + SqlNumber(Word);
                                        break;
                                }
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "EXCEL":
                                        // Ordering on Access or Excel dates compares against the
                                        // SqlDate-normalized value between '#' marks, so a word in
                                        // any accepted input form is rewritten to the fixed
                                        // pattern first.
                                        strStatement = "[" + FieldName + "] > #" + SqlDate(Word) + "#";
                                        break;
                                    case "MICROSOFT SQL SERVER":
                                        strStatement = "[" + FieldName + "] > " + StrHelper.sfGetSqlString(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " > " + StrHelper.sfGetSqlString(Word);
                                        break;
                                }
                                break;
                        }
                        break;
                    case "大于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] >= " + SqlNumber(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " >= " + SqlNumber(Word);
                                        break;
                                }
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] >= #" + SqlDate(Word) + "#";
                                        break;
                                    case "MICROSOFT SQL SERVER":
                                        strStatement = "[" + FieldName + "] >= " + StrHelper.sfGetSqlString(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " >= " + StrHelper.sfGetSqlString(Word);
                                        break;
                                }
                                break;
                        }
                        break;
                    case "小于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] < " + SqlNumber(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " < " + SqlNumber(Word);
                                        break;
                                }
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] < #" + SqlDate(Word) + "#";
                                        break;
                                    case "MICROSOFT SQL SERVER":
                                        strStatement = "[" + FieldName + "] < " + StrHelper.sfGetSqlString(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " < " + StrHelper.sfGetSqlString(Word);
                                        break;
                                }
                                break;
                        }
                        break;
                    case "小于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "MICROSOFT SQL SERVER":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] <= " + SqlNumber(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " <= " + SqlNumber(Word);
                                        break;
                                }
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                switch (project.Source_OdbcDriverProvidor.ToUpper())
                                {
                                    case "ACCESS":
                                    case "EXCEL":
                                        strStatement = "[" + FieldName + "] <= #" + SqlDate(Word) + "#";
                                        break;
                                    case "MICROSOFT SQL SERVER":
                                        strStatement = "[" + FieldName + "] <= " + StrHelper.sfGetSqlString(Word);
                                        break;
                                    default:
                                        strStatement = FieldName + " <= " + StrHelper.sfGetSqlString(Word);
                                        break;
                                }
                                break;
                        }
                        break;
                    case "扩展匹配":
                        break;
                }
                result = strStatement;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 构造单一条件查询语句
        /// </summary>
        /// <param name="FieldName">字段名</param>
        /// <param name="Word">查询词</param>
        /// <param name="Operator">操作符</param>
        /// <returns>查询语句</returns>
        private string BuildConditionForMsSql(LingoProject project, string FieldName, string Word, string Operator)
        {
            // Field names are always bracketed. Char fields with a full-text index use CONTAINS,
            // other Char fields use "=", "<>" or LIKE, and Number and Double words are validated
            // by SqlNumber. Date words pass through sfGetSqlString without SqlDate. Ordering
            // operators apply only to Number, Double and Date, and Text fields give an empty
            // condition for every operator.
            string result = "";
            try
            {
                string strStatement = "";
                LingoFieldInfo uniField = project.Source_FieldInfo[FieldName];

                switch (Operator)
                {
                    case "完全匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                // If the trimmed word contains an inner space, it is wrapped in
                                // double quotes so CONTAINS treats it as one phrase: red apple
                                // becomes "red apple" in quotes, while apple stays as is. The test
                                // uses the trimmed word but the untrimmed word is wrapped, so
                                // surrounding spaces end up inside the quotes.
                                if (uniField.UniIndexType == (int)SQLIndexType.FullText)
                                    strStatement = "CONTAINS([" + FieldName + "] , " + StrHelper.sfGetSqlString(Word.Trim().IndexOf(" ") > 0 ? "\"" + Word + "\"" : Word) + ")";
                                else
                                    strStatement = "[" + FieldName + "] = " + StrHelper.sfGetSqlString(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                                strStatement = "[" + FieldName + "] = " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                // Date words are rendered as string literals by sfGetSqlString;
                                // SqlDate is not used in this dialect.
                                strStatement = "[" + FieldName + "] = " + StrHelper.sfGetSqlString(Word);
                                break;
                        }
                        break;
                    case "前向匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                // On a full-text field, prefix matching produces the same CONTAINS
                                // text as exact matching, with no trailing wildcard. Other Char
                                // fields get the word with a trailing '%' in a LIKE.
                                if (uniField.UniIndexType == (int)SQLIndexType.FullText)
                                    strStatement = "CONTAINS([" + FieldName + "] , " + StrHelper.sfGetSqlString(Word.Trim().IndexOf(" ") > 0 ? "\"" + Word + "\"" : Word) + ")";
                                else
                                    strStatement = "[" + FieldName + "] LIKE " + StrHelper.sfGetSqlString(Word + "%");
                                break;
                        }
                        break;
                    case "模糊匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                // Fuzzy matching depends on the index type. Full-text gives
                                // CONTAINS only; SQLIndexType.Normal gives CONTAINS OR LIKE %word%
                                // inside one pair of parentheses; any other index type gives LIKE
                                // %word% only.
                                switch (uniField.UniIndexType)
                                {
                                    case (int)SQLIndexType.FullText:
                                        strStatement = "CONTAINS([" + FieldName + "] , " + StrHelper.sfGetSqlString(Word.Trim().IndexOf(" ") > 0 ? "\"" + Word + "\"" : Word) + ")";
                                        break;
                                    case (int)SQLIndexType.Normal:
                                        strStatement = "(CONTAINS([" + FieldName + "] , " + StrHelper.sfGetSqlString(Word.Trim().IndexOf(" ") > 0 ? "\"" + Word + "\"" : Word) + ") OR [" + FieldName + "] LIKE " + StrHelper.sfGetSqlString("%" + Word + "%") + ")";
                                        break;
                                    default:
                                        strStatement = "[" + FieldName + "] LIKE " + StrHelper.sfGetSqlString("%" + Word + "%");
                                        break;
                                }
                                break;
                        }
                        break;
                    case "等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                // For full-text fields the word goes to CONTAINS without the
                                // phrase-quoting used above, so a multi-word value is passed
                                // exactly as typed.
                                if (uniField.UniIndexType == (int)SQLIndexType.FullText)
                                    strStatement = "CONTAINS([" + FieldName + "] , " + StrHelper.sfGetSqlString(Word) + ")";//不支持精确检索
                                else
                                    strStatement = "[" + FieldName + "] = " + StrHelper.sfGetSqlString(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                                strStatement = "[" + FieldName + "] = " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] = " + StrHelper.sfGetSqlString(Word);
                                break;
                        }
                        break;
                    case "不等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                // Full-text not-equal negates the same CONTAINS form, for example
                                // NOT CONTAINS([Body] , ...), while other Char fields use "<>".
                                if (uniField.UniIndexType == (int)SQLIndexType.FullText)
                                    strStatement = "NOT CONTAINS([" + FieldName + "] , " + StrHelper.sfGetSqlString(Word) + ")";//不支持精确检索
                                else
                                    strStatement = "[" + FieldName + "] <> " + StrHelper.sfGetSqlString(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                                strStatement = "[" + FieldName + "] <> " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] <> " + StrHelper.sfGetSqlString(Word);
                                break;
                        }
                        break;
                    // Ordering has no Char case, so a text field with this or the following
                    // operators gives an empty condition.
                    case "大于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                                strStatement = "[" + FieldName + "] > " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] > " + StrHelper.sfGetSqlString(Word);
                                break;
                        }
                        break;
                    case "大于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                                strStatement = "[" + FieldName + "] >= " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] >= " + StrHelper.sfGetSqlString(Word);
                                break;
                        }
                        break;
                    case "小于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                                strStatement = "[" + FieldName + "] < " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] < " + StrHelper.sfGetSqlString(Word);
                                break;
                        }
                        break;
                    case "小于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Double:
                                strStatement = "[" + FieldName + "] <= " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = "[" + FieldName + "] <= " + StrHelper.sfGetSqlString(Word);
                                break;
                        }
                        break;
                    case "扩展匹配":
                        break;
                }
                result = strStatement;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 构造单一条件查询语句
        /// </summary>
        /// <param name="FieldName">字段名</param>
        /// <param name="Word">查询词</param>
        /// <param name="Operator">操作符</param>
        /// <returns>查询语句</returns>
        private string BuildConditionForKbase(LingoProject project, string FieldName, string Word, string Operator)
        {
            // Uses bare field names and inserts the word raw, with no quoting or validation. Char
            // and Text fields support exact, fuzzy and prefix matching; Number and Date fields
            // support equality, not-equal and ordering. Every other pairing gives an empty
            // condition.
            string result = "";
            try
            {
                string strStatement = "";
                LingoFieldInfo uniField = project.Source_FieldInfo[FieldName];

                switch (Operator)
                {
                    case "完全匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                            case (int)SQLFieldDataType.SQL_Text:
                                strStatement = FieldName + " = " + Word;
                                break;
                        }
                        break;
                    case "模糊匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                // Fuzzy and prefix matching on Char fields both append '?', so
                                // field Title and word apple give "Title = apple?" for either
                                // operator. Text fields get the plain "=" form used by exact
                                // matching.
                                strStatement = FieldName + " = " + Word + "?";
                                break;
                            case (int)SQLFieldDataType.SQL_Text:
                                strStatement = FieldName + " = " + Word;
                                break;
                        }
                        break;
                    case "前向匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                strStatement = FieldName + " = " + Word + "?";
                                break;
                            case (int)SQLFieldDataType.SQL_Text:
                                strStatement = FieldName + " = " + Word;
                                break;
                        }
                        break;
                    case "等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " = " + Word;
                                break;
                        }
                        break;
                    case "不等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                // Not-equal is expressed as greater-or-less, with no enclosing
                                // parentheses. For example, field Year and word 2000 give "Year >
                                // 2000 OR Year < 2000".
                                strStatement = FieldName + " > " + Word + " OR " + FieldName + " < " + Word;
                                break;
                        }
                        break;
                    case "大于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " > " + Word;
                                break;
                        }
                        break;
                    case "大于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " >= " + Word;
                                break;
                        }
                        break;
                    case "小于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " < " + Word;
                                break;
                        }
                        break;
                    case "小于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " <= " + Word;
                                break;
                        }
                        break;
                    case "扩展匹配":
                        break;
                }
                result = strStatement;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 构造单一条件查询语句
        /// </summary>
        /// <param name="FieldName">字段名</param>
        /// <param name="Word">查询词</param>
        /// <param name="Operator">操作符</param>
        /// <returns>查询语句</returns>
        private string BuildConditionForCGRS(LingoProject project, string FieldName, string Word, string Operator)
        {
            string result = "";
            try
            {
                string strStatement = "";

                result = strStatement;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 构造单一条件查询语句
        /// </summary>
        /// <param name="FieldName">字段名</param>
        /// <param name="Word">查询词</param>
        /// <param name="Operator">操作符</param>
        /// <returns>查询语句</returns>
        private string BuildConditionForOracle(LingoProject project, string FieldName, string Word, string Operator)
        {
            // Uses bare field names. Char and Text comparisons are made case-insensitive by
            // applying LOWER to the column and ToLower to the rendered literal. Number words go
            // through SqlNumber, and Date words are wrapped in TO_DATE without a format argument.
            // Double fields, and ordering or not-equal on Char or Text, give an empty condition.
            string result = "";
            try
            {
                string strStatement = "";
                LingoFieldInfo uniField = project.Source_FieldInfo[FieldName];

                switch (Operator)
                {
                    case "完全匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                            case (int)SQLFieldDataType.SQL_Text:
                                // ToLower runs on the whole rendered literal using the current
                                // culture, so word Apple is compared in lower case against
                                // LOWER(Name) and matches Apple, APPLE or apple in the column.
                                strStatement = "LOWER(" + FieldName + ") = " + StrHelper.sfGetSqlString(Word).ToLower();
                                break;
                            case (int)SQLFieldDataType.SQL_Number:
                                strStatement = FieldName + " = " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                // TO_DATE is given no format mask, so Oracle converts the text
                                // with the session's default date format; words in another layout
                                // fail at query time rather than here.
                                strStatement = FieldName + " = TO_DATE(" + StrHelper.sfGetSqlString(Word) + ")";
                                break;
                        }
                        break;
                    case "前向匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                            case (int)SQLFieldDataType.SQL_Text:
                                // Only a trailing '%' is added, and the pattern is lowered with
                                // the rest of the literal. Word Ab yields a LOWER(Name) LIKE
                                // condition on ab%.
                                strStatement = "LOWER(" + FieldName + ") LIKE " + StrHelper.sfGetSqlString(Word + "%").ToLower();
                                break;
                        }
                        break;
                    case "模糊匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                            case (int)SQLFieldDataType.SQL_Text:
                                // Full-text indexed fields use CONTAINS(field, literal, 1)>0,
                                // keeping the word's case and adding no wildcards. Other fields
                                // use the lowered LIKE %word% form.
                                if (uniField.UniIndexType == (int)SQLIndexType.FullText)
                                    strStatement = "CONTAINS(" + FieldName + " , " + StrHelper.sfGetSqlString(Word) + ",1)>0";
                                else
                                    strStatement = "LOWER(" + FieldName + ") LIKE " + StrHelper.sfGetSqlString("%" + Word + "%").ToLower();
                                break;
                        }
                        break;
                    // For Char, Text, Number and Date this produces the same text as exact
                    // matching above.
                    case "等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                            case (int)SQLFieldDataType.SQL_Text:
                                strStatement = "LOWER(" + FieldName + ") = " + StrHelper.sfGetSqlString(Word).ToLower();
                                break;
                            case (int)SQLFieldDataType.SQL_Number:
                                strStatement = FieldName + " = " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " = TO_DATE(" + StrHelper.sfGetSqlString(Word) + ")";
                                break;
                        }
                        break;
                    case "不等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                // Not-equal and the ordering operators are offered only for Number
                                // and Date; Char and Text fields get an empty condition.
                                strStatement = FieldName + " <> " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " <> TO_DATE(" + StrHelper.sfGetSqlString(Word) + ")";
                                break;
                        }
                        break;
                    case "大于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                strStatement = FieldName + " > " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " > TO_DATE(" + StrHelper.sfGetSqlString(Word) + ")";
                                break;
                        }
                        break;
                    case "大于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                strStatement = FieldName + " >= " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " >= TO_DATE(" + StrHelper.sfGetSqlString(Word) + ")";
                                break;
                        }
                        break;
                    case "小于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                strStatement = FieldName + " < " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " < TO_DATE(" + StrHelper.sfGetSqlString(Word) + ")";
                                break;
                        }
                        break;
                    case "小于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                                strStatement = FieldName + " <= " + SqlNumber(Word);
                                break;
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + " <= TO_DATE(" + StrHelper.sfGetSqlString(Word) + ")";
                                break;
                        }
                        break;
                    case "扩展匹配":
                        break;
                }
                result = strStatement;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }

        /// <summary>
        /// 构造单一条件查询语句
        /// </summary>
        /// <param name="FieldName">字段名</param>
        /// <param name="Word">查询词</param>
        /// <param name="Operator">操作符</param>
        /// <returns>查询语句</returns>
        private string BuildConditionForTRS(LingoProject project, string FieldName, string Word, string Operator)
        {
            // Uses the compact field=value form with no spaces and no quoting. The TRS branch of
            // BuildComplexCondition neither splits FieldName nor tokenizes the word: a comma list
            // such as "Title,Body" is looked up as one key, and "a AND b" arrives already
            // rewritten, giving "Title=a*b". Exact, equal and not-equal apply to any field type;
            // ordering applies only to Number and Date.
            string result = "";
            try
            {
                string strStatement = "";
                LingoFieldInfo uniField = project.Source_FieldInfo[FieldName];

                switch (Operator)
                {
                    case "完全匹配":
                        // Exact matching ignores the field type and produces the same text as
                        // equality below.
                        strStatement = FieldName + "=" + Word;
                        break;
                    case "模糊匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                // Char fuzzy matching puts '%' on both sides, as "Title=%apple%";
                                // prefix matching below puts it only at the end. Text fields get
                                // the plain form in both cases.
                                strStatement = FieldName + "=%" + Word + "%";
                                break;
                            case (int)SQLFieldDataType.SQL_Text:
                                strStatement = FieldName + "=" + Word;
                                break;
                        }
                        break;
                    case "前向匹配":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Char:
                                strStatement = FieldName + "=" + Word + "%";
                                break;
                            case (int)SQLFieldDataType.SQL_Text:
                                strStatement = FieldName + "=" + Word;
                                break;
                        }
                        break;
                    case "等于":
                        strStatement = FieldName + "=" + Word;
                        break;
                    case "不等于":
                        // Not-equal uses "!=" for any field type, for example "Year!=2000".
                        strStatement = FieldName + "!=" + Word;
                        break;
                    case "大于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                // Example: field Year and word 2000 give "Year>2000"; Char and
                                // Text fields get an empty condition for this and the other
                                // ordering operators.
                                strStatement = FieldName + ">" + Word;
                                break;
                        }
                        break;
                    case "大于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + ">=" + Word;
                                break;
                        }
                        break;
                    case "小于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + "<" + Word;
                                break;
                        }
                        break;
                    case "小于等于":
                        switch (uniField.UniDataType)
                        {
                            case (int)SQLFieldDataType.SQL_Number:
                            case (int)SQLFieldDataType.SQL_Date:
                                strStatement = FieldName + "<=" + Word;
                                break;
                        }
                        break;
                    case "扩展匹配":
                        break;
                }
                result = strStatement;
            }
            catch (Exception ex)
            {
                l_ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            return result;
        }
    }
}
