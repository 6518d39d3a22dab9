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
	public class IdtsKbase: DataBridge
	{
		private raiseErrorInfoEventHandler raiseErrorInfoEvent;
		private finishTransOneEventHandler finishTransOneEvent;
		private finishTransAllEventHandler finishTransAllEvent;
		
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
		
		private string l_ViewTable = "";
		
		public IdtsKbase(DataBridge objIdts)
		{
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
			string result = "";
			
			try
			{
				TPI.Client kbase = new TPI.Client();

				// Every connection in this class uses the same port, 4567.
				if(kbase.Connect(this.Source_HostDsnService,4567,this.Source_Account,this.Source_Password))
				{
					kbase.Close();
				}
				else
				{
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

					TPI.RecordSet reader = kbase.OpenRecordSet(sql);
					
					string tmpStr;
					reader.MoveFirst();
					while (!reader.IsEOF())
					{
						tmpStr = reader.GetValue(0);
						// Hides system tables: names starting with "SYS_", names containing "_CLS"
						// or "_SYS_", and the one named table.
						if(tmpStr is object && tmpStr.StartsWith("SYS_") == false)
						{
							if(tmpStr.IndexOf("_CLS") == -1 && tmpStr.IndexOf("_SYS_") == -1)
							{
								if(tmpStr.Trim() != "章节信息数据库")
								{
									list.Add(tmpStr, tmpStr, null, null);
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
			Collection result = null;
			
			try
			{
				Collection list = new Collection();
				TPI.Client kbase = new TPI.Client();

				if(kbase.Connect(this.Source_HostDsnService,4567,this.Source_Account,this.Source_Password))
				{
					//在源库里面执行Select语句
					string sql;
					
					if(this.Source_QueryExp == "")
					{
						sql = "SELECT * FROM " + this.Source_RecordSet + " WHERE ";
					}
					else
					{
						sql = this.Source_QueryExp;
					}

					TPI.RecordSet reader = kbase.OpenRecordSet(sql);
					
					// Resolves the real table name behind a custom query so the field catalogue
					// can be looked up.
					string strTable = reader.GetRecordTableName();
					
					reader.Close();
					
					sql = "select * from HOTSTAR_SYS_FIELD where TABLE_NAME=" + strTable;

					reader = kbase.OpenRecordSet(sql);
					
					int i = 0;
					
					reader.MoveFirst();
					while (!reader.IsEOF())
					{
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
			LingoFieldInfo result = null;
			
			try
			{
				LingoFieldInfo fieldInfo = new LingoFieldInfo();
				
				TPI.Client kbase = new TPI.Client();
				
				if(kbase.Connect(this.Source_HostDsnService,4567,this.Source_Account,this.Source_Password))
				{
					
					GetFieldList();
					
					string sql;
					
					if(this.l_ViewTable != "")
					{
						sql = "select * from HOTSTAR_SYS_FIELD where TABLE_NAME=" + this.l_ViewTable;
					}
					else
					{
						sql = "select * from HOTSTAR_SYS_FIELD where TABLE_NAME=" + this.Source_RecordSet;
					}

					sql = sql + " AND COLUMN_NAME=" + fldName;
					TPI.RecordSet reader = kbase.OpenRecordSet(sql);

					reader.MoveFirst();
					if(!(reader.IsEOF()))
					{
						fieldInfo.Length = int.Parse(reader.GetValue("COLUMN_SIZE"));
						
						int KbaseFID = int.Parse(reader.GetValue("FIELD_TYPE"));
						
						// The enum's order must match the server's FIELD_TYPE codes, because the
						// cast depends on it.
						switch ((KbaseDatatType)KbaseFID)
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
						
						// Overwrites Source_RecordSet with the resolved table name so GetFieldList
						// reads that table's fields.
						this.Source_RecordSet = reader.GetRecordTableName();
						
						Collection columnInfo = GetFieldList();
						
						//把源数据的指定记录集插入到datatable0里
						int i = 0;
						
						DataTable table = new DataTable();
						
						int j;
						// Collection indexes start at 1, but DataRow columns start at 0, so the
						// two loops are offset by one.
						for(j = 1; j <= columnInfo.Count; j++)
						{
							table.Columns.Add(new DataColumn(columnInfo[j].ToString(), System.Type.GetType("System.String")));
						}
						
						//表数据
						string fieldValue = "";
						
						reader.MoveFirst();
						while(!reader.IsEOF())
						{
							DataRow row = table.NewRow();
							
							for(int myJ = 0; myJ <= columnInfo.Count - 1; myJ++)
							{
								fieldValue = reader.GetValue(myJ);
								
								if(fieldValue == null)
								{
									fieldValue = "";
								}
								else
								{
									// Values over 100 characters are cut to their first 100
									// characters plus "...", for preview only.
									if(fieldValue.Length > 100)
									{
										fieldValue = fieldValue.Substring(0, 100) + "...";
									}
								}
								
								row[myJ] = fieldValue;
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
			TPI.Client kbase = null;
			TPI.RecordSet reader = null;
			try
			{
				DataView mappingView = new DataView(this.FieldMapping);

				//取到所有目标库中的多值字段
				//Kbase中的多值字段需要分号标识而不是通常的滑线标识，所以特别处理
				string sql = "SELECT Field FROM [" + this.Target_DatabaseCode.Replace("'", "''").Replace("]", "]]") + "].[dbo].[MDLS_Database_Structure] ";
				// DataType=2 selects the target's multi-value fields. They are translated back to
				// the source field names through FieldMapping.
				sql = sql + "WHERE DataType=2 AND (Lang='' OR Lang='汉语')";

				SqlDataReader structureReader = SqlHelper.ExecuteReader(Target_ConnectionString, CommandType.Text, sql);
				// Starts with '#' so every name ends up enclosed, as in "#F1#F2#", which makes the
				// lookup in ExecSingleIdts exact.
				string multivalueFields = "#";
				while(structureReader.Read())
				{
					mappingView.RowFilter = "TargetField=" + StrHelper.sfGetSqlString(structureReader[0].ToString());

					if(mappingView.Count > 0)
					{
						multivalueFields = multivalueFields + mappingView[0]["SourceField"] + "#";
					}
				}
				structureReader.Close();

				//总数
				int intTotal = 0;
				//成功
				int intSuccess = 0;
				//失败
				int intFailure = 0;

				kbase = new TPI.Client();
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
					intTotal = reader.GetCount();
					reader.MoveFirst();
					while(!(reader.IsEOF()))
					{
						//检查必需的标题字段不能为空
						if(SfReadKbaseDataReaderValue(reader, this.Source_TitleField) == "")
						{
							intFailure = intFailure + 1;

							if(raiseErrorInfoEvent != null)
							{
								// The record's position is computed from the running counts, so it
								// is 1-based.
								raiseErrorInfoEvent("第" + (intSuccess + intFailure).ToString() + "条记录没有标题，程序拒绝导入！");
							}
						}
						else
						{
							string strErrInfo = ExecSingleIdts(ref reader, multivalueFields);

							if(strErrInfo == "")
							{
								intSuccess = intSuccess + 1;
							}
							else
							{
								intFailure = intFailure + 1;

								if(raiseErrorInfoEvent != null)
								{
									raiseErrorInfoEvent("『" + SfReadKbaseDataReaderValue(reader,this.Source_TitleField) + "』\r\n" + strErrInfo);
								}
							}

							if(finishTransOneEvent != null)
							{
								finishTransOneEvent(intTotal, intSuccess, intFailure, SfReadKbaseDataReaderValue(reader, this.Source_TitleField));
							}

						}
						
						reader.MoveNext();
					}
					
					reader.Close();
					
					kbase.Close();
				
				}
				
				
				if(finishTransAllEvent != null)
				{
					finishTransAllEvent("本次操作共处理记录" + (intSuccess + intFailure).ToString() + "条，其中成功" + intSuccess + "条，失败" + intFailure + "条，详细错误信息请查看执行日志。");
				}
				
			}
			catch(Exception ex)
			{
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
				if(reader != null) reader.Close();
				if(kbase != null) kbase.Close();
			}
		}
		
		//导入单条记录
		private string ExecSingleIdts(ref TPI.RecordSet reader, string multivalueFields)
		{
			// Runs one source record inside its own transaction. A metadata row and any file row
			// are committed together, or both are rolled back. Returns "" on success, otherwise
			// the exception message.
			string result = "";
			
			SqlConnection connection = new SqlConnection(this.Target_ConnectionString);
			connection.Open();
			connection.ChangeDatabase(this.Target_DatabaseCode);
			
			//执行开始
			SqlCommand command = connection.CreateCommand();
			SqlTransaction transaction = connection.BeginTransaction("SampleTransaction");

			command.Connection = connection;
			command.Transaction = transaction;
			
			command.CommandTimeout = 600;
				
			try
			{
				
				//插入元数据表
				string sql = "INSERT INTO MDLS_Literature_Metadata(" + this.Target_TitleField.Replace("'","''") + ") VALUES(''); ";
				// Issued in the same batch so the reader's first column is the new identity value.
				sql = sql + "SELECT CAST(@@IDENTITY AS int)";
				
				command.CommandText = sql;
				
				SqlDataReader identityReader = command.ExecuteReader();
				identityReader.Read();
				int p_SYSID = (int)identityReader[0];
				
				identityReader.Close();
				
				DataTable table = new DataTable();
				// Reloads the placeholder row so SqlCommandBuilder can derive an UPDATE for the
				// mapped columns.
				command.CommandText = "SELECT * FROM [MDLS_Literature_Metadata] WHERE SYSID=" + p_SYSID;
				
				//文档数据域集
				SqlDataAdapter adapter = new SqlDataAdapter(command);
				// The builder generates the update command from the SELECT set above. The builder
				// and the adapter must both exist before Update is called.
				SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
				adapter.Fill(table);
				DataRow row = table.Rows[0];
				
				string sourceValue;
				
				//这个循环里用来将不需要存储过程处理的字段定位并插入到元数据表中
				char[] space = {' '};
				
				//for a matrix of metadata fields
				foreach (DataRow rowX in FieldMapping.Rows)
				{
					try
					{
						// A source field that cannot be read comes back as "", so an unmapped or
						// missing field blanks the target column instead of failing the record.
						sourceValue = SfReadKbaseDataReaderValue(reader, rowX["SourceField"].ToString());
						
						sourceValue = sourceValue.Replace("#xD;", "\r");
						sourceValue = sourceValue.Replace("#xA;", "\n");
						
						//剔除空字符
						sourceValue = sourceValue.Replace("\0", "");

						//特别处理关键词字段
						if(multivalueFields.IndexOf("#" + rowX["SourceField"] + "#") >= 0)
						{
							//多值字段的源数据可能会包含一些特殊字符，解决这个问题
							sourceValue = sourceValue.Replace("/", " ");
							sourceValue = sourceValue.Replace("　", " ");
							sourceValue = sourceValue.Replace("；", ";");
							sourceValue = sourceValue.Replace("，", ";");
							sourceValue = sourceValue.Replace(",", ";");
							sourceValue = sourceValue.Replace("、", ";");
							
							// Space-only lists are split only when no ';' is present, so "a b  c"
							// becomes "a;b;c" while "a b;c" keeps its inner space. A leading space
							// alone does not count, because of the Trim and the "> 0" test.
							if (sourceValue.Trim().IndexOf(" ") > 0 && sourceValue.IndexOf(";") < 0)
							{
								string[] arrMutilItem = sourceValue.Split(space, StringSplitOptions.RemoveEmptyEntries);
								sourceValue = "";
								foreach (string itemPart in arrMutilItem)
								{
									if (sourceValue == "")
									{
										sourceValue = itemPart;
									}
									else
									{
										sourceValue = sourceValue + ";" + itemPart;
									}
								}
							}
						}
						
						//在这里才写相应的值远以解决关键词中存在半角的空格的问题
						row[rowX["targetField"].ToString()] = sourceValue;
						
					}
					catch(Exception ex)
					{
						//把错误信息Log下来
						ErrorProcessor.sfWriteErrorLog(ex,"");
					}
				}
				
				//控制类字段也要强制写入
				int lastSC = 0;
				
				// With no security field configured, or when reading it fails, the record is
				// stored at level 0.
				if(this.Source_SecurityField != "")
				{
					try
					{
						string SecurityNumber = reader.GetValue(this.Source_SecurityField).ToString();
						lastSC = sfExecGetSecurityLevel(SecurityNumber);
					}
					catch(Exception ex)
					{
						//把错误信息Log下来
						ErrorProcessor.sfWriteErrorLog(ex,"");
					}
				}
				
				row["SYS_Security_Level"] = lastSC;
				
				if(this.blnSetRec2Audited)
				{
					row["SYS_Check_State"] = 2;
				}
				
				//插入到文档基础表中
				adapter.Update(table);
				
				// After Update the row carries the server-side values, including SYS_MetaID. Those
				// values are read back here.
				int lastSysID = (int)(table.Rows[0]["SYSID"]);
				string lastMetaID = (string)(table.Rows[0]["SYS_MetaID"]);
				
				//resolve the formatted profile
				string formattedProfile = "";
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
							formattedProfile = ExecResolverFormattedProfile(ref reader, this.Source_objFileProfile);
							break;
						}
					}
				}
				
				//inserting the Full-Content-File to the attachment table
				
				string fileInfo, fileSize, fileName, fileExt, fileLink;
				int iReadOnline, fileStateCode;
				
				fileInfo = "T";
				fileSize = "";
				int fileSpaceSize = 0;
				
				iReadOnline = 0;
				fileName = "";
				fileExt = "";
				fileStateCode = 0;
				fileLink = "";
				
				// Modes 3 and 4 store only a link. Mode 3 also requires that the path exists on
				// disk. Modes 1 and 2 store the file bytes below.
				if(this.Source_objFile_FetchMode == 4 || this.Source_objFile_FetchMode == 3)
				{
					//外部链接方式：直接取得文件名（由 “种子” 功能拼接站点和文件夹信息形成）等同于保存到路径
					if(formattedProfile != "")
					{
						bool isExists = true;
						
						//当模式为文件链接的时候，进行文件存在性验证
						if(this.Source_objFile_FetchMode == 3)
						{
							isExists = File.Exists(formattedProfile);
						}
						
						if(isExists)
						{
							fileStateCode = 1;
							iReadOnline = 0;
							
							fileLink = formattedProfile.Replace("\\", "/");
							
							// With no '.' in the link, LastIndexOf gives -1, so the extension
							// becomes the whole link.
							fileExt = fileLink.Substring(fileLink.LastIndexOf(".") + 1);
							
							fileName = fileLink.Substring((fileLink.LastIndexOf("/") + 1));
							
							table = new DataTable();
							
							sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + p_SYSID + "); SELECT CAST(@@IDENTITY AS int)";
							
							command.CommandText = sql;
							
							SqlDataReader fileIdReader = command.ExecuteReader();
							
							fileIdReader.Read();
							int linkID = (int)fileIdReader[0];
							
							fileIdReader.Close();
							
							command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + linkID;
							
							//文档数据域集
							adapter.SelectCommand = command;
							
							SqlCommandBuilder fileCommandBuilder = new SqlCommandBuilder(adapter);
							
							adapter.Fill(table);
							
							//文档数据域集
							adapter = new SqlDataAdapter(command);
							fileCommandBuilder = new SqlCommandBuilder(adapter);
							adapter.Fill(table);
							
							row = table.Rows[0];
							
							row["MetaID"] = p_SYSID;
							row["Type"] = fileInfo;
							row["Format"] = fileExt;
							row["SYS_FileName"] = fileName;
							row["SYS_FileSize"] = fileSpaceSize;
							row["SYS_MD5"] = fileSize;
							row["SYS_Content_Type"] = fileStateCode;
							row["SYS_FileLink"] = fileLink;
							row["SYS_ReadOnline"] = iReadOnline;
							
							//插入到全文数据表中
							adapter.Update(table);
						}
						else if(this.blnIgnorePureXml)
						{
							// Err().Raise throws, so the catch below rolls back the metadata row
							// as well. An ignored record therefore leaves nothing behind.
							Microsoft.VisualBasic.Information.Err().Raise(-2147220990, "忽略无对象文件的记录", "记录没有对象文件[" + formattedProfile + "]，按用户设置被忽略", null, null);
						}
					}
				}
				else
				{
					if(formattedProfile != "")
					{
						//* 文件下载方式：下载文件到本地 参考：保存文件到路径
						//* 直接存储方式：直接读取文件列的二进制代码后，进行存储
						if(this.Source_objFile_FetchMode == 4)
						{
							formattedProfile = sfExecDownloadRemoteFile(formattedProfile);
						}
						
						if(File.Exists(formattedProfile))
						{
							FileInfo fileInit = new FileInfo(formattedProfile);
							fileSpaceSize = (int)fileInit.Length;
							fileName = fileInit.Name;
							fileExt = fileInit.Extension;
							
							if(fileExt == "")
							{
								fileExt = "";
							}
							else
							{
								fileExt = fileExt.Replace(".", "").ToUpper();
							}
							
							//获取文件内容并计算MD5
							BinaryReader fileStrm = new BinaryReader(new StreamReader(formattedProfile).BaseStream);
							
							byte[] myBuf = fileStrm.ReadBytes((int)fileInit.Length);
							fileStrm.Close();
							
							MD5CryptoServiceProvider myMD5 = new MD5CryptoServiceProvider();
							
							byte[] strResultMD5 = myMD5.ComputeHash(myBuf);
							// Each byte becomes two lower-case hex digits, with a leading "0"
							// added for single-digit values. This gives a 32-character digest; for
							// example, byte 0x0A becomes "0a". The digest is kept in fileSize and
							// stored in SYS_MD5.
							foreach (byte tmpBuf in strResultMD5)
							{
								if(Conversion.Hex(tmpBuf).ToString().Length == 1)
								{
									fileSize = fileSize + "0" + Conversion.Hex(tmpBuf).ToString().ToLower();
								}
								else
								{
									fileSize = fileSize + Conversion.Hex(tmpBuf).ToString().ToLower();
								}
							}
							
							//md5查重判断
							if(blnCheckRepeatByMD5)
							{
								if(blnCheckRepeatByFileName)
								{
									sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(fileSize) + " AND SYS_FileName=" + StrHelper.sfGetSqlString(fileName);
								}
								else
								{
									sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(fileSize);
								}
								
								command.CommandText = sql;
								
								SqlDataReader duplicateReader = command.ExecuteReader();
								bool tmpBln = duplicateReader.Read();
								duplicateReader.Close();
								
								if(tmpBln)
								{
									Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "MD5查重", "MD5值(" + fileSize + ")相同的全文文件(" + formattedProfile + ")已经存在", null, null);
								}
							}

							// Only the .mlf and .nh extensions are flagged for online reading. The
							// comparison ignores case.
							if((fileExt.ToLower() == "mlf") || (fileExt.ToLower() == "nh"))
							{
								iReadOnline = 1;
							}
							else
							{
								iReadOnline = 0;
							}
							
							//插入到全文数据表中
							table = new DataTable();
							
							sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + p_SYSID + "); SELECT CAST(@@IDENTITY AS int)";
							
							command.CommandText = sql;
							
							SqlDataReader fileIdReader = command.ExecuteReader();
							
							fileIdReader.Read();
							int myID = (int)fileIdReader[0];
							
							fileIdReader.Close();
							
							command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + myID;
							
							//文档数据域集
							adapter.SelectCommand = command;
							
							SqlCommandBuilder fileCommandBuilder = new SqlCommandBuilder(adapter);
							
							adapter.Fill(table);
							
							//文档数据域集
							adapter = new SqlDataAdapter(command);
							fileCommandBuilder = new SqlCommandBuilder(adapter);
							adapter.Fill(table);
							
							row = table.Rows[0];
							
							row["MetaID"] = p_SYSID;
							row["Type"] = fileInfo;
							row["Format"] = fileExt;
							row["SYS_FileName"] = fileName;
							row["SYS_FileSize"] = fileSpaceSize;
							row["SYS_MD5"] = fileSize;
							row["SYS_ReadOnline"] = iReadOnline;
							row["SYS_FileContent"] = myBuf;
							
							//插入到全文数据表中
							adapter.Update(table);
							
							
						}
						else
						{
							if(this.blnIgnorePureXml)
							{
								// A missing file is only an error when blnIgnorePureXml is set.
								// Otherwise the metadata row is committed with no attachment.
								Microsoft.VisualBasic.Information.Err().Raise(-2147220990, "忽略无对象文件的记录", "记录没有对象文件[" + formattedProfile + "]，按用户设置被忽略", null, null);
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
				
				result = ex.Message;
				
				//把错误信息Log下来
				ErrorProcessor.sfWriteErrorLog(ex,"");
			}

			connection.Close();
			
			return result;
		}
		
		/// <summary>
		/// Returns "". With fetch mode 4, the File.Exists test that follows then fails.
		/// </summary>
		private string sfExecDownloadRemoteFile(string downloadFilePath)
		{
			return "";
		}


		//根据密级字符串返回密级标示ID
		private int sfExecGetSecurityLevel(string stringMJ)
		{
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
			string result = "";
			
			try
			{
				//首先替换掉中文的  +  为英文的 +
				formattedProfile = formattedProfile.Replace("＋", "+");

				//开始解析
				string[] arrFormattedProfile = formattedProfile.Split('+');
				
				string curField = "";
				
				string curStrPart = "";
				string outStrPart = "";
				
				int intFirstA = -1, intFirstB = -1;
				int locCetaX = -1;
				
				int intF01, myKm;
				
				for(intF01 = arrFormattedProfile.GetLowerBound(0); intF01 <= arrFormattedProfile.GetUpperBound(0); intF01++)
				{
					curStrPart = (arrFormattedProfile[intF01]).Trim();
					
					// An empty part, such as one produced by "a++b", aborts the whole parse.
					if(curStrPart == "")
					{
						Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + formattedProfile, null, null);
					}
					
					//处理左截取函数
					//示例：left({文档类型代},2)
					{
						//解析LEFT截取函数
						if(curStrPart.IndexOf("left(") + 1 == 1)
						{
							//具体格式化字符串分析
							
							//得到指标KEY
							intFirstA = curStrPart.IndexOf("{");
							intFirstB = curStrPart.IndexOf("}");
							
							//括号括反了
							if(intFirstA == -1 || intFirstB == -1 || intFirstB < intFirstA || intFirstB == intFirstA + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + curStrPart, null, null);
							}

							curField = curStrPart.Substring(intFirstA + 1, intFirstB - intFirstA - 1);

							//得到函数参数
							intFirstA = curStrPart.IndexOf(",");
							intFirstB = curStrPart.IndexOf(")");

							//括号括反了
							if(intFirstA == -1 || intFirstB == -1 || intFirstB < intFirstA || intFirstB == intFirstA + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + curStrPart, null, null);
							}

							//得到KEY
							myKm = int.Parse(curStrPart.Substring(intFirstA + 1, intFirstB - intFirstA - 1));
							// The count must be positive. Non-numeric text makes int.Parse throw,
							// and that is caught below.
							if(myKm <= 0)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "LEFT函数参数错误：" + myKm, null, null);
							}

							// An empty source value aborts the parse: the profile yields "", or the
							// record fails when records without a file are ignored.
							if(SfReadKbaseDataReaderValue(reader, curField) == "")
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "字段值为空：" + curField, null, null);
							}
							
							
							curStrPart = Strings.Left(SfReadKbaseDataReaderValue(reader, curField), myKm);
						}
					}
					
					
					//处理右截取函数
					//示例：right({文档类型代},2)
					{
						//解析RIGHT截取函数
						if(curStrPart.IndexOf("right(") + 1 == 1)
						{
							//具体格式化字符串分析
							
							//得到指标KEY
							intFirstA = curStrPart.IndexOf("{");
							intFirstB = curStrPart.IndexOf("}");
							
							//括号括反了
							if(intFirstA == -1 || intFirstB == -1 || intFirstB < intFirstA || intFirstB == intFirstA + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + curStrPart, null, null);
							}
							
							curField = curStrPart.Substring(intFirstA + 1, intFirstB - intFirstA - 1);
							
							//得到函数参数
							intFirstA = curStrPart.IndexOf(",");
							intFirstB = curStrPart.IndexOf(")");

							//括号括反了
							if(intFirstA == -1 || intFirstB == -1 || intFirstB < intFirstA || intFirstB == intFirstA + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + curStrPart, null, null);
							}
							

							//得到KEY
							myKm = int.Parse(curStrPart.Substring(intFirstA + 1, intFirstB - intFirstA - 1));
							if(myKm <= 0)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "RIGHT函数参数错误：" + myKm, null, null);
							}
							
							if(SfReadKbaseDataReaderValue(reader, curField) == "")
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "字段值为空：" + curField, null, null);
							}
							
							
							curStrPart = Strings.Right(SfReadKbaseDataReaderValue(reader, curField), myKm);
							
						}
					}
					
					//处理中间截取函数
					//示例：mid({文档类型代},1,3)
					{
						//解析MID截取函数
						if(curStrPart.IndexOf("mid(") + 1 == 1)
						{
							//具体格式化字符串分析
							
							//得到指标KEY
							intFirstA = curStrPart.IndexOf("{");
							intFirstB = curStrPart.IndexOf("}");
							
							//括号括反了
							if(intFirstA == -1 || intFirstB == -1 || intFirstB < intFirstA || intFirstB == intFirstA + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + curStrPart, null, null);
							}
							
							curField = curStrPart.Substring(intFirstA + 1, intFirstB - intFirstA - 1);

							if(SfReadKbaseDataReaderValue(reader, curField) == "")
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "字段值为空：" + curField, null, null);
							}

							
							//得到函数参数
							intFirstA = curStrPart.LastIndexOf(",");
							intFirstB = curStrPart.LastIndexOf(")");
							
							//括号括反了
							if(intFirstA == -1 || intFirstB == -1 || intFirstB < intFirstA || intFirstB == intFirstA + 1)
							{
								Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + curStrPart, null, null);
							}
							
							//搜索第一个逗号
							locCetaX = curStrPart.IndexOf(",");
							if(intFirstA > locCetaX)
							{
								//长度
								myKm = int.Parse(curStrPart.Substring(intFirstA + 1, intFirstB - intFirstA - 1));
								
								//开始位置
								intFirstA = curStrPart.IndexOf(",");
								intFirstB = curStrPart.LastIndexOf(",");
								
								intFirstA = int.Parse(curStrPart.Substring(intFirstA + 1, intFirstB - intFirstA - 1));

								// Strings.Mid counts from 1, so a start of 0 or less is rejected.
								if(intFirstA <= 0 || myKm < 0)
								{
									Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "ID函数参数错误" + myKm, null, null);
								}
								
								curStrPart = Strings.Mid(SfReadKbaseDataReaderValue(reader, curField), intFirstA, myKm);
							}
							else
							{
								//开始位置
								intFirstA = int.Parse(curStrPart.Substring(intFirstA + 1, intFirstB - intFirstA - 1));
								
								// With one argument, Mid returns everything from the start
								// position to the end.
								curStrPart = Strings.Mid(SfReadKbaseDataReaderValue(reader, curField), intFirstA);
							}
						}
					}
					
					//从原资料库中装载域值
					{
						// A bare {F} is replaced by the field's value. Results from left, right
						// and mid do not begin with '{', so they are left unchanged.
						if(curStrPart.IndexOf("{") + 1 == 1)
						{
							//去掉大括号
							curStrPart = curStrPart.Replace("{", "");
							curStrPart = curStrPart.Replace("}", "");
							
							curStrPart = SfReadKbaseDataReaderValue(reader, curStrPart);
						}
					}
						
					//去掉双引号
					if(curStrPart.IndexOf("\"") + 1 == 1)
					{
						curStrPart = curStrPart.Replace("\"", "");
					}
					
					//加进去
					outStrPart = outStrPart + curStrPart;
				}
				
				result = outStrPart;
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
        /// The member order is significant because GetFieldInfo casts numeric FIELD_TYPE codes to
        /// these values.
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
		public CoreEx.Entity.TableInfo lingoTable;
		public Dictionary<string, LingoFieldInfo> fieldDictionary;
		
		//统计记录索引的总数
		//跟踪自从程序启动以来索引的总记录数，但不是总的属性
		public int intTotal;
		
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
					DistributedFramework.IComputeUnit lingDisp = this.lingoServer.GetDistributedServer();
					
					//每次索引一条记录，字段为索引表的全部字段
					DistributedFramework.Records lingRs = new DistributedFramework.Records();
					string[] Source_Fields = new string[this.lingoTable.Fields.Count];
					Dictionary<string, int> vFieldDictionary = new Dictionary<string, int>();
					for(int i = 0; i <= this.lingoTable.Fields.Count - 1; i++)
					{
						Source_Fields[i] = this.lingoTable.Fields[i].Name;
						vFieldDictionary.Add(this.lingoTable.Fields[i].Name, i);
					}
					lingRs.FieldNames = Source_Fields;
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
						while(intErrorCount < 10 && !(reader.IsEOF()))
						{
							string strErrInfo = ExecIndexSingleData(lingDisp, lingRs, reader, vFieldDictionary, this.lingoTable.Name);
							if(strErrInfo != "")
							{
								if(raiseErrorInfoEvent != null)
								{
									raiseErrorInfoEvent(strErrInfo);
								}
								intFailure = intFailure + 1;
								intErrorCount = intErrorCount + 1;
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
						int icolIndex = vFieldDictionary[fieldKeyValue.Value.VirtualField];
						string value = System.Text.RegularExpressions.Regex.Replace(SfReadKbaseDataReaderValue(reader, fieldKeyValue.Key).Trim(), "[&#]", "");
						lingRs.Values[0][icolIndex] = lingRs.Values[0][icolIndex] == "" ? value : lingRs.Values[0][icolIndex] + " " + value;
					}
				}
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
