/*
 * Moves records from a remote source server, reached through TPI.Client, into SQL Server
 * literature tables, and also feeds the same source records to a distributed index. Connection
 * settings and options are copied from another DataBridge when the object is built. The discovery
 * methods list source tables and fields, map field types and preview rows. ExecIDts then loops
 * over the source record set and hands each row to ExecSingleIdts, which writes one metadata row
 * and at most one file row inside its own SQL transaction; it uses ExecResolverFormattedProfile to
 * build the file path. ExecIndexData reads records past lastIndexInfo in Source_IdField order,
 * sends each to a compute unit, and moves lastIndexInfo forward so a later run resumes there;
 * lingoServer, lingoTable, fieldDictionary and pID must be set before it is called. Every method
 * opens and closes its own source connection, and progress and errors reach callers through events
 * rather than exceptions.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.VisualBasic;
using System.IO;
using System.Security.Cryptography;
using CoreEx.Entity;
using DistributedFramework;
using CalvaZa.Lingo;
using CalvaZa.NGlobalDataType;
using CalvaZa.Common;
using CalvaZa;

namespace CalvaZa.NDataBridge
{
	/// <summary>
	/// Most public methods catch and log their own exceptions and return a neutral value instead:
	/// "" or an error text, null, -1 or 0. ExecResolverFormattedProfile is the exception, since it
	/// rethrows when blnIgnorePureXml is set.
	/// </summary>
	public class IdtsKbase: DataBridge
	{
		/// <summary>
		/// Backing delegates for the three public events below. Each stays null until a handler is
		/// attached, which is why every raise site checks for null first.
		/// </summary>
		private raiseErrorInfoEventHandler raiseErrorInfoEvent;
		private finishTransOneEventHandler finishTransOneEvent;
		private finishTransAllEventHandler finishTransAllEvent;
		
		/// <summary>
		/// Custom accessors combine handlers into, or remove them from, the private backing
		/// delegate, so that code inside the class can invoke the delegate directly.
		/// </summary>
		public event raiseErrorInfoEventHandler raiseErrorInfo
		{
			add
			{
				raiseErrorInfoEvent += value;
			}
			remove
			{
				raiseErrorInfoEvent -= value;
			}
		}
		
		public event finishTransOneEventHandler finishTransOne
		{
			add
			{
				finishTransOneEvent += value;
			}
			remove
			{
				finishTransOneEvent -= value;
			}
		}
		
		public event finishTransAllEventHandler finishTransAll
		{
			add
			{
				finishTransAllEvent += value;
			}
			remove
			{
				finishTransAllEvent -= value;
			}
		}
		
		/// <summary>
		/// When non-empty, GetFieldInfo looks up field metadata under this table name instead of
		/// Source_RecordSet.
		/// </summary>
		private string l_ViewTable = "";
		
		/// <summary>
		/// Copies the connection strings, source settings, duplicate-check and audit options, and
		/// the FieldMapping table from the given bridge, so this object imports with the same
		/// configuration.
		/// </summary>
		public IdtsKbase(DataBridge objIdts)
		{
			// The type is fixed here rather than copied. That lets the Access-type check in
			// ExecSingleIdts pass, so file-path resolution runs for this source.
			this.Source_DataType = VarType.eum_SourceDataType.dtKBASE;
			
			this.Target_ConnectionString = objIdts.Target_ConnectionString;
			this.Target_DatabaseCode = objIdts.Target_DatabaseCode;
			this.Target_TitleField = objIdts.Target_TitleField;
			this.Source_HostDsnService = objIdts.Source_HostDsnService;
			this.Source_IntegratedSecurity = objIdts.Source_IntegratedSecurity;
			this.Source_Account = objIdts.Source_Account;
			this.Source_Password = objIdts.Source_Password;
			this.Source_ConnectionString = objIdts.Source_ConnectionString;
			this.Source_Database = objIdts.Source_Database;
			this.Source_RecordSet = objIdts.Source_RecordSet;
			this.Source_QueryExp = objIdts.Source_QueryExp;
			this.Source_objFile_FetchMode = objIdts.Source_objFile_FetchMode;
			this.Source_objFileProfile = objIdts.Source_objFileProfile;
			this.Source_objFileFlag = objIdts.Source_objFileFlag;
			this.Source_TitleField = objIdts.Source_TitleField;
			this.Source_IdField = objIdts.Source_IdField;
			this.Source_SecurityField = objIdts.Source_SecurityField;
			this.blnCheckRepeatByMD5 = objIdts.blnCheckRepeatByMD5;
			this.blnCheckRepeatByFileName = objIdts.blnCheckRepeatByFileName;
			this.blnIgnorePureXml = objIdts.blnIgnorePureXml;
			this.blnSetRec2Audited = objIdts.blnSetRec2Audited;

			this.FieldMapping = objIdts.FieldMapping;
		}
		
		// 推导连接成功状态
		public override string ValidConnection()
		{
			// An empty string means the connection succeeded. Any other value is the client's
			// error text or an exception message, which is why callers test the result against "".
			string result = "";
			
			try
			{
				// A new client is created for each check. On success it is closed at once, so the
				// method only probes the server and keeps no session.
				TPI.Client kbase = new TPI.Client();

				if(kbase.Connect(this.Source_HostDsnService,4567,this.Source_Account,this.Source_Password))
				{
					kbase.Close();
				}
				else
				{
					// Connect returned false, so the client's message for its last error code
					// becomes the result.
					result = kbase.GetErrorMsg(kbase.LastErrorCode);
				}
					
			}
			catch(Exception ex)
			{
				//把错误信息Log下来
				result = ex.Message;
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			
			return result;
		}
		
		//得到Kbase文档库列表
		public override Collection GetRecordSetList()
		{
			// The result stays null when Connect fails or an exception is logged. An empty
			// collection means the connection worked but no table passed the filters.
			Collection result = null;
			
			try
			{
				//和源数据库建立连接
				TPI.Client kbase = new TPI.Client();
				
				if(kbase.Connect(this.Source_HostDsnService,4567,this.Source_Account,this.Source_Password))
				{			
					Collection list = new Collection();
					
					//在源库里面执行Select语句
					string sql = "select * from SYS_HOTSTAR_SYSTEM where";

					// Reads the system table list; column 0 of each row holds a table name.
					TPI.RecordSet reader = kbase.OpenRecordSet(sql);
					
					string tableName;
					reader.MoveFirst();
					while (!reader.IsEOF())
					{
						tableName = reader.GetValue(0);
						// Keeps only user tables. A name is dropped when it is null, starts with
						// "SYS_", contains "_CLS" or "_SYS_", or equals the literal below. For
						// example, "SYS_LOG" and "BOOK_CLS" are skipped, while "JOURNAL" is kept.
						if(tableName is object && tableName.StartsWith("SYS_") == false)
						{
							if(tableName.IndexOf("_CLS") == -1 && tableName.IndexOf("_SYS_") == -1)
							{
								if(tableName.Trim() != "章节信息数据库")
								{
									// The name is used as both item and key. A repeated name makes
									// Collection.Add throw, and the catch then leaves the result
									// null.
									list.Add(tableName, tableName, null, null);
								}
							}
						}
						reader.MoveNext();
					}
					
					reader.Close();
					kbase.Close();
					
					result = list;
				}
			}
			catch(Exception ex)
			{
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			
			return result;
		}
		
		//得到指定单号的记录集的字段列表
		public override Collection GetFieldList()
		{
			// Runs the record query only to learn which table it reads, then lists that table's
			// fields from the field catalog. Each item is column 1 of a catalog row, keyed "0",
			// "1" and so on in catalog order.
			Collection result = null;
			
			try
			{
				Collection list = new Collection();
				TPI.Client kbase = new TPI.Client();

				if(kbase.Connect(this.Source_HostDsnService,4567,this.Source_Account,this.Source_Password))
				{
					//在源库里面执行Select语句
					string sql;
					
					// With no custom query the whole table is read. A custom query may read a
					// different table, which is why the table name is taken back from the record
					// set instead of from Source_RecordSet.
					if(this.Source_QueryExp == "")
					{
						sql = "SELECT * FROM " + this.Source_RecordSet + " WHERE ";
					}
					else
					{
						sql = this.Source_QueryExp;
					}

					TPI.RecordSet reader = kbase.OpenRecordSet(sql);
					
					string strTable = reader.GetRecordTableName();
					
					reader.Close();
					
					// The field catalog is filtered on the table name that the record set
					// reported.
					sql = "select * from HOTSTAR_SYS_FIELD where TABLE_NAME=" + strTable;

					reader = kbase.OpenRecordSet(sql);
					
					int i = 0;
					
					reader.MoveFirst();
					while (!reader.IsEOF())
					{
						// Keys are zero-based strings, but the Collection is indexed from 1.
						// ExecPreview depends on the catalog order matching the record set's
						// column positions.
						list.Add(reader.GetValue(1), i.ToString(), null, null);
						i = i + 1;
						reader.MoveNext();
					}

					reader.Close();
					kbase.Close();

					result = list;
				}
			}
			catch(Exception ex)
			{
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			
			return result;
		}
		
		//得到指定字段的信息
		public override LingoFieldInfo GetFieldInfo(string fldName)
		{
			// Returns null when Connect fails or any step throws. When the field has no catalog
			// row, it returns a LingoFieldInfo that keeps its default Length and UniDataType.
			LingoFieldInfo result = null;
			
			try
			{
				LingoFieldInfo fieldInfo = new LingoFieldInfo();
				
				TPI.Client kbase = new TPI.Client();
				
				if(kbase.Connect(this.Source_HostDsnService,4567,this.Source_Account,this.Source_Password))
				{
					
					GetFieldList();
					
					string sql;
					
					// A non-empty l_ViewTable takes precedence over Source_RecordSet.
					if(this.l_ViewTable != "")
					{
						sql = "select * from HOTSTAR_SYS_FIELD where TABLE_NAME=" + this.l_ViewTable;
					}
					else
					{
						sql = "select * from HOTSTAR_SYS_FIELD where TABLE_NAME=" + this.Source_RecordSet;
					}

					// Narrows the catalog lookup to the single column named by fldName.
					sql = sql + " AND COLUMN_NAME=" + fldName;
					TPI.RecordSet reader = kbase.OpenRecordSet(sql);

					reader.MoveFirst();
					if(!(reader.IsEOF()))
					{
						// int.Parse throws on a non-numeric COLUMN_SIZE or FIELD_TYPE. The catch
						// then logs the error and the method returns null.
						fieldInfo.Length = int.Parse(reader.GetValue("COLUMN_SIZE"));
						
						int fieldType = int.Parse(reader.GetValue("FIELD_TYPE"));
						
						// KbaseDatatType has no explicit values, so the catalog number maps by
						// position from i_CHAR = 0 to i_MTEXTCHAR = 16. For example, FIELD_TYPE 4
						// becomes i_DATE and then dtDate. i_SOB (9), i_LOB (10) and numbers
						// outside 0-16 leave UniDataType at its default.
						switch ((KbaseDatatType)fieldType)
						{
							case KbaseDatatType.i_DATE :
							case KbaseDatatType.i_TIME :
							{
								fieldInfo.UniDataType = LingoFieldInfo.UNI_DATATYPE.dtDate;
								break;
							}
							case KbaseDatatType.i_INTEGER :
							case KbaseDatatType.i_NUM :
							case KbaseDatatType.i_AUTO :
							{
								fieldInfo.UniDataType = LingoFieldInfo.UNI_DATATYPE.dtNumber;
								break;
							}
							case KbaseDatatType.i_CHAR :
							case KbaseDatatType.i_VCHAR :
							case KbaseDatatType.i_MVCHAR :
							{
								fieldInfo.UniDataType = LingoFieldInfo.UNI_DATATYPE.dtString;
								break;
							}
							case KbaseDatatType.i_STRING :
							case KbaseDatatType.i_TEXT :
							case KbaseDatatType.i_STRCHAR :
							case KbaseDatatType.i_TEXTCHAR :
							case KbaseDatatType.i_LTEXT :
							case KbaseDatatType.i_MTEXT :
							case KbaseDatatType.i_MTEXTCHAR :
							{
								fieldInfo.UniDataType = LingoFieldInfo.UNI_DATATYPE.dtText;
								break;
							}

						}
					}
					
					reader.Close();
					kbase.Close();
					
					result = fieldInfo;
				}
					
			}
			catch(Exception ex)
			{
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			
			return result;
		}
		
		//通过检查生成的SQL语句是否能够得到记录
		public override int ValidSqlExp()
		{
			//规定返回值为-1（连接失败），0（未发现记录），1（成功）
			int result = -1;
			
			try
			{
				// ValidConnection opens and closes a probe connection first, and a second
				// connection is opened below for the query itself.
				if(this.ValidConnection() == "")
				{
					
					TPI.Client kbase = new TPI.Client();

					if(kbase.Connect(this.Source_HostDsnService,4567,this.Source_Account,this.Source_Password))
					{
						string sql;
						
						if(this.Source_QueryExp == "")
						{
							sql = "SELECT * FROM " + this.Source_RecordSet + " WHERE";
						}
						else
						{
							sql = this.Source_QueryExp;
						}
						
						TPI.RecordSet reader = kbase.OpenRecordSet(sql);
						if(reader.GetCount() == 0)
						{
							result = 0;
						}
						else
						{
							result = 1;
						}
						
						reader.Close();
					}
						
					// This close sits outside the Connect check, so it also runs when Connect
					// returned false.
					kbase.Close();
					
				}
				
			}
			catch(Exception ex)
			{
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			
			return result;
		}
		
		//预览该单号记录集的记录
		public override DataTable ExecPreview()
		{
			// Returns null on any failure. Otherwise it returns a string-only table with one
			// column per catalog field and one row per source record.
			DataTable result = null;
			
			try
			{
				
				if(this.ValidConnection() == "")
				{

					TPI.Client kbase = new TPI.Client();

					if(kbase.Connect(this.Source_HostDsnService,4567,this.Source_Account,this.Source_Password))
					{
						
						string sql;
						
						if(this.Source_QueryExp == "")
						{
							sql = "SELECT * FROM " + this.Source_RecordSet + " WHERE";
						}
						else
						{
							sql = this.Source_QueryExp;
						}
						
						TPI.RecordSet reader = kbase.OpenRecordSet(sql);
						
						// This overwrites the shared Source_RecordSet with the table the query
						// actually reads. GetFieldList, the default import query and ExecIndexData
						// all use the new name afterwards.
						this.Source_RecordSet = reader.GetRecordTableName();
						
						// GetFieldList runs the query again on its own connection. If it returns
						// null, reading Count throws, the exception is logged and the preview
						// result stays null.
						Collection columnNames = GetFieldList();
						
						//把源数据的指定记录集插入到datatable0里
						int i = 0;
						
						DataTable table = new DataTable();
						
						int j;
						// Collection items are 1-based, so j runs from 1 to Count while the
						// DataTable columns stay 0-based.
						for(j = 1; j <= columnNames.Count; j++)
						{
							table.Columns.Add(new DataColumn(columnNames[j].ToString(), System.Type.GetType("System.String")));
						}
						
						//表数据
						string fieldValue = "";
						
						reader.MoveFirst();
						while(!reader.IsEOF())
						{
							DataRow row = table.NewRow();
							
							// The columnIndex-th record-set value fills the columnIndex-th table
							// column. This assumes the catalog lists fields in record-set order.
							for(int columnIndex = 0; columnIndex <= columnNames.Count - 1; columnIndex++)
							{
								fieldValue = reader.GetValue(columnIndex);
								
								if(fieldValue == null)
								{
									fieldValue = "";
								}
								else
								{
									// Long values are shortened for display. A 150-character value
									// becomes its first 100 characters plus "...", which is 103
									// characters; a value of exactly 100 characters is kept as is.
									if(fieldValue.Length > 100)
									{
										fieldValue = fieldValue.Substring(0, 100) + "...";
									}
								}
								
								row[columnIndex] = fieldValue;
							}
							
							table.Rows.Add(row);
							
							i = i + 1;
							
							reader.MoveNext();
						}
						reader.Close();
						
						result = table;
					}
					
					kbase.Close();

				}
				
			}
			catch(Exception ex)
			{
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			
			return result;
		}
		
		//开始导入数据
		public void ExecIDts()
		{
			// Declared outside the try so the finally block can close them on every path.
			TPI.Client kbase = null;
			TPI.RecordSet reader = null;
			try
			{
				// The view is re-filtered once per structure row below to find which source field
				// maps to that target field.
				DataView mappingView = new DataView(this.FieldMapping);

				//取到所有目标库中的多值字段
				//Kbase中的多值字段需要分号标识而不是通常的滑线标识，所以特别处理
				string sql = "SELECT Field FROM [" + this.Target_DatabaseCode.Replace("'", "''").Replace("]", "]]") + "].[dbo].[MDLS_Database_Structure] ";
				sql = sql + "WHERE DataType=2 AND (Lang='' OR Lang='汉语')";

				SqlDataReader structureReader = SqlHelper.ExecuteReader(Target_ConnectionString, CommandType.Text, sql);
				// Builds a "#"-delimited list such as "#KW#SUBJ#". ExecSingleIdts tests membership
				// with "#name#", so a field "KW" does not match "KWX".
				string multivalueFields = "#";
				while(structureReader.Read())
				{
					// Only the first mapping row for a target field adds its SourceField. Target
					// fields with no mapping add nothing.
					mappingView.RowFilter = "TargetField=" + StrHelper.sfGetSqlString(structureReader[0].ToString());

					if(mappingView.Count > 0)
					{
						multivalueFields = multivalueFields + mappingView[0]["SourceField"] + "#";
					}
				}
				structureReader.Close();

				//总数
				int recordCount = 0;
				//成功
				int intSuccess = 0;
				//失败
				int intFailure = 0;

				kbase = new TPI.Client();
				// If Connect fails, no record is read, and finishTransAll still reports zero
				// processed.
				if(kbase.Connect(this.Source_HostDsnService, 4567, this.Source_Account, this.Source_Password))
				{
					//获得待导入的文档库记录集
					//在源库里面执行Select语句
					string sourceSql;
					
					if(this.Source_QueryExp == "")
					{
						sourceSql = "SELECT * FROM " + this.Source_RecordSet + " WHERE ";
					}
					else
					{
						sourceSql = this.Source_QueryExp;
					}

					reader = kbase.OpenRecordSet(sourceSql);
					// The total is read before the loop and passed unchanged to every
					// finishTransOne call.
					recordCount = reader.GetCount();
					reader.MoveFirst();
					while(!(reader.IsEOF()))
					{
						//检查必需的标题字段不能为空
						if(SfReadKbaseDataReaderValue(reader, this.Source_TitleField) == "")
						{
							// A record without a title counts as a failure and never reaches
							// ExecSingleIdts or finishTransOne. The position shown is success plus
							// failure after this increment; for example, with two earlier
							// successes it reports record 3.
							intFailure = intFailure + 1;

							if(raiseErrorInfoEvent != null)
							{
								raiseErrorInfoEvent("第" + (intSuccess + intFailure).ToString() + "条记录没有标题，程序拒绝导入！");
							}
						}
						else
						{
							// ExecSingleIdts reads the current row but does not move the cursor.
							// An empty return means its transaction committed.
							string reportInfo = ExecSingleIdts(ref reader, multivalueFields);

							if(reportInfo == "")
							{
								intSuccess = intSuccess + 1;
							}
							else
							{
								intFailure = intFailure + 1;

								if(raiseErrorInfoEvent != null)
								{
									raiseErrorInfoEvent("『" + SfReadKbaseDataReaderValue(reader,this.Source_TitleField) + "』\r\n" + reportInfo);
								}
							}

							if(finishTransOneEvent != null)
							{
								finishTransOneEvent(recordCount, intSuccess, intFailure, SfReadKbaseDataReaderValue(reader, this.Source_TitleField));
							}

						}
						
						// The cursor moves forward after every record, whether it succeeded or
						// failed.
						reader.MoveNext();
					}
					
					reader.Close();
					
					kbase.Close();
				
				}
				
				
				// The summary is raised even when Connect failed, in which case it reports zero
				// records.
				if(finishTransAllEvent != null)
				{
					finishTransAllEvent("本次操作共处理记录" + (intSuccess + intFailure).ToString() + "条，其中成功" + intSuccess + "条，失败" + intFailure + "条，详细错误信息请查看执行日志。");
				}
				
			}
			catch(Exception ex)
			{
				// Any exception escaping the loop stops the whole run. Handlers get the stack
				// trace and message, and the summary says the run was aborted, with no counts.
				if(raiseErrorInfoEvent != null)
				{
					raiseErrorInfoEvent(ex.StackTrace + "\r\n" + ex.Message);
				}
				if(finishTransAllEvent != null)
				{
					finishTransAllEvent("本次操作被异常中止，详细错误信息请查看执行日志。");
				}
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			finally
			{
				// Closes the reader and client on the exception path as well; on the normal path
				// they were already closed above.
				if(reader != null) reader.Close();
				if(kbase != null) kbase.Close();
			}
		}
		
		//导入单条记录
		private string ExecSingleIdts(ref TPI.RecordSet reader, string multivalueFields)
		{
			// Returns "" after a commit, or the exception message after a rollback. ExecIDts
			// counts a non-empty result as a failure.
			string result = "";
			
			// Each record gets its own connection and transaction. Open and ChangeDatabase sit
			// outside the try, so a failure there escapes to ExecIDts and stops the run.
			SqlConnection connection = new SqlConnection(this.Target_ConnectionString);
			connection.Open();
			connection.ChangeDatabase(this.Target_DatabaseCode);
			
			//执行开始
			SqlCommand command = connection.CreateCommand();
			// Every insert and update below runs on this command inside this one transaction, so a
			// metadata row and its file row are committed or rolled back together.
			SqlTransaction transaction = connection.BeginTransaction("SampleTransaction");

			command.Connection = connection;
			command.Transaction = transaction;
			
			// The timeout is 600 seconds per command, which covers inserts that carry large file
			// contents.
			command.CommandTimeout = 600;
				
			try
			{
				
				//插入元数据表
				string sql = "INSERT INTO MDLS_Literature_Metadata(" + this.Target_TitleField.Replace("'","''") + ") VALUES(''); ";
				sql = sql + "SELECT CAST(@@IDENTITY AS int)";
				
				command.CommandText = sql;
				
				SqlDataReader identityReader = command.ExecuteReader();
				identityReader.Read();
				int intMetaSysID = (int)identityReader[0];
				
				identityReader.Close();
				
				DataTable table = new DataTable();
				command.CommandText = "SELECT * FROM [MDLS_Literature_Metadata] WHERE SYSID=" + intMetaSysID;
				
				//文档数据域集
				SqlDataAdapter adapter = new SqlDataAdapter(command);
				// The builder must be attached before adapter.Update so it can generate the UPDATE
				// command from the SELECT. This requires the selected table to return its key
				// column.
				SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
				adapter.Fill(table);
				DataRow row = table.Rows[0];
				
				string fieldValue;
				
				//这个循环里用来将不需要存储过程处理的字段定位并插入到元数据表中
				char[] separator = {' '};
				
				//for a matrix of metadata fields
				foreach (DataRow mappingRow in FieldMapping.Rows)
				{
					// Each field has its own try, so a failing field, such as an unknown target
					// column, is logged and skipped while the record still imports.
					try
					{
						// A source field that cannot be read comes back as "", so it writes an
						// empty value rather than failing.
						fieldValue = SfReadKbaseDataReaderValue(reader, mappingRow["SourceField"].ToString());
						
						// Turns the encoded line-break markers back into carriage return and line
						// feed characters.
						fieldValue = fieldValue.Replace("#xD;", "\r");
						fieldValue = fieldValue.Replace("#xA;", "\n");
						
						//剔除空字符
						fieldValue = fieldValue.Replace("\0", "");

						//特别处理关键词字段
						if(multivalueFields.IndexOf("#" + mappingRow["SourceField"] + "#") >= 0)
						{
							//多值字段的源数据可能会包含一些特殊字符，解决这个问题
							fieldValue = fieldValue.Replace("/", " ");
							// Normalises separators in multivalue fields. Full-width spaces become
							// spaces, and full-width semicolons, both kinds of comma and the
							// enumeration comma become ";". For example, "a,b、c" becomes "a;b;c".
							fieldValue = fieldValue.Replace("　", " ");
							fieldValue = fieldValue.Replace("；", ";");
							fieldValue = fieldValue.Replace("，", ";");
							fieldValue = fieldValue.Replace(",", ";");
							fieldValue = fieldValue.Replace("、", ";");
							
							// Splits on spaces only when no ";" exists after normalising and the
							// trimmed value has an inner space. For example, "data mining web"
							// becomes "data;mining;web", while "a;b c" stays unchanged. A "/" was
							// turned into a space earlier, so "a/b" becomes "a;b".
							if (fieldValue.Trim().IndexOf(" ") > 0 && fieldValue.IndexOf(";") < 0)
							{
								// RemoveEmptyEntries drops the empty pieces left by repeated
								// spaces, so "a  b" becomes "a;b" rather than "a;;b".
								string[] keywords = fieldValue.Split(separator, StringSplitOptions.RemoveEmptyEntries);
								fieldValue = "";
								foreach (string word in keywords)
								{
									if (fieldValue == "")
									{
										fieldValue = word;
									}
									else
									{
										fieldValue = fieldValue + ";" + word;
									}
								}
							}
						}
						
						//在这里才写相应的值远以解决关键词中存在半角的空格的问题
						row[mappingRow["targetField"].ToString()] = fieldValue;
						
					}
					catch(Exception ex)
					{
						//把错误信息Log下来
						ErrorProcessor.sfWriteErrorLog(ex,"");
					}
				}
				
				//控制类字段也要强制写入
				int intSecurityLevel = 0;
				
				// With no security field configured, every record gets level 0.
				if(this.Source_SecurityField != "")
				{
					try
					{
						string strMJ = reader.GetValue(this.Source_SecurityField).ToString();
						// Text that is not recognised maps to 0. A read error is logged and also
						// leaves level 0.
						intSecurityLevel = sfExecGetSecurityLevel(strMJ);
					}
					catch(Exception ex)
					{
						//把错误信息Log下来
						ErrorProcessor.sfWriteErrorLog(ex,"");
					}
				}
				
				// The security level is always written, even when no mapping row targets this
				// column.
				row["SYS_Security_Level"] = intSecurityLevel;
				
				// The value 2 is written only when the option is set; otherwise the column keeps
				// whatever the insert gave it.
				if(this.blnSetRec2Audited)
				{
					row["SYS_Check_State"] = 2;
				}
				
				//插入到文档基础表中
				adapter.Update(table);
				
				int intMetaID = (int)(table.Rows[0]["SYSID"]);
				string strMetaGUID = (string)(table.Rows[0]["SYS_MetaID"]);
				
				//resolve the formatted profile
				string strFilePath = "";
				// Only fetch modes 1 to 4 resolve a file path. Any other mode leaves strFilePath
				// as "", so no file row is written.
				if (this.Source_DataType != VarType.eum_SourceDataType.dtMSACCESS_97_MDB)
				{
					switch (this.Source_objFile_FetchMode)
					{
						case 1:
						case 2:
						case 3:
						case 4:
						{
							//exec resolverFormattedProfile
							strFilePath = ExecResolverFormattedProfile(ref reader, this.Source_objFileProfile);
							break;
						}
					}
				}
				
				//inserting the Full-Content-File to the attachment table
				
				string fileType, md5Value, fileName, fileFormat, fileLink;
				int readOnline, contentType;
				
				// Defaults for the file row. The type is always "T", and size and MD5 stay 0 and
				// "" unless the file content is read in the branch further below.
				fileType = "T";
				md5Value = "";
				int fileSize = 0;
				
				readOnline = 0;
				fileName = "";
				fileFormat = "";
				contentType = 0;
				fileLink = "";
				
				// Modes 3 and 4 store only a link, with no content or MD5. Mode 3 first checks
				// that the path exists locally, while mode 4 skips the check.
				if(this.Source_objFile_FetchMode == 4 || this.Source_objFile_FetchMode == 3)
				{
					//外部链接方式：直接取得文件名（由 “种子” 功能拼接站点和文件夹信息形成）等同于保存到路径
					if(strFilePath != "")
					{
						bool blnFileExist = true;
						
						//当模式为文件链接的时候，进行文件存在性验证
						if(this.Source_objFile_FetchMode == 3)
						{
							blnFileExist = File.Exists(strFilePath);
						}
						
						if(blnFileExist)
						{
							contentType = 1;
							readOnline = 0;
							
							// Backslashes become "/". The format is the text after the last dot
							// and the name is the text after the last "/". For example,
							// "d:\docs\a.pdf" gives format "pdf" and name "a.pdf". A path with no
							// dot makes the whole link the format.
							fileLink = strFilePath.Replace("\\", "/");
							
							fileFormat = fileLink.Substring(fileLink.LastIndexOf(".") + 1);
							
							fileName = fileLink.Substring((fileLink.LastIndexOf("/") + 1));
							
							table = new DataTable();
							
							// The file row is created the same way as the metadata row: insert
							// with MetaID, read the identity, then select it back for the adapter
							// to update.
							sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + intMetaSysID + "); SELECT CAST(@@IDENTITY AS int)";
							
							command.CommandText = sql;
							
							SqlDataReader fileIdReader = command.ExecuteReader();
							
							fileIdReader.Read();
							int intFileSysID = (int)fileIdReader[0];
							
							fileIdReader.Close();
							
							command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + intFileSysID;
							
							//文档数据域集
							adapter.SelectCommand = command;
							
							SqlCommandBuilder fileCommandBuilder = new SqlCommandBuilder(adapter);
							
							adapter.Fill(table);
							
							//文档数据域集
							adapter = new SqlDataAdapter(command);
							fileCommandBuilder = new SqlCommandBuilder(adapter);
							adapter.Fill(table);
							
							row = table.Rows[0];
							
							row["MetaID"] = intMetaSysID;
							row["Type"] = fileType;
							row["Format"] = fileFormat;
							row["SYS_FileName"] = fileName;
							row["SYS_FileSize"] = fileSize;
							row["SYS_MD5"] = md5Value;
							row["SYS_Content_Type"] = contentType;
							row["SYS_FileLink"] = fileLink;
							row["SYS_ReadOnline"] = readOnline;
							
							//插入到全文数据表中
							adapter.Update(table);
						}
						else if(this.blnIgnorePureXml)
						{
							// Err().Raise throws. The catch below rolls back the metadata row too,
							// so the record counts as a failure. Without the option, the record
							// commits with metadata only.
							Microsoft.VisualBasic.Information.Err().Raise(-2147220990, "忽略无对象文件的记录", "记录没有对象文件[" + strFilePath + "]，按用户设置被忽略", null, null);
						}
					}
				}
				else
				{
					if(strFilePath != "")
					{
						//* 文件下载方式：下载文件到本地 参考：保存文件到路径
						//* 直接存储方式：直接读取文件列的二进制代码后，进行存储
						if(this.Source_objFile_FetchMode == 4)
						{
							strFilePath = sfExecDownloadRemoteFile(strFilePath);
						}
						
						if(File.Exists(strFilePath))
						{
							FileInfo fileInfo = new FileInfo(strFilePath);
							// The file size is cast to int and the content is read in full below,
							// so the whole file is held in memory.
							fileSize = (int)fileInfo.Length;
							fileName = fileInfo.Name;
							fileFormat = fileInfo.Extension;
							
							if(fileFormat == "")
							{
								fileFormat = "";
							}
							else
							{
								// The leading dot is removed and the extension upper-cased, so
								// ".pdf" becomes "PDF".
								fileFormat = fileFormat.Replace(".", "").ToUpper();
							}
							
							//获取文件内容并计算MD5
							BinaryReader fileReader = new BinaryReader(new StreamReader(strFilePath).BaseStream);
							
							byte[] fileContent = fileReader.ReadBytes((int)fileInfo.Length);
							fileReader.Close();
							
							MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
							
							byte[] hash = md5.ComputeHash(fileContent);
							// Each byte becomes two lower-case hex digits, with a leading "0"
							// added for single-digit values. This gives a 32-character digest; for
							// example, byte 0x0A becomes "0a". The digest is kept in md5Value and
							// stored in SYS_MD5.
							foreach (byte b in hash)
							{
								if(Conversion.Hex(b).ToString().Length == 1)
								{
									md5Value = md5Value + "0" + Conversion.Hex(b).ToString().ToLower();
								}
								else
								{
									md5Value = md5Value + Conversion.Hex(b).ToString().ToLower();
								}
							}
							
							//md5查重判断
							if(blnCheckRepeatByMD5)
							{
								if(blnCheckRepeatByFileName)
								{
									sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(md5Value) + " AND SYS_FileName=" + StrHelper.sfGetSqlString(fileName);
								}
								else
								{
									sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(md5Value);
								}
								
								command.CommandText = sql;
								
								SqlDataReader duplicateReader = command.ExecuteReader();
								bool blnDuplicate = duplicateReader.Read();
								duplicateReader.Close();
								
								if(blnDuplicate)
								{
									Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "MD5查重", "MD5值(" + md5Value + ")相同的全文文件(" + strFilePath + ")已经存在", null, null);
								}
							}

							// Files of format MLF or NH, compared case-insensitively, are flagged
							// as readable online; all others are not.
							if((fileFormat.ToLower() == "mlf") || (fileFormat.ToLower() == "nh"))
							{
								readOnline = 1;
							}
							else
							{
								readOnline = 0;
							}
							
							//插入到全文数据表中
							table = new DataTable();
							
							sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + intMetaSysID + "); SELECT CAST(@@IDENTITY AS int)";
							
							command.CommandText = sql;
							
							SqlDataReader fileIdReader = command.ExecuteReader();
							
							fileIdReader.Read();
							int intFileSysID = (int)fileIdReader[0];
							
							fileIdReader.Close();
							
							command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + intFileSysID;
							
							//文档数据域集
							adapter.SelectCommand = command;
							
							SqlCommandBuilder fileCommandBuilder = new SqlCommandBuilder(adapter);
							
							adapter.Fill(table);
							
							//文档数据域集
							adapter = new SqlDataAdapter(command);
							fileCommandBuilder = new SqlCommandBuilder(adapter);
							adapter.Fill(table);
							
							row = table.Rows[0];
							
							row["MetaID"] = intMetaSysID;
							row["Type"] = fileType;
							row["Format"] = fileFormat;
							row["SYS_FileName"] = fileName;
							row["SYS_FileSize"] = fileSize;
							row["SYS_MD5"] = md5Value;
							row["SYS_ReadOnline"] = readOnline;
							// Unlike the link branch, the full file bytes are stored in the row,
							// together with the MD5 computed above.
							row["SYS_FileContent"] = fileContent;
							
							//插入到全文数据表中
							adapter.Update(table);
							
							
						}
						else
						{
							// A resolved path whose file is missing fails the record only when
							// blnIgnorePureXml is set; otherwise the metadata row still commits.
							if(this.blnIgnorePureXml)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220990, "忽略无对象文件的记录", "记录没有对象文件[" + strFilePath + "]，按用户设置被忽略", null, null);
							}
						}
					}
				}
				
				//提交事务
				transaction.Commit();
			}
			catch(Exception ex)
			{
				//执行失败
				transaction.Rollback();
				
				// The message becomes the failure text that ExecIDts shows after the record's
				// title.
				result = ex.Message;
				
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}

			// The connection is closed on both the success and the rollback path.
			connection.Close();
			
			return result;
		}
		
		private string sfExecDownloadRemoteFile(string remoteFileName)
		{
			return "";
		}


		//根据密级字符串返回密级标示ID
		private int sfExecGetSecurityLevel(string stringMJ)
		{
			// The input is lower-cased and then matched to a level from 0 to 4. For example, "MM"
			// becomes "mm" and gives 2. Empty or unknown text gives 0.
			int result = 0;
			
			switch (stringMJ.ToLower())
			{
				case "":
				case "公开":
				case "gk":
					result = 0;
					break;
				case "内部":
				case "军内":
				case "nb":
					result = 1;
					break;
				case "秘密":
				case "mm":
					result = 2;
					break;
				case "机密":
				case "jm":
					result = 3;
					break;
				case "绝密":
				case "juem":
					result = 4;
					break;
				default :
					result = 0;
					break;
			}
			
			return result;
		}
		
		/// <summary>
		/// 读取数据流中特定文档库字段的值
		/// </summary>
		/// <param name="reader">已打开的DataReader</param>
		/// <param name="fieldName">字段名</param>
		/// <returns>字段值</returns>
		public string SfReadKbaseDataReaderValue(TPI.RecordSet reader, string fieldName)
		{
			// Any exception from GetValue, such as an unknown field name, returns "". Callers
			// therefore cannot tell a missing field from an empty one.
			try
			{
				return reader.GetValue(fieldName);
			}
			catch
			{
				return "";
			}
		}

		//解析Kbase格式化字符串
		public string ExecResolverFormattedProfile(ref TPI.RecordSet reader, string formattedProfile)
		{
			// Parts are joined with "+". Each part is a quoted literal, {field}, left({f},n),
			// right({f},n), mid({f},s) or mid({f},s,n). For example, "\"D:/f/\"+{ID}+\".pdf\""
			// with ID 12 resolves to "D:/f/12.pdf". On error the result is "".
			string result = "";
			
			try
			{
				//首先替换掉中文的  +  为英文的 +
				formattedProfile = formattedProfile.Replace("＋", "+");

				//开始解析
				string[] parts = formattedProfile.Split('+');
				
				string fieldName = "";
				
				string part = "";
				string resolvedPath = "";
				
				int startIndex = -1, endIndex = -1;
				int firstComma = -1;
				
				int i, intLength;
				
				for(i = parts.GetLowerBound(0); i <= parts.GetUpperBound(0); i++)
				{
					// An empty part, as in "a++b" or with a trailing "+", raises an error and
					// stops the parse.
					part = (parts[i]).Trim();
					
					if(part == "")
					{
						Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + formattedProfile, null, null);
					}
					
					//处理左截取函数
					//示例：left({文档类型代},2)
					{
						//解析LEFT截取函数
						if(part.IndexOf("left(") + 1 == 1)
						{
							//具体格式化字符串分析
							
							//得到指标KEY
							startIndex = part.IndexOf("{");
							endIndex = part.IndexOf("}");
							
							//括号括反了
							if(startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part, null, null);
							}

							fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);

							//得到函数参数
							startIndex = part.IndexOf(",");
							endIndex = part.IndexOf(")");

							//括号括反了
							if(startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part, null, null);
							}

							//得到KEY
							intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
							if(intLength <= 0)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "LEFT函数参数错误：" + intLength, null, null);
							}

							// An empty source value aborts the parse: the profile yields "", or the
							// record fails when records without a file are ignored.
							if(SfReadKbaseDataReaderValue(reader, fieldName) == "")
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "字段值为空：" + fieldName, null, null);
							}
							
							
							// The part is replaced by the result. The right, mid, brace and quote
							// checks below then run on the field's value, so a value that starts
							// with "{" or a quote is processed again.
							part = Strings.Left(SfReadKbaseDataReaderValue(reader, fieldName), intLength);
						}
					}
					
					
					//处理右截取函数
					//示例：right({文档类型代},2)
					{
						//解析RIGHT截取函数
						if(part.IndexOf("right(") + 1 == 1)
						{
							//具体格式化字符串分析
							
							//得到指标KEY
							startIndex = part.IndexOf("{");
							// right() is parsed in the same way as left(). For example,
							// right({CODE},3) with CODE "AB123" gives "123".
							endIndex = part.IndexOf("}");
							
							//括号括反了
							if(startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part, null, null);
							}
							
							fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);
							
							//得到函数参数
							startIndex = part.IndexOf(",");
							endIndex = part.IndexOf(")");

							//括号括反了
							if(startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part, null, null);
							}
							

							//得到KEY
							intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
							if(intLength <= 0)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "RIGHT函数参数错误：" + intLength, null, null);
							}
							
							if(SfReadKbaseDataReaderValue(reader, fieldName) == "")
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "字段值为空：" + fieldName, null, null);
							}
							
							
							part = Strings.Right(SfReadKbaseDataReaderValue(reader, fieldName), intLength);
							
						}
					}
					
					//处理中间截取函数
					//示例：mid({文档类型代},1,3)
					{
						//解析MID截取函数
						if(part.IndexOf("mid(") + 1 == 1)
						{
							//具体格式化字符串分析
							
							//得到指标KEY
							startIndex = part.IndexOf("{");
							endIndex = part.IndexOf("}");
							
							//括号括反了
							if(startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part, null, null);
							}
							
							fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);

							if(SfReadKbaseDataReaderValue(reader, fieldName) == "")
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "字段值为空：" + fieldName, null, null);
							}

							
							//得到函数参数
							startIndex = part.LastIndexOf(",");
							endIndex = part.LastIndexOf(")");
							
							//括号括反了
							if(startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part, null, null);
							}
							
							//搜索第一个逗号
							firstComma = part.IndexOf(",");
							// Two commas select the three-argument form. For example,
							// mid({CODE},2,3) with CODE "AB123" gives "B12", because Strings.Mid
							// counts from 1. With one comma, mid({CODE},3) gives "123".
							if(startIndex > firstComma)
							{
								//长度
								intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
								
								//开始位置
								startIndex = part.IndexOf(",");
								endIndex = part.LastIndexOf(",");
								
								startIndex = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

								// A start of 0 or less, or a negative length, raises an error. A
								// length of 0 is allowed and gives "".
								if(startIndex <= 0 || intLength < 0)
								{
									Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "ID函数参数错误" + intLength, null, null);
								}
								
								part = Strings.Mid(SfReadKbaseDataReaderValue(reader, fieldName), startIndex, intLength);
							}
							else
							{
								//开始位置
								startIndex = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
								
								part = Strings.Mid(SfReadKbaseDataReaderValue(reader, fieldName), startIndex);
							}
						}
					}
					
					//从原资料库中装载域值
					{
						// A part starting with "{" has all braces removed and is read as a field
						// name. Unlike the functions above, an empty or missing value is not
						// treated as an error.
						if(part.IndexOf("{") + 1 == 1)
						{
							//去掉大括号
							part = part.Replace("{", "");
							part = part.Replace("}", "");
							
							part = SfReadKbaseDataReaderValue(reader, part);
						}
					}
						
					//去掉双引号
					if(part.IndexOf("\"") + 1 == 1)
					{
						part = part.Replace("\"", "");
					}
					
					//加进去
					resolvedPath = resolvedPath + part;
				}
				
				result = resolvedPath;
			}
			catch(Exception ex)
			{
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
				// 忽略无对象文件的记录时，解析失败的记录不导入
				if(this.blnIgnorePureXml) throw;
			}
			
			return result;
		}

        /// <summary>
        /// Members have implicit values 0 to 16 in this order, and GetFieldInfo casts catalog
        /// numbers directly to them. Reordering or inserting members changes how every field type
        /// maps.
        /// </summary>
        public enum KbaseDatatType
        {
            i_CHAR,
            i_VCHAR,
            i_MVCHAR,
            i_INTEGER,
            i_DATE,
            i_TIME,
            i_NUM,
            i_STRING,
            i_TEXT,
            i_SOB,
            i_LOB,
            i_AUTO,
            i_STRCHAR,
            i_TEXTCHAR,
            i_LTEXT,
            i_MTEXT,
            i_MTEXTCHAR
        }
		
		//记录Dispatcher的状态
		public int pID;
		
		//index variables
		//建立索引需要的属性
		public Lingo.DistributedServer lingoServer;
		/// <summary>
		/// Its field list sets the column layout of each index record and the virtual-field name
		/// lookup.
		/// </summary>
		public CoreEx.Entity.TableInfo lingoTable;
		/// <summary>
		/// Keys are source field names. Entries with a non-blank VirtualField are copied into the
		/// index column of that name.
		/// </summary>
		public Dictionary<string, LingoFieldInfo> fieldDictionary;
		
		//统计记录索引的总数
		//跟踪自从程序启动以来索引的总记录数，但不是总的属性
		public int intTotal;
		
		/// <summary>
		/// A WHERE fragment such as "ID&gt;123". ExecIndexData starts after it and moves it forward
		/// after each record.
		/// </summary>
		public string lastIndexInfo;
		
		public delegate void raiseErrorInfoEventHandler(string strErrorInfo);
		public delegate void finishTransOneEventHandler(int intTotal, int intSuccess, int intFailure, string strRecTitle);
		public delegate void finishTransAllEventHandler(string reportInfo);
		
		public delegate void beginIndexEventEventHandler();
		public event beginIndexEventEventHandler beginIndexEvent;
		public delegate void updateIndexEventEventHandler(int intTotal, int intSuccess, int intFailure);
		public event updateIndexEventEventHandler updateIndexEvent;
		public delegate void endIndexEventEventHandler(string reportInfo, string lastIndexInfo);
		public event endIndexEventEventHandler endIndexEvent;
		
		//execute index the data
		public void ExecIndexData()
		{
			try
			{
				if(beginIndexEvent != null)
				{
					beginIndexEvent();
				}
				
				if(this.ValidConnection() == "")
				{
					// One compute unit is used for every record in this run and for the final
					// Compact.
					DistributedFramework.IComputeUnit lingDisp = this.lingoServer.GetDistributedServer();
					
					//每次索引一条记录，字段为索引表的全部字段
					DistributedFramework.Records lingRs = new DistributedFramework.Records();
					// Column names come from lingoTable in order, and vFieldDictionary maps each
					// name to its position. A repeated field name makes Add throw, and the run
					// ends through the catch.
					string[] fieldNames = new string[this.lingoTable.Fields.Count];
					Dictionary<string, int> vFieldDictionary = new Dictionary<string, int>();
					for(int i = 0; i <= this.lingoTable.Fields.Count - 1; i++)
					{
						fieldNames[i] = this.lingoTable.Fields[i].Name;
						vFieldDictionary.Add(this.lingoTable.Fields[i].Name, i);
					}
					lingRs.FieldNames = fieldNames;
					// A single-row Records object is reused for every record; ExecIndexSingleData
					// clears it before filling it.
					lingRs.Values = new string[][] { new string[this.lingoTable.Fields.Count] };
					
					int intSuccess = 0;
					int intFailure = 0;
					int intErrorCount = 0;
					
					TPI.Client kbase = new TPI.Client();
					if(kbase.Connect(this.Source_HostDsnService, 4567, this.Source_Account, this.Source_Password))
					{
						//从上次索引的位置开始，按ID顺序读取，最后读到的ID即为下次索引的起点
						TPI.RecordSet reader = kbase.OpenRecordSet("SELECT * FROM " + this.Source_RecordSet + " WHERE " + this.lastIndexInfo + " ORDER BY " + this.Source_IdField);
						reader.MoveFirst();
						// Stops after 10 consecutive failures. A success resets the counter, so
						// nine failures followed by one success start the count again.
						while(intErrorCount < 10 && !(reader.IsEOF()))
						{
							string reportInfo = ExecIndexSingleData(lingDisp, lingRs, reader, vFieldDictionary, this.lingoTable.Name);
							if(reportInfo != "")
							{
								if(raiseErrorInfoEvent != null)
								{
									raiseErrorInfoEvent(reportInfo);
								}
								intFailure = intFailure + 1;
								intErrorCount = intErrorCount + 1;
								// On the tenth consecutive error this end event fires. After the
								// loop, Compact runs and the summary end event fires again, so
								// handlers receive two end events.
								if(intErrorCount == 10 && endIndexEvent != null)
								{
									endIndexEvent("检测到连续错误，索引操作被自动终止。", this.lastIndexInfo);
								}
							}
							else
							{
								intSuccess = intSuccess + 1;
								intErrorCount = 0;
							}
							
							if(updateIndexEvent != null)
							{
								updateIndexEvent(this.intTotal, intSuccess, intFailure);
							}
							// Advanced after every record, whether it succeeded or failed. A
							// failed record is therefore not read again on the next run.
							this.lastIndexInfo = this.Source_IdField + ">" + SfReadKbaseDataReaderValue(reader, this.Source_IdField);
							reader.MoveNext();
						}
						reader.Close();
						kbase.Close();
					}
					
					//压缩索引
					lingDisp.Compact(this.lingoTable.Name);
					if(endIndexEvent != null)
					{
						endIndexEvent("共索引数据" + this.intTotal + "条，成功" + intSuccess + "条，失败" + intFailure + "条。", this.lastIndexInfo);
					}
				}
				else if(endIndexEvent != null)
				{
					endIndexEvent("连接数据源失败，索引操作无法进行。", this.lastIndexInfo);
				}
			}
			catch(Exception ex)
			{
				if(raiseErrorInfoEvent != null)
				{
					raiseErrorInfoEvent(ex.Message);
				}
				if(endIndexEvent != null)
				{
					endIndexEvent("执行异常，错误描述：" + ex.Message, this.lastIndexInfo);
				}
			}
		}
		
		//定位数据到待判索引数据
		public int ExecCalcUnIndex(string lastIndexInfo)
		{
			// Counts the records matching the given WHERE fragment, not the lastIndexInfo field.
			// It returns 0 on a connection failure or error as well as when nothing matches.
			int result = 0;
			
			try
			{
				//远程资料库更新
				if(this.ValidConnection() == "")
				{
					TPI.Client kbase = new TPI.Client();
					if(kbase.Connect(this.Source_HostDsnService, 4567, this.Source_Account, this.Source_Password))
					{
						TPI.RecordSet reader = kbase.OpenRecordSet("SELECT * FROM " + this.Source_RecordSet + " WHERE " + lastIndexInfo);
						result = reader.GetCount();
						reader.Close();
						kbase.Close();
					}
				}
			}
			catch(Exception ex)
			{
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}
			
			return result;
		}
		
		//索引数据：虚拟字段相同的源字段值以空格连接
		private string ExecIndexSingleData(DistributedFramework.IComputeUnit dispatcher, DistributedFramework.Records lingRs, TPI.RecordSet reader, Dictionary<string, int> vFieldDictionary, string vTableName)
		{
			// Fills the shared single row and indexes it. Column 0 holds pID, and the other
			// columns are cleared and then filled from mapped source fields. It returns "" or the
			// exception message.
			string result = "";
			
			try
			{
				for(int i = 1; i <= lingRs.Values[0].Length - 1; i++)
				{
					lingRs.Values[0][i] = "";
				}
				lingRs.Values[0][0] = this.pID.ToString();
				foreach(KeyValuePair<string, LingoFieldInfo> fieldKeyValue in this.fieldDictionary)
				{
					if(fieldKeyValue.Value.VirtualField.Trim() != "")
					{
						// A VirtualField that is not one of lingoTable's fields throws
						// KeyNotFoundException, which is returned as the failure text.
						int icolIndex = vFieldDictionary[fieldKeyValue.Value.VirtualField];
						// Trims the value and removes every "&" and "#". Values sharing a virtual
						// field are joined with spaces; for example, "A&B" and "C" give "AB C".
						string value = System.Text.RegularExpressions.Regex.Replace(SfReadKbaseDataReaderValue(reader, fieldKeyValue.Key).Trim(), "[&#]", "");
						lingRs.Values[0][icolIndex] = lingRs.Values[0][icolIndex] == "" ? value : lingRs.Values[0][icolIndex] + " " + value;
					}
				}
				// One Index call is made per source record, using the table name passed in by
				// ExecIndexData.
				dispatcher.Index(vTableName, lingRs);
			}
			catch(Exception ex)
			{
				result = ex.Message;
			}
			
			return result;
		}
	}

}
