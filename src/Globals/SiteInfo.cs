using System.Configuration;

namespace CalvaZa.Globals
{
    /// <summary>
    /// 站点设置：从调用程序的配置文件 appSettings 中按同名键读取，调用者也可直接设置
    /// </summary>
    public sealed class SiteInfo
    {
        /// <summary>
        /// 流通与编目数据库（iims）连接字符串
        /// </summary>
        public static string iimsConnectString = ConfigurationManager.AppSettings["iimsConnectString"];

        /// <summary>
        /// 门户数据库（EasySite2）连接字符串
        /// </summary>
        public static string dbConnection = ConfigurationManager.AppSettings["dbConnection"];

        /// <summary>
        /// 高级认证系统（检索、下载日志）数据库连接字符串
        /// </summary>
        public static string jxConnection = ConfigurationManager.AppSettings["jxConnection"];

        /// <summary>
        /// 是否启用高级认证
        /// </summary>
        public static bool blnEnableSuperCertify = string.Equals(ConfigurationManager.AppSettings["blnEnableSuperCertify"], "true", System.StringComparison.OrdinalIgnoreCase);
    }
}
