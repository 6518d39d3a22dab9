/*
 * Runs a queue of indexing projects one at a time. For each project it builds one of four
 * source-specific bridge objects, chosen by Source_DataType, and asks that bridge how many records
 * are still unindexed. It then binds the bridge's events, runs the index and unbinds the events
 * again. Before execTask is called, the caller must set taskQueue, worker and connectionString.
 * The worker must have progress reporting turned on, because every handler reports through
 * worker.ReportProgress. The fields pOnIndex, unindexOnIndex, taskFinished and taskCount hold the
 * state of the current project, so the event handlers can name it and compute a percentage.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.Data.Odbc;
using System.ComponentModel;
using CalvaZa.Common;
using CalvaZa.Lingo;

namespace CalvaZa.NDataBridge
{
    /// <summary>
    /// The handlers get only the bridge's event arguments, so per-run state is kept in instance
    /// fields. That state is written by execTask and read by the handlers while the current project
    /// is being indexed.
    /// </summary>
    public class IndexTaskor
    {
        /// <summary>
        /// dictionary<pID,LingoProject> 索引项目列表
        /// </summary>
        public Dictionary<int, LingoProject> taskQueue;

        /// <summary>
        /// 多线程工作类
        /// </summary>
        public BackgroundWorker worker;

        /// <summary>
        /// string引擎连接字符串
        /// </summary>
        public string connectionString;
        /// <summary>
        /// 实例结构体，存储每一个索引项目的相关信息
        /// </summary>
        private LingoProject pOnIndex;
        /// <summary>
        /// Set to the current project's ID at the start of each loop pass.
        /// </summary>
        private int pIdOnIndex;
        /// <summary>
        /// Count returned by the bridge's ExecCalcUnIndex for the current project. It is passed to
        /// the bridge as intTotal and also printed in the end-of-index message.
        /// </summary>
        private int unindexOnIndex;
        /// <summary>
        /// 当前已经完成的任务
        /// </summary>
        private int taskFinished;
        /// <summary>
        /// 总任务数
        /// </summary>
        private int taskCount;

        /// <summary>
        /// Indexer Tasker 构造函数
        /// </summary>
        public IndexTaskor()
        {
        }

        /// <summary>
        /// 执行任务队列
        /// </summary>
        public void execTask()
        {
            // Catches failures outside any single project, for example taskQueue being null at
            // taskQueue.Count. Such failures are only logged, so nothing reaches the worker.
            try
            {
                // Both counters are reset here, so a second call starts again from 0%. taskCount
                // is fixed at this point and is the divisor of every percentage below.
                taskFinished = 0;
                taskCount = taskQueue.Count;
                // Only the Value of each entry is used. Projects are processed in the dictionary's
                // enumeration order.
                foreach (KeyValuePair<int, LingoProject> dictionaryEntry in this.taskQueue)
                {
                    // The per-project try lets one failing project be logged and skipped without
                    // stopping the rest of the queue.
                    try
                    {
                        // Set first so the event handlers, and the catch below, refer to the
                        // project being processed now.
                        pOnIndex = dictionaryEntry.Value;
                        pIdOnIndex = pOnIndex.ID;
                        // Stays null for an unrecognised Source_DataType. None of the later
                        // switches match that value, and binding does nothing for it, so such a
                        // project is simply counted as finished.
                        object objDataBridge = null;
                        // Each bridge type wraps a new DataBridge built from the project. Because
                        // of this, every project gets a fresh bridge with no earlier event
                        // subscriptions.
                        switch (pOnIndex.Source_DataType)
                        {
                            case (int)DataBaseType.MsSqlServer:
                                objDataBridge = new IdtsMsSql(new DataBridge(pOnIndex));
                                break;
                            case (int)DataBaseType.Odbc:
                                objDataBridge = new IdtsOdbc(new DataBridge(pOnIndex));
                                break;
                            case (int)DataBaseType.OracleDb:
                                objDataBridge = new IdtsOracle(new DataBridge(pOnIndex));
                                break;
                            case (int)DataBaseType.Kbase:
                                objDataBridge = new IdtsKbase(new DataBridge(pOnIndex));
                                break;
                            default:
                                break;
                        }

                        // ExecCalcUnIndex starts from the project's LastIndexInfo resume point. It
                        // runs before events are bound, so nothing it raises reaches this class's
                        // handlers.
                        switch (pOnIndex.Source_DataType)
                        {
                            case (int)DataBaseType.MsSqlServer:
                                unindexOnIndex = ((IdtsMsSql)objDataBridge).ExecCalcUnIndex(pOnIndex.LastIndexInfo);
                                break;
                            case (int)DataBaseType.Odbc:
                                unindexOnIndex = ((IdtsOdbc)objDataBridge).ExecCalcUnIndex(pOnIndex.LastIndexInfo);
                                break;
                            case (int)DataBaseType.OracleDb:
                                unindexOnIndex = ((IdtsOracle)objDataBridge).ExecCalcUnIndex(pOnIndex.LastIndexInfo);
                                break;
                            case (int)DataBaseType.Kbase:
                                unindexOnIndex = ((IdtsKbase)objDataBridge).ExecCalcUnIndex(pOnIndex.LastIndexInfo);
                                break;
                        }
                        //执行事件绑定到Handler
                        ExecBindEvents2Handler(pOnIndex.Source_DataType, objDataBridge);
                        //执行对objDataBridge执行索引操作
                        switch (pOnIndex.Source_DataType)
                        {
                            // Every branch follows the same order: set the target server and
                            // table, derived from connectionString, then the project ID, field
                            // map, total and resume point, and only then call ExecIndexData, which
                            // uses them.
                            case (int)DataBaseType.MsSqlServer:
                                ((IdtsMsSql)objDataBridge).lingoServer = pOnIndex.LingoServer(connectionString);
                                ((IdtsMsSql)objDataBridge).lingoTable = pOnIndex.LingoTable(connectionString);
                                ((IdtsMsSql)objDataBridge).pID = pOnIndex.ID;
                                ((IdtsMsSql)objDataBridge).fieldDictionary = pOnIndex.Source_FieldInfo;
                                ((IdtsMsSql)objDataBridge).intTotal = unindexOnIndex;
                                ((IdtsMsSql)objDataBridge).lastIndexInfo = pOnIndex.LastIndexInfo;
                                ((IdtsMsSql)objDataBridge).ExecIndexData();
                                break;
                            // Same property sequence as the SQL Server branch, for the Odbc
                            // bridge.
                            case (int)DataBaseType.Odbc:
                                ((IdtsOdbc)objDataBridge).lingoServer = pOnIndex.LingoServer(connectionString);
                                ((IdtsOdbc)objDataBridge).lingoTable = pOnIndex.LingoTable(connectionString);
                                ((IdtsOdbc)objDataBridge).pID = pOnIndex.ID;
                                ((IdtsOdbc)objDataBridge).fieldDictionary = pOnIndex.Source_FieldInfo;
                                ((IdtsOdbc)objDataBridge).intTotal = unindexOnIndex;
                                ((IdtsOdbc)objDataBridge).lastIndexInfo = pOnIndex.LastIndexInfo;
                                ((IdtsOdbc)objDataBridge).ExecIndexData();
                                break;
                            // Same property sequence, for the Oracle bridge.
                            case (int)DataBaseType.OracleDb:
                                ((IdtsOracle)objDataBridge).lingoServer = pOnIndex.LingoServer(connectionString);
                                ((IdtsOracle)objDataBridge).lingoTable = pOnIndex.LingoTable(connectionString);
                                ((IdtsOracle)objDataBridge).pID = pOnIndex.ID;
                                ((IdtsOracle)objDataBridge).fieldDictionary = pOnIndex.Source_FieldInfo;
                                ((IdtsOracle)objDataBridge).intTotal = unindexOnIndex;
                                ((IdtsOracle)objDataBridge).lastIndexInfo = pOnIndex.LastIndexInfo;
                                ((IdtsOracle)objDataBridge).ExecIndexData();
                                break;
                            // Same property sequence, for the Kbase bridge.
                            case (int)DataBaseType.Kbase:
                                ((IdtsKbase)objDataBridge).lingoServer = pOnIndex.LingoServer(connectionString);
                                ((IdtsKbase)objDataBridge).lingoTable = pOnIndex.LingoTable(connectionString);
                                ((IdtsKbase)objDataBridge).pID = pOnIndex.ID;
                                ((IdtsKbase)objDataBridge).fieldDictionary = pOnIndex.Source_FieldInfo;
                                ((IdtsKbase)objDataBridge).intTotal = unindexOnIndex;
                                ((IdtsKbase)objDataBridge).lastIndexInfo = pOnIndex.LastIndexInfo;
                                ((IdtsKbase)objDataBridge).ExecIndexData();
                                break;
                        }
                        //解除事件与Handler的绑定
                        ExecUnbindEventFromHandler(pOnIndex.Source_DataType, objDataBridge);
                    }
                    catch (Exception ex)
                    {
                        // A project that throws is reported, and the queue goes on with the next one.
                        ErrorProcessor.sfWriteErrorLog(ex, "");
                        // The error message is reported to the worker at the current percentage,
                        // just like the errors the bridges raise themselves.
                        writeExceptionHandler(ex.Message);
                    }
                    // Counts every project, including failed ones and ones with an unknown type.
                    // With 4 projects, events raised during the third project report 2 * 100 / 4 =
                    // 50.
                    taskFinished++;
                }

            }
            catch (Exception ex)
            {
                // Only logged; the worker receives no message for this failure.
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// Casts the untyped bridge according to IdtsType, because each bridge class declares its
        /// own delegate types. A failed cast is logged and not rethrown, so indexing still goes
        /// ahead, only without progress events.
        /// </summary>
        private void ExecBindEvents2Handler(int IdtsType, object objDataBridge)
        {
            try
            {
                switch (IdtsType)
                {
                    case (int)DataBaseType.MsSqlServer:
                        ((IdtsMsSql)objDataBridge).beginIndexEvent += new IdtsMsSql.beginIndexEventEventHandler(beginIndexHandler);
                        ((IdtsMsSql)objDataBridge).updateIndexEvent += new IdtsMsSql.updateIndexEventEventHandler(updateProgressHandler);
                        ((IdtsMsSql)objDataBridge).raiseErrorInfo += new IdtsMsSql.raiseErrorInfoEventHandler(writeExceptionHandler);
                        ((IdtsMsSql)objDataBridge).endIndexEvent += new IdtsMsSql.endIndexEventEventHandler(endIndexHandler);
                        break;
                    case (int)DataBaseType.Odbc:
                        ((IdtsOdbc)objDataBridge).beginIndexEvent += new IdtsOdbc.beginIndexEventEventHandler(beginIndexHandler);
                        ((IdtsOdbc)objDataBridge).updateIndexEvent += new IdtsOdbc.updateIndexEventEventHandler(updateProgressHandler);
                        ((IdtsOdbc)objDataBridge).raiseErrorInfo += new IdtsOdbc.raiseErrorInfoEventHandler(writeExceptionHandler);
                        ((IdtsOdbc)objDataBridge).endIndexEvent += new IdtsOdbc.endIndexEventEventHandler(endIndexHandler);
                        break;
                    case (int)DataBaseType.OracleDb:
                        ((IdtsOracle)objDataBridge).beginIndexEvent += new IdtsOracle.beginIndexEventEventHandler(beginIndexHandler);
                        ((IdtsOracle)objDataBridge).updateIndexEvent += new IdtsOracle.updateIndexEventEventHandler(updateProgressHandler);
                        ((IdtsOracle)objDataBridge).raiseErrorInfo += new IdtsOracle.raiseErrorInfoEventHandler(writeExceptionHandler);
                        ((IdtsOracle)objDataBridge).endIndexEvent += new IdtsOracle.endIndexEventEventHandler(endIndexHandler);
                        break;
                    case (int)DataBaseType.Kbase:
                        ((IdtsKbase)objDataBridge).beginIndexEvent += new IdtsKbase.beginIndexEventEventHandler(beginIndexHandler);
                        ((IdtsKbase)objDataBridge).updateIndexEvent += new IdtsKbase.updateIndexEventEventHandler(updateProgressHandler);
                        ((IdtsKbase)objDataBridge).raiseErrorInfo += new IdtsKbase.raiseErrorInfoEventHandler(writeExceptionHandler);
                        ((IdtsKbase)objDataBridge).endIndexEvent += new IdtsKbase.endIndexEventEventHandler(endIndexHandler);
                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// Removing a new delegate with -= works because delegates compare equal by target object
        /// and method. Each -= therefore removes the handler that ExecBindEvents2Handler added.
        /// </summary>
        private void ExecUnbindEventFromHandler(int IdtsType, object objDataBridge)
        {
            try
            {
                switch (IdtsType)
                {
                    case (int)DataBaseType.MsSqlServer:
                        ((IdtsMsSql)objDataBridge).beginIndexEvent -= new IdtsMsSql.beginIndexEventEventHandler(beginIndexHandler);
                        ((IdtsMsSql)objDataBridge).updateIndexEvent -= new IdtsMsSql.updateIndexEventEventHandler(updateProgressHandler);
                        ((IdtsMsSql)objDataBridge).raiseErrorInfo -= new IdtsMsSql.raiseErrorInfoEventHandler(writeExceptionHandler);
                        ((IdtsMsSql)objDataBridge).endIndexEvent -= new IdtsMsSql.endIndexEventEventHandler(endIndexHandler);
                        break;
                    case (int)DataBaseType.Odbc:
                        ((IdtsOdbc)objDataBridge).beginIndexEvent -= new IdtsOdbc.beginIndexEventEventHandler(beginIndexHandler);
                        ((IdtsOdbc)objDataBridge).updateIndexEvent -= new IdtsOdbc.updateIndexEventEventHandler(updateProgressHandler);
                        ((IdtsOdbc)objDataBridge).raiseErrorInfo -= new IdtsOdbc.raiseErrorInfoEventHandler(writeExceptionHandler);
                        ((IdtsOdbc)objDataBridge).endIndexEvent -= new IdtsOdbc.endIndexEventEventHandler(endIndexHandler);
                        break;
                    case (int)DataBaseType.OracleDb:
                        ((IdtsOracle)objDataBridge).beginIndexEvent -= new IdtsOracle.beginIndexEventEventHandler(beginIndexHandler);
                        ((IdtsOracle)objDataBridge).updateIndexEvent -= new IdtsOracle.updateIndexEventEventHandler(updateProgressHandler);
                        ((IdtsOracle)objDataBridge).raiseErrorInfo -= new IdtsOracle.raiseErrorInfoEventHandler(writeExceptionHandler);
                        ((IdtsOracle)objDataBridge).endIndexEvent -= new IdtsOracle.endIndexEventEventHandler(endIndexHandler);
                        break;
                    case (int)DataBaseType.Kbase:
                        ((IdtsKbase)objDataBridge).beginIndexEvent -= new IdtsKbase.beginIndexEventEventHandler(beginIndexHandler);
                        ((IdtsKbase)objDataBridge).updateIndexEvent -= new IdtsKbase.updateIndexEventEventHandler(updateProgressHandler);
                        ((IdtsKbase)objDataBridge).raiseErrorInfo -= new IdtsKbase.raiseErrorInfoEventHandler(writeExceptionHandler);
                        ((IdtsKbase)objDataBridge).endIndexEvent -= new IdtsKbase.endIndexEventEventHandler(endIndexHandler);
                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        #region 索引事件的处理，通过worker把进度报告给主程序界面显示
        /// <summary>
        /// The percentage is integer division: with 3 projects and 1 finished, 1 * 100 / 3 = 33.
        /// The handlers run only inside the loop, so taskCount is at least 1 and the division
        /// cannot be by zero.
        /// </summary>
        private void beginIndexHandler()
        {
            try
            {
                // The userState here is a string: the short time, the project Title and a start
                // marker.
                worker.ReportProgress(taskFinished * 100 / taskCount, ">>  " + System.DateTime.Now.ToShortTimeString() + "  " + pOnIndex.Title + "开始索引");
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// Used both for the bridges' raiseErrorInfo event and directly from execTask's catch. The
        /// message is put on its own line after the time.
        /// </summary>
        private void writeExceptionHandler(string strErrorInfo)
        {
            try
            {
                worker.ReportProgress(taskFinished * 100 / taskCount, ">>  " + System.DateTime.Now.ToShortTimeString() + "\r\n" + strErrorInfo);
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// The userState here is an int[] rather than a string. Its order is total projects,
        /// finished projects, then the bridge's total, success and failure counts. A
        /// ProgressChanged handler therefore has to tell the two userState types apart.
        /// </summary>
        private void updateProgressHandler(int intTotal, int intSuccess, int intFailure)
        {
            try
            {
                worker.ReportProgress(taskFinished * 100 / taskCount, new int[] { taskCount, taskFinished, intTotal, intSuccess, intFailure });
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// Writes the bridge's resume point and the current time back onto the project object held
        /// in taskQueue.
        /// </summary>
        private void endIndexHandler(string reportInfo, string lastIndexInfo)
        {
            try
            {
                // The bridge's resume point goes back to the project, so the next run starts there.
                pOnIndex.LastIndexInfo = lastIndexInfo;
                pOnIndex.LastIndexed = DateTime.Now;
                // The record count printed is unindexOnIndex, worked out before indexing, not a
                // count taken from this event's arguments.
                worker.ReportProgress(taskFinished * 100 / taskCount, ">>  " + System.DateTime.Now.ToShortTimeString() + "  " + pOnIndex.Title + "完成索引，索引数据" + unindexOnIndex + "条");
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }
        #endregion
    }//end of class
}
