/*
 * Appends exception reports to a log file, taking its path from the ErrorLogFile app setting or,
 * when that is empty, ErrorLog.txt in the application's base directory. Each entry is a timestamp,
 * the memo, the exception's full text and a blank line. One static lock keeps writers in this
 * process from interleaving, and any failure while logging is swallowed.
 */
using System;
using System.Configuration;
using System.IO;

namespace CalvaZa.Common
{
    /// <summary>
    /// 错误日志：把异常追加到设置 ErrorLogFile 指定的日志文件
    /// </summary>
    public sealed class ErrorProcessor
    {
        private static readonly object l_Lock = new object();

        public static void sfWriteErrorLog(Exception ex)
        {
            // Logs with an empty memo.
            sfWriteErrorLog(ex, "");
        }

        public static void sfWriteErrorLog(Exception ex, string strMemo)
        {
            try
            {
                string strFile = ConfigurationManager.AppSettings["ErrorLogFile"];
                if (string.IsNullOrEmpty(strFile))
                {
                    strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt");
                }
                lock (l_Lock)
                {
                    File.AppendAllText(strFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strMemo + "\r\n" + ex + "\r\n\r\n");
                }
            }
            catch (Exception)
            {
                //日志写入失败不影响调用者
            }
        }
    }
}
