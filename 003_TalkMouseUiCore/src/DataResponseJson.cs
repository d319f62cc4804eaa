namespace TalkMouseUiCore
{
    /// <summary>
    /// データAPIのレスポンス。読み取る項目はまだない。
    /// </summary>
    public class DataResponseJson
    {
    }
}
