//data describe the profile of lingo project

namespace CalvaZa.Lingo
{
	/// <summary>
	/// properties of each available fields in lingo project
	/// </summary>
	public class LingoFieldInfo
	{
        /// <summary>
        /// 字段统一数据类型，取值与 SQLFieldDataType 一致
        /// </summary>
        public sealed class UNI_DATATYPE
        {
            /// <summary>
            /// Each constant is the int value of the matching SQLFieldDataType member, so
            /// UniDataType can be compared against these names directly.
            /// </summary>
            public const int dtString = (int)NDataBridge.SQLFieldDataType.SQL_Char;
            public const int dtNumber = (int)NDataBridge.SQLFieldDataType.SQL_Number;
            public const int dtDate = (int)NDataBridge.SQLFieldDataType.SQL_Date;
            public const int dtText = (int)NDataBridge.SQLFieldDataType.SQL_Text;
        }

        public string FieldName;
        public string FieldCaption;
        public string VirtualField;

        /// <summary>
        /// LingoProject reads these flags from FieldInfo attributes, and an empty attribute becomes
        /// false.
        /// </summary>
        public bool IsSecurityField;
		public bool IsIdentifier;
		public bool IsTitleField;
		public bool IsFulltextField;
        public bool IsRetrievable;
        public bool IsShowInDetail;
        public int Length;
        /// <summary>
        /// Holds a UNI_DATATYPE value when one is set; the constructor and LingoProject both use 0
        /// when nothing is given.
        /// </summary>
        public int UniDataType;
        public int UniIndexType;

		/// <summary>
		/// Length is not assigned here and keeps its default of 0.
		/// </summary>
		public LingoFieldInfo()
		{
            FieldName="";
            FieldCaption="";
            VirtualField="";

            IsSecurityField = false;
            IsIdentifier = false;
            IsTitleField = false;
			IsFulltextField = false;
            IsRetrievable = false;
            IsShowInDetail = false;
            UniDataType = 0;
            UniIndexType = 0;
		}
	}
}
