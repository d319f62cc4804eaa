using System.IO;

namespace TalkMouseUiCore
{
    internal class ErrorHelper
    {
        private const string ERROR_LOG = "error.log";

        /// <summary>
        /// 予期しない例外を時刻と共にアプリフォルダーの error.log に追記する。
        /// </summary>
        public static void HandleGeneralError(Exception e)
        {
            File.AppendAllText(Path.Combine(PathHelper.GetAppDataFolder(), ERROR_LOG), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e}\n");
        }
    }
}
