namespace TalkMouseUiCore
{
    /// <summary>
    /// スマホに送るダウンロード進捗の一件。
    /// </summary>
    public class FileDownloadProgressJson
    {
        public string? name { get; set; }
        public string? uuid { get; set; }
        public double progress { get; set; }
        public string? status { get; set; }
    }
}
