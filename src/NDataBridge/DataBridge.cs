/*
 * Holds the settings for moving records from a source data store into a target database: where to
 * connect, which record set or query to read, which fields play which role, and how to handle
 * repeated records. Every source and target property that affects field discovery raises a shared
 * "map fields again" flag when its value changes, so callers can tell that an earlier FieldMapping
 * may be out of date. Settings come either from empty defaults or from a LingoProject. The virtual
 * methods are placeholders that derived bridges override for one kind of data source; here they
 * return null, or 1 for ValidSqlExp.
 */
using System.Data;
using Microsoft.VisualBasic;
using CalvaZa.Lingo;

namespace CalvaZa.NDataBridge
{
    public class DataBridge
    {

        //*************************
        //** Target
     
        private string l_Target_ConnectionString;
        private string l_Target_DatabaseCode;
        private string l_Target_TitleField;  
        public string Target_ConnectionString {
            get { return l_Target_ConnectionString; }
            set {
                // The flag is ORed with its old value, so it can only be raised here, never
                // cleared. For example, changing "a" to "b" sets it true, and setting "b" again
                // leaves it true. Only the blnNeedMapFieldsAgain setter lowers it.
                l_blnNeedMapFieldsAgain = (l_Target_ConnectionString != value) || l_blnNeedMapFieldsAgain; 
                l_Target_ConnectionString = value;
            }
        }

        public string Target_DatabaseCode {
            get { return l_Target_DatabaseCode; }
            set {
                l_blnNeedMapFieldsAgain = (l_Target_DatabaseCode != value) || l_blnNeedMapFieldsAgain; 
                l_Target_DatabaseCode = value; 
            }
        }

        /// <summary>
        /// Unlike the two target properties above, this setter leaves the remap flag untouched, so
        /// changing the title field alone does not mark the mapping as stale.
        /// </summary>
        public string Target_TitleField {
            get { return l_Target_TitleField; }
            set { l_Target_TitleField = value; }
        }

        //*************************
        //** Source
        
        private int l_Source_DataType;
        private string l_Source_HostDsnService;
        private bool l_Source_IntegratedSecurity;
        private string l_Source_Account;
        private string l_Source_Password;
        private string l_Source_ConnectionString;
        private string l_Source_OdbcDriverProvidor;
        private string l_Source_Database;
        private string l_Source_RecordSet;
        private string l_Source_QueryExp;   
        private int l_Source_objFile_FetchMode;
        private string l_Source_objFileProfile;
        private string l_Source_objFileFlag;     

        /// <summary>
        /// This compares integers, so any new numeric value raises the flag. For example, changing
        /// 0 to 2 raises it, and assigning 2 again leaves the flag as it was.
        /// </summary>
        public int Source_DataType {
            get { return l_Source_DataType; }
            set {
                l_blnNeedMapFieldsAgain = (l_Source_DataType != value) || l_blnNeedMapFieldsAgain;
                l_Source_DataType = value; 
            }
        }

        public string Source_HostDsnService {
            get { return l_Source_HostDsnService; }
            set {
                l_blnNeedMapFieldsAgain = (l_Source_HostDsnService != value) || l_blnNeedMapFieldsAgain; 
                l_Source_HostDsnService = value; 
            }
        }

        /// <summary>
        /// Changing integrated security, the ODBC driver or provider, or any of the objFile
        /// settings below does not raise the remap flag. Only the account, password, host,
        /// connection string, database, record set and query setters do.
        /// </summary>
        public bool Source_IntegratedSecurity {
            get { return l_Source_IntegratedSecurity; }
            set { l_Source_IntegratedSecurity = value; }
        }

        public string Source_Account {
            get { return l_Source_Account; }
            set {
                l_blnNeedMapFieldsAgain = (l_Source_Account != value) || l_blnNeedMapFieldsAgain; 
                l_Source_Account = value; 
            }
        }

        public string Source_Password {
            get { return l_Source_Password; }
            set {
                l_blnNeedMapFieldsAgain = (l_Source_Password != value) || l_blnNeedMapFieldsAgain; 
                l_Source_Password = value; 
            }
        }

        public string Source_ConnectionString {
            get { return l_Source_ConnectionString; }
            set {
                l_blnNeedMapFieldsAgain = (l_Source_ConnectionString != value) || l_blnNeedMapFieldsAgain; 
                l_Source_ConnectionString = value; 
            }
        }

        public string Source_OdbcDriverProvidor {
            get { return l_Source_OdbcDriverProvidor; }
            set { l_Source_OdbcDriverProvidor = value; }
        }

        public string Source_Database {
            get { return l_Source_Database; }
            set { 
                l_blnNeedMapFieldsAgain = (l_Source_Database != value) || l_blnNeedMapFieldsAgain; 
                l_Source_Database = value; 
            }
        }

        public string Source_RecordSet {
            get { return l_Source_RecordSet; }
            set {
                l_blnNeedMapFieldsAgain = (l_Source_RecordSet != value) || l_blnNeedMapFieldsAgain; 
                l_Source_RecordSet = value; 
            }
        }

        public string Source_QueryExp {
            get { return l_Source_QueryExp; }
            set {
                l_blnNeedMapFieldsAgain = (l_Source_QueryExp != value) || l_blnNeedMapFieldsAgain; 
                l_Source_QueryExp = value; 
            }
        }

        public int Source_objFile_FetchMode {
            get { return l_Source_objFile_FetchMode; }
            set { l_Source_objFile_FetchMode = value; }
        }

        public string Source_objFileProfile {
            get { return l_Source_objFileProfile; }
            set { l_Source_objFileProfile = value; }
        }

        public string Source_objFileFlag {
            get { return l_Source_objFileFlag; }
            set { l_Source_objFileFlag = value; }
        }

        //*************
        //** Field Section ***

        private string l_Source_TitleField;
        private string l_Source_IdField;
        private string l_Source_SecurityField;
        private string l_Source_FetchFields;   
        /// <summary>
        /// Maps a field name to its LingoFieldInfo. The setter stores whatever dictionary reference
        /// it is given, including null.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, LingoFieldInfo> l_Source_FieldInfo;

        public string Source_IdField {
            get { return l_Source_IdField; }
            set { l_Source_IdField = value; }
        }

        public string Source_TitleField {
            get { return l_Source_TitleField; }
            set { l_Source_TitleField = value; }
        }

        public string Source_SecurityField {
            get { return l_Source_SecurityField; }
            set { l_Source_SecurityField = value; }
        }

        public string Source_FetchFields {
            get { return l_Source_FetchFields; }
            set { l_Source_FetchFields = value; }
        }

        public System.Collections.Generic.Dictionary<string, LingoFieldInfo> Source_FieldInfo {
            get { return l_Source_FieldInfo; }
            set { l_Source_FieldInfo = value; }
        }

        //*************
        //** p/b ***

        private bool l_blnCheckRepeatByMD5;
        private bool l_blnCheckRepeatByFileName;
        private bool l_blnIgnorePureXml;
        private bool l_blnSetRec2Audited;

        public bool blnCheckRepeatByMD5 {
            get { return l_blnCheckRepeatByMD5; }
            set { l_blnCheckRepeatByMD5 = value; }
        }

        public bool blnCheckRepeatByFileName {
            get { return l_blnCheckRepeatByFileName; }
            set { l_blnCheckRepeatByFileName = value; }
        }

        public bool blnIgnorePureXml {
            get { return l_blnIgnorePureXml; }
            set { l_blnIgnorePureXml = value; }
        }

        public bool blnSetRec2Audited {
            get { return l_blnSetRec2Audited; }
            set { l_blnSetRec2Audited = value; }
        }

        //**********
        //** Common ***

        private bool l_blnNeedMapFieldsAgain;
        /// <summary>
        /// This is the only way to clear the change flag, for example after a remap. It starts
        /// false, because the constructors assign the backing fields directly and never go through
        /// the tracking setters.
        /// </summary>
        public bool blnNeedMapFieldsAgain {
            set { l_blnNeedMapFieldsAgain = value; }
            get { return l_blnNeedMapFieldsAgain; }
        }

        private DataTable l_FieldMapping;
        /// <summary>
        /// The setter does not compare values or touch the remap flag. Replacing the mapping does
        /// not lower the flag, so callers that remap must also set blnNeedMapFieldsAgain to false
        /// themselves.
        /// </summary>
        public DataTable FieldMapping {
            get { return l_FieldMapping; }
            set {
                l_FieldMapping = value; 
            }
        }

        /// <summary>
        /// A plain text slot with no logic of its own. This class never writes to it; it is there
        /// for derived bridges and callers to read or set.
        /// </summary>
        private string l_ErrorInfo;
        public string ErrorInfo {
            get { return l_ErrorInfo; }
            set { l_ErrorInfo = value; }
        }

        //****************
        //*  Constructor *

        public DataBridge()
        {
            // Gives every initialized string field "" rather than null, so comparisons in the
            // setters and string use by callers start from an empty value.
            l_Target_ConnectionString = "";
            l_Target_DatabaseCode = "";

            l_Source_DataType = 0;
            l_Source_HostDsnService = "";
            l_Source_IntegratedSecurity = false;
            l_Source_Account = "";
            l_Source_Password = "";
            l_Source_OdbcDriverProvidor = "";

            l_Source_Database = "";
            l_Source_RecordSet = "";
            l_Source_QueryExp = "";

            l_Source_objFile_FetchMode = 0;
            l_Source_objFileProfile = "";
            l_Source_objFileFlag = "";

            l_Source_IdField = "";
            l_Source_TitleField = "";
            l_Source_SecurityField = "";
            l_Source_FetchFields = "";

            // Each instance gets its own empty dictionary here. The project-based constructor does
            // not create one and reuses the project's dictionary instead.
            l_Source_FieldInfo = new System.Collections.Generic.Dictionary<string, LingoFieldInfo>();

            l_blnCheckRepeatByMD5 = false;
            l_blnCheckRepeatByFileName = false;
            l_blnIgnorePureXml = false;
            l_blnSetRec2Audited = false;
            
        }

        /// <summary>
        /// Copies source settings from the project field by field. The target settings start empty
        /// and must be set afterwards. objLingoProject must not be null, because its members are
        /// read at once.
        /// </summary>
        public DataBridge(LingoProject objLingoProject)
        {
            l_Target_ConnectionString = "";
            l_Target_DatabaseCode = "";

            l_Source_DataType = objLingoProject.Source_DataType;
            l_Source_HostDsnService = objLingoProject.Source_HostDsnService;
            l_Source_IntegratedSecurity = objLingoProject.Source_IntegratedSecurity;
            l_Source_Account = objLingoProject.Source_Account;
            l_Source_Password = objLingoProject.Source_Password;

            l_Source_Database = objLingoProject.Source_Database;
            l_Source_RecordSet = objLingoProject.Source_RecordSet;
            l_Source_QueryExp = objLingoProject.Source_QueryExp;

            // The fetch mode is reset to 0 here rather than read from the project, even though the
            // profile and flag next to it are copied.
            l_Source_objFile_FetchMode = 0;
            l_Source_objFileProfile = objLingoProject.Source_objFileProfile;
            l_Source_objFileFlag = objLingoProject.Source_objFileFlag;

            l_Source_IdField = objLingoProject.Source_IdField;
            l_Source_TitleField = objLingoProject.Source_TitleField;
            l_Source_SecurityField = objLingoProject.Source_SecurityField;
            l_Source_FetchFields = objLingoProject.Source_FetchFields;

            // Dictionary is a reference type, so this bridge and the project share one instance,
            // and adding or removing entries through either one is seen by both.
            l_Source_FieldInfo = objLingoProject.Source_FieldInfo;
          
            l_blnCheckRepeatByMD5 = false;
            l_blnCheckRepeatByFileName = false;
            l_blnIgnorePureXml = false;
            l_blnSetRec2Audited = false;
        }
        
        //*************************
        //*There are some servel database bridges
        //*
        
        public virtual string ValidConnection()
        {
            // The base bridge has no connection to test. A derived bridge returns its own message,
            // and the meaning of null is left to it and its callers.
            return null;
        }
        
        public virtual Microsoft.VisualBasic.Collection GetDatabaseList()
        {
            // Returns null rather than an empty Collection, so callers of a bridge that does not
            // override this must check for null before enumerating.
            return null;
        }

        public virtual Microsoft.VisualBasic.Collection GetRecordSetList()
        {
            return null;
        }

        public virtual Microsoft.VisualBasic.Collection GetFieldList()
        {
            return null;
        }

        /// <summary>
        /// fldName is ignored here. Any name, known or not, yields null unless a derived bridge
        /// looks it up.
        /// </summary>
        public virtual LingoFieldInfo GetFieldInfo(string fldName)
        {
            return null;
        }
			
        /// <summary>
        /// A derived bridge would return sample rows for the current source settings. The base
        /// returns null, so a preview on the base class has no table to show.
        /// </summary>
        public virtual DataTable ExecPreview()
        {
            return null;
        }

        public virtual int ValidSqlExp()
        {
            // Unlike the other placeholders, this returns an int rather than null. A bridge that
            // does not override it gives 1 for every query expression.
            return 1;
        }

    }
    
}
