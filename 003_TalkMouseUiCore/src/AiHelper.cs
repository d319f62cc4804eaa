using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TalkMouseUiCore;

/// <summary>
/// AI依頼用のプロンプトの保存と実行
/// </summary>
internal class AiHelper
{
    // プロンプトが保存されていない時の既定のプロンプト（defaultPrompt）
    private const string DEFAULT_PROMPT_NAME = "文章を整える";
    private const string DEFAULT_PROMPT = "次の文章の誤字脱字を直し、読みやすい文章に整えてください。";

    /// <summary>
    /// デバイスに保存されたプロンプト、無ければ既定のプロンプト一件
    /// </summary>
    /// <param name="deviceUuid"></param>
    /// <returns></returns>
    public static ObservableCollection<PromptEntry> LoadPrompts(string deviceUuid)
    {
        return PathHelper.LoadPromptData(deviceUuid) ?? [new PromptEntry { name = DEFAULT_PROMPT_NAME, prompt = DEFAULT_PROMPT }];
    }

    public static void StorePrompts(string deviceUuid, IEnumerable<PromptEntry> prompts)
    {
        PathHelper.StorePromptData(deviceUuid, prompts);
    }

    /// <summary>
    /// 文章をプロンプトと共にAIに依頼する
    /// </summary>
    /// <returns>AIの返答（失敗時は空文字）</returns>
    public static string ExecutePrompt(string text, string prompt)
    {
        return HttpHelper.PostPrompt(text, prompt);
    }
}
