/*
 * Loads, edits, saves and deletes one row of the Lingo_Project table. Plain columns hold the
 * title, type, index status, server ID and table name, while the Profile column holds XML with the
 * description, link, mode switches, the inherited Source_* connection settings and one FieldInfo
 * element per field. The (pID, connectionString) constructor reads that row and fills both its own
 * fields and the inherited DataBridge members, deriving the security, title, identifier and fetch
 * field lists from the field flags. Save writes everything back through a SqlDataAdapter,
 * inserting when ID is 0 and reading back the new identity. LingoServer and LingoTable build a
 * fresh DistributedServer from the stored server ID on every call.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using CoreEx;
using CoreEx.Entity;

using CalvaZa.Common;

//class used to bridge information related to IIMS-Lingo project 

namespace CalvaZa.Lingo
{
    public class LingoProject : NDataBridge.DataBridge
    {
        private int l_ID;
        private string l_Title;
        private string l_Description;
        private string l_ProjectLink;
        private bool l_SearchInBestMode;
        private DateTime l_Created;
        private DateTime l_LastIndexed;
        private string l_LastIndexInfo;

        private int l_LingoServerID;
        private string l_LingoTableName;
        
        private bool l_LingoEnable;

        //switch controlling if search in lingo-mode
        public bool LingoEnable
        {
            get { return l_LingoEnable; }
            set { l_LingoEnable = value; }
        }

        //switch controlling if search in best-mode
        public bool SearchInBestMode
        {
            get { return l_SearchInBestMode; }
            set { l_SearchInBestMode = value; }
        }

        //the link of project main page
        public string ProjectLink
        {
            get { return l_ProjectLink; }
            set { l_ProjectLink = value; }
        }

        //ID of lingo server that defined above
        public int LingoServerID
        {
            get { return l_LingoServerID; } 
            set { l_LingoServerID = value; }
        }

        /// <summary>
        /// Returns null when no server ID is set or when the server comes back with an empty
        /// MachineName. Otherwise it returns a newly built object each time, with nothing cached.
        /// </summary>
        public DistributedServer LingoServer(string connectionString)
        {
            if (l_LingoServerID <= 0)
                return null;

            DistributedServer newServer = new DistributedServer(l_LingoServerID, connectionString);
            if (newServer.MachineName == "") return null;

            return newServer;
        }

        //table name that defined above
        public string LingoTableName
        {
            get { return l_LingoTableName; }
            set { l_LingoTableName = value; }
        }

        /// <summary>
        /// Uses the same null checks as LingoServer, then reloads the server's tables on every call
        /// and looks up l_LingoTableName, returning null when that name is not among them.
        /// </summary>
        public TableInfo LingoTable(string connectionString)
        {
            if (l_LingoServerID <= 0)
                return null;
            
            DistributedServer newServer = new DistributedServer(l_LingoServerID, connectionString);
            if (newServer.MachineName == "") return null;

            newServer.ReloadTables();
            if (newServer.Tables.ContainsKey(l_LingoTableName))
            {
                return newServer.Tables[l_LingoTableName];
            }

            return null;
        }

        //last index date time
        public DateTime LastIndexed
        {
            get { return l_LastIndexed; }
            set { l_LastIndexed = value; }
        }

        //last index infomation(summary)
        public string LastIndexInfo
        {
            get { return l_LastIndexInfo; }
            set { l_LastIndexInfo = value; }
        }

        //project create time
        public DateTime Created
        {
            // Only the constructors set this, and Save does not write a Created column.
            get { return l_Created; }
        }

        //project id
        public int ID
        {
            // 0 means the project has no row yet, and Save uses that to choose between an insert
            // and an update. The value changes only in the constructor or after Save's insert.
            get { return l_ID; }
        }

        //the name of project
        public string Title
        {
            get { return l_Title; }
            set { l_Title = value; }
        }

        //the brief descriptions about the project (如题名，发布者，发布时间等)
        public string Description
        {
            get { return l_Description; }
            set { l_Description = value; }
        }


        /// <summary>
        /// default contors
        /// </summary>
        public LingoProject()
        {
            // Defaults that leave ID at 0, so the first Save inserts a new row.
            l_ID = 0;
            l_Title = "";
            l_Description = "";
            l_ProjectLink = "";
            l_Created = DateTime.Now;
            l_LastIndexed = DateTime.Now;
            l_LastIndexInfo = "";
            l_LingoServerID = 0;
            l_LingoTableName = "";
            l_LingoEnable = true;
            l_SearchInBestMode = false;
        }

        /// <summary>
        /// init with pID 
        /// </summary>
        /// <param name="pID">may be 0, if user want to create a new one</param>
        /// <param name="connectionString">connection string of database - IIMS</param>
        public LingoProject(int pID, string connectionString)
        {
            SqlDataReader reader = null;
            try
            {
                // pID is an int, so it is concatenated straight into the statement.
                string sql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Project] WHERE ID=" + pID;
                reader = SqlHelper.ExecuteReader(connectionString, CommandType.Text, sql);

                if (reader.Read())
                {
                    l_ID = pID;
                    // The direct casts throw on a DBNull or a mismatched type. The catch then
                    // records ErrorInfo and leaves the object only partly filled.
                    l_Title = (string)reader["Title"];
                    l_Created = (DateTime)reader["Created"];
                    l_LastIndexed = (DateTime)reader["LastIndexed"];
                    l_LastIndexInfo = (string)reader["LastIndexInfo"];
                    // The value is parsed from its text form; a DBNull gives an empty string,
                    // which int.Parse rejects.
                    l_LingoServerID = int.Parse(reader["LingoServer"].ToString());
                    l_LingoTableName = (string)reader["LingoTable"];
                    this.Source_DataType = (int)reader["Type"];
                    
                    XmlDocument doc = new XmlDocument();
                    // Only the document element is used afterwards, so the root's name does not
                    // matter when loading.
                    doc.LoadXml(reader["Profile"].ToString());

                    XmlNode node = doc.DocumentElement;

                    l_Description = XmlProcessor.ExecGetSubNodeValue(node,"Description");
                    l_ProjectLink = XmlProcessor.ExecGetSubNodeValue(node,"ProjectLink");
                    // Only text equal to "true" after lowercasing turns a switch on, so the "True"
                    // that Save writes reads back as true.
                    l_SearchInBestMode = XmlProcessor.ExecGetSubNodeValue(node, "SearchInBestMode").ToLower()=="true"? true : false;
                    l_LingoEnable = XmlProcessor.ExecGetSubNodeValue(node, "LingoEnable").ToLower() == "true" ? true : false;
                    
                    this.Source_IntegratedSecurity = XmlProcessor.ExecGetSubNodeValue(node, "Source_IntegratedSecurity").ToLower() == "true" ? true : false;
                    this.Source_Account = XmlProcessor.ExecGetSubNodeValue(node,"Source_Account");
                    this.Source_Password = XmlProcessor.ExecGetSubNodeValue(node,"Source_Password");
                    this.Source_HostDsnService = XmlProcessor.ExecGetSubNodeValue(node,"Source_HostDsnService");
                    this.Source_OdbcDriverProvidor = XmlProcessor.ExecGetSubNodeValue(node, "Source_OdbcDriverProvidor");
                    this.Source_Database = XmlProcessor.ExecGetSubNodeValue(node,"Source_Database");
                    this.Source_RecordSet = XmlProcessor.ExecGetSubNodeValue(node,"Source_RecordSet");
                    this.Source_objFileProfile = XmlProcessor.ExecGetSubNodeValue(node, "Source_objFileProfile");
                    this.Source_objFileFlag = XmlProcessor.ExecGetSubNodeValue(node, "Source_objFileFlag");

                    // SelectNodes("FieldInfo") takes only the FieldInfo elements that are direct
                    // children of the root, in document order.
                    XmlNodeList fieldInfos = node.SelectNodes("FieldInfo");
                    foreach (XmlNode subNode in fieldInfos)
                    {
                        // After this line node no longer points at the root, and nothing after the
                        // loop uses it.
                        node = subNode;
                        LingoFieldInfo fieldinfo = new LingoFieldInfo();
                        fieldinfo.FieldName =node.InnerText;
                        fieldinfo.FieldCaption = XmlProcessor.sfGetNodeAttribute(node,"FieldCaption");
                        fieldinfo.VirtualField = XmlProcessor.sfGetNodeAttribute(node,"VirtualField");
                        // An empty attribute becomes "False". Any other text must be a valid bool
                        // string, otherwise Convert.ToBoolean throws and the load stops in the
                        // catch.
                        fieldinfo.IsIdentifier = Convert.ToBoolean(XmlProcessor.sfGetNodeAttribute(node,"IsIdentifier") == ""? "False":XmlProcessor.sfGetNodeAttribute(node,"IsIdentifier"));
                        fieldinfo.IsTitleField= Convert.ToBoolean(XmlProcessor.sfGetNodeAttribute(node,"IsTitleField") == "" ? "False" : XmlProcessor.sfGetNodeAttribute(node,"IsTitleField"));
                        fieldinfo.IsSecurityField = Convert.ToBoolean(XmlProcessor.sfGetNodeAttribute(node,"IsSecurityField") == "" ? "False" : XmlProcessor.sfGetNodeAttribute(node,"IsSecurityField"));
                        fieldinfo.IsFulltextField = Convert.ToBoolean(XmlProcessor.sfGetNodeAttribute(node,"IsFulltextField") == "" ? "False" : XmlProcessor.sfGetNodeAttribute(node,"IsFulltextField"));
                        fieldinfo.IsRetrievable = Convert.ToBoolean(XmlProcessor.sfGetNodeAttribute(node,"IsRetrievable") == "" ? "False" : XmlProcessor.sfGetNodeAttribute(node,"IsRetrievable"));
                        fieldinfo.IsShowInDetail = Convert.ToBoolean(XmlProcessor.sfGetNodeAttribute(node,"IsShowInDetail") == "" ? "False" : XmlProcessor.sfGetNodeAttribute(node,"IsShowInDetail"));
                        // An empty attribute gives 0, and any other text must be an integer for
                        // int.Parse to accept it.
                        fieldinfo.UniDataType = XmlProcessor.sfGetNodeAttribute(node,"UniDataType") == "" ? 0 : int.Parse(XmlProcessor.sfGetNodeAttribute(node,"UniDataType"));
                        fieldinfo.UniIndexType = XmlProcessor.sfGetNodeAttribute(node,"UniIndexType") == "" ? 0 : int.Parse(XmlProcessor.sfGetNodeAttribute(node,"UniIndexType"));

                        // Fields are keyed by FieldName.
                        base.Source_FieldInfo.Add(fieldinfo.FieldName, fieldinfo);

                        // If several fields carry this flag, the last one in document order wins;
                        // the same holds for the title field below.
                        if (fieldinfo.IsSecurityField)
                        {
                            base.Source_SecurityField = fieldinfo.FieldName;
                        }

                        if (fieldinfo.IsTitleField)
                        {
                            base.Source_TitleField = fieldinfo.FieldName;
                        }
                        if (fieldinfo.IsIdentifier)
                        {
                            // Identifier fields are joined in document order with " || ", so
                            // identifiers A then B give "A || B".
                            base.Source_IdField = base.Source_IdField == "" ? fieldinfo.FieldName : base.Source_IdField + " || " + fieldinfo.FieldName;
                        }

                        // Every field, flagged or not, is appended to a comma-separated fetch
                        // list, so Title then Author give "Title,Author".
                        base.Source_FetchFields = base.Source_FetchFields == "" ? fieldinfo.FieldName : base.Source_FetchFields + "," + fieldinfo.FieldName;
                    }
                }
                else
                {
                    // When no row matches, the same defaults as the parameterless constructor
                    // apply, including ID 0, so a later Save inserts a new row instead of writing
                    // under pID.
                    l_ID = 0;
                    l_Title = "";
                    l_Description = "";
                    l_ProjectLink = "";
                    l_Created = DateTime.Now;
                    l_LastIndexed = DateTime.Now;
                    l_LastIndexInfo = "";
                    l_LingoServerID = 0;
                    l_LingoTableName = "";
                    l_LingoEnable = true;
                    l_SearchInBestMode = false;
                }
            }
            catch (Exception ex)
            {
                ErrorInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
            finally
            {
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// Save settings of current project
        /// </summary>
        /// <param name="connectionString">connection string of database - IIMS</param>
        /// <returns>success(True), failed(False)</returns>
        public bool Save(string connectionString)
        {
            // Returns false and sets ErrorInfo on any exception, including when the row to update
            // no longer exists.
            bool result = false;

            try
            {
                string sql;
                if (this.ID == 0)
                {
                    // The always-false condition returns no rows but still fills the schema, so
                    // NewRow has the table's columns and the command builder can generate the
                    // INSERT.
                    sql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Project] WHERE 1<>1";
                }
                else
                {
                    sql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Project] WHERE ID=" + this.ID;
                }

                SqlDataAdapter adapter = new SqlDataAdapter(sql, connectionString);
                // SqlCommandBuilder derives the INSERT and UPDATE commands from the SELECT;
                // generating an UPDATE needs a primary key or unique column in the result.
                SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
                DataTable dbTable = new DataTable();

                adapter.Fill(dbTable);

                DataRow row;

                if (this.ID == 0)
                {
                    row = dbTable.NewRow();
                }
                else
                {
                    // If no row with this ID exists any more, Rows[0] throws, which the catch
                    // turns into false.
                    row = dbTable.Rows[0];
                }

                // The Profile XML is rebuilt from scratch on every save, so any element not
                // written below is dropped from the stored profile.
                string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "<lingProject></lingProject>";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlElement root = doc.DocumentElement;
                XmlElement subelm = doc.CreateElement("Description");
                subelm.InnerText = this.l_Description;
                root.AppendChild(subelm);
                
                subelm = doc.CreateElement("ProjectLink");
                subelm.InnerText = this.l_ProjectLink;
                root.AppendChild(subelm);

                subelm = doc.CreateElement("SearchInBestMode");
                // bool.ToString gives "True" or "False", which the constructor accepts through its
                // lowercase comparison.
                subelm.InnerText = this.l_SearchInBestMode.ToString();
                root.AppendChild(subelm);

                subelm = doc.CreateElement("LingoEnable");
                subelm.InnerText = this.l_LingoEnable.ToString();
                root.AppendChild(subelm);
                
                subelm = doc.CreateElement("Source_Account");
                subelm.InnerText = this.Source_Account;
                root.AppendChild(subelm);

                subelm = doc.CreateElement("Source_Password");
                subelm.InnerText = this.Source_Password;
                root.AppendChild(subelm);

                subelm = doc.CreateElement("Source_HostDsnService");
                subelm.InnerText = this.Source_HostDsnService;
                root.AppendChild(subelm);

                subelm = doc.CreateElement("Source_OdbcDriverProvidor");
                subelm.InnerText = this.Source_OdbcDriverProvidor;
                root.AppendChild(subelm);

                subelm = doc.CreateElement("Source_Database");
                subelm.InnerText = this.Source_Database;
                root.AppendChild(subelm);

                subelm = doc.CreateElement("Source_RecordSet");
                subelm.InnerText = this.Source_RecordSet;
                root.AppendChild(subelm);

                subelm = doc.CreateElement("Source_objFileProfile");
                subelm.InnerText = this.Source_objFileProfile;
                root.AppendChild(subelm);

                subelm = doc.CreateElement("Source_objFileFlag");
                subelm.InnerText = this.Source_objFileFlag;
                root.AppendChild(subelm);

                subelm = doc.CreateElement("Source_IntegratedSecurity");
                subelm.InnerText = this.Source_IntegratedSecurity.ToString();
                root.AppendChild(subelm);

                // Fields are written in Source_FieldInfo's enumeration order. On reload they are
                // added back in document order, which sets the order of Source_FetchFields.
                foreach (KeyValuePair<string, LingoFieldInfo> item in base.Source_FieldInfo)
                {
                    LingoFieldInfo fieldinfo = item.Value;

                    subelm = doc.CreateElement("FieldInfo");
                    subelm.InnerText = fieldinfo.FieldName;
                    XmlAttribute attribute = doc.CreateAttribute("FieldCaption");
                    attribute.Value = fieldinfo.FieldCaption;
                    subelm.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("VirtualField");
                    attribute.Value = fieldinfo.VirtualField;
                    subelm.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("IsIdentifier");
                    // The "True"/"False" text is what Convert.ToBoolean parses when the project is
                    // loaded again.
                    attribute.Value = fieldinfo.IsIdentifier.ToString();
                    subelm.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("IsTitleField");
                    attribute.Value = fieldinfo.IsTitleField.ToString();
                    subelm.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("IsFulltextField");
                    attribute.Value = fieldinfo.IsFulltextField.ToString();
                    subelm.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("IsSecurityField");
                    attribute.Value = fieldinfo.IsSecurityField.ToString();
                    subelm.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("IsRetrievable");
                    attribute.Value = fieldinfo.IsRetrievable.ToString();
                    subelm.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("IsShowInDetail");
                    attribute.Value = fieldinfo.IsShowInDetail.ToString();
                    subelm.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("UniDataType");
                    attribute.Value = fieldinfo.UniDataType.ToString();
                    subelm.Attributes.Append(attribute);

                    attribute = doc.CreateAttribute("UniIndexType");
                    attribute.Value = fieldinfo.UniIndexType.ToString();
                    subelm.Attributes.Append(attribute);

                    root.AppendChild(subelm);
                }

            

                // Created is not assigned here, so its stored value comes from the table, not from
                // this object.
                row["Title"] = l_Title;
                row["Type"] = this.Source_DataType;
                row["LastIndexed"] = l_LastIndexed;
                row["LastIndexInfo"] = l_LastIndexInfo;
                row["LingoServer"] = l_LingoServerID;
                row["LingoTable"] = l_LingoTableName;
                row["Profile"] = doc.OuterXml;

                if (this.ID == 0)
                {
                    // Adding the row marks it Added, so Update issues an INSERT; an existing row
                    // that was edited is marked Modified and gets an UPDATE.
                    dbTable.Rows.Add(row);
                    // The new row's ID is read on the adapter's connection right after its INSERT,
                    // so a later Save updates this row instead of inserting another.
                    adapter.RowUpdated += delegate (object sender, SqlRowUpdatedEventArgs e)
                    {
                        // A null Errors means the INSERT succeeded; @@IDENTITY is read on that
                        // same connection.
                        if (e.Errors == null) l_ID = (int)new SqlCommand("SELECT CAST(@@IDENTITY AS int)", e.Command.Connection).ExecuteScalar();
                    };
                }
                // Update opens and closes the connection itself and sends only the rows that
                // changed.
                adapter.Update(dbTable);

                result = true;
            }
            catch (Exception ex)
            {
                ErrorInfo = "保存检索项目失败，错误描述：" + ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        /// <summary>
        /// delete current project from database
        /// </summary>
        /// <param name="connectionString">connection string of database - IIMS</param>
        /// <returns>success(True), failed(False)</returns>
        public bool Delete(string connectionString)
        {
            try
            {
                // With l_ID at 0 no row matches, yet the method still returns true. The object's
                // fields are left untouched, so a later Save with a nonzero ID fails at Rows[0].
                string sql = "DELETE FROM [EasySite2].[dbo].[Lingo_Project] WHERE ID=" + this.l_ID;
                SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql);

                return true;
            }
            catch (Exception ex)
            {
                ErrorInfo = "检索检索项目失败，错误描述：" + ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");

                return false;
            }
         }
    }
}
