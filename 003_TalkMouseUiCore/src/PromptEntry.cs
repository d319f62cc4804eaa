namespace TalkMouseUiCore
{
    /// <summary>
    /// AI依頼用プロンプトの一件（表示名とプロンプト本文）。
    /// </summary>
    public class PromptEntry
    {
        public string name { get; set; } = "";
        public string prompt { get; set; } = "";
    }
}
