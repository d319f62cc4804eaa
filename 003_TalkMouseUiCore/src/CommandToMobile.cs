using Newtonsoft.Json;

namespace TalkMouseUiCore
{
    /// <summary>
    /// PCからスマホへ送るコマンド。一件は文字列のJSON配列を一行（末尾に改行）にしたもの。
    /// 先頭がコマンド、残りがその引数。
    /// </summary>
    public class CommandToMobile
    {
        public const string FILE_INFO = "file-info";
        public const string FILE_SERVER = "file-server";
        public const string FILE_CANCEL_ONE = "file-cancel-one";
        public const string FILE_CANCEL_ALL = "file-cancel-all";

        public static string Create(string command, string[] args)
        {
            // JSONの文字列は改行をエスケープするので、一件は必ず一行になる
            return JsonConvert.SerializeObject(new[] { command }.Concat(args)) + "\n";
        }
    }
}
