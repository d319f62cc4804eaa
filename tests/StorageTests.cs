/*
 * Exercises PathHelper history and settings and AiHelper prompts, checking that each read falls
 * back to defaults until a store call writes that device's data.
 */
using System.Collections.ObjectModel;
using TalkMouseUiCore;

/// <summary>
/// 端末ごとの保存（履歴・設定・プロンプト）。端末ごとに新しいUUIDを使い、最後にそのフォルダーを消す。
/// </summary>
public class StorageTests : IDisposable
{
    /// <summary>
    /// otherDevice is never written, so reading from it shows that one device's data is not visible
    /// to another.
    /// </summary>
    private readonly string device = "test-" + Guid.NewGuid();
    private readonly string otherDevice = "test-" + Guid.NewGuid();

    public void Dispose()
    {
        foreach (var d in new[] { device, otherDevice })
        {
            var folder = Path.Combine(PathHelper.GetAppDataFolder(), d);
            // The check skips a device whose folder was never created, as when a test writes to
            // only one device.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void HistoryIsKeptPerDeviceNewestLastAndListedNewestFirst()
    {
        PathHelper.AddToHistoryData(device, "一つ目");
        // A newline inside an entry must survive the round trip without splitting it into two
        // entries.
        PathHelper.AddToHistoryData(device, "二つ目\n改行");

        var history = PathHelper.LoadHistoryData(device);
        Assert.Equal(["一つ目", "二つ目\n改行"], history);
        Assert.Empty(PathHelper.LoadHistoryData(otherDevice));

        // The table lists the newest entry first, and its second column holds each entry's 1-based
        // position in storage order as a string, so "二つ目\n改行" is row 0 with "2".
        var table = new HistoryDataContext(history).dataSet.Tables[0];
        Assert.Equal("二つ目\n改行", table.Rows[0][0]);
        Assert.Equal("2", table.Rows[0][1]);
        Assert.Equal("一つ目", table.Rows[1][0]);
        Assert.Equal("1", table.Rows[1][1]);
    }

    [Fact]
    public void SettingsDefaultUntilStored()
    {
        // Nothing is stored yet, so the defaults come back: prompt index 0 and history saving
        // turned on.
        var defaults = PathHelper.LoadUserSettings(device);
        Assert.Equal(0, defaults.defaultPromptIndex);
        Assert.True(defaults.isSaveHistory);

        PathHelper.StoreUserSettings(device, new UserSettingsJson { defaultPromptIndex = 2, isSaveHistory = false });
        var stored = PathHelper.LoadUserSettings(device);
        Assert.Equal(2, stored.defaultPromptIndex);
        Assert.False(stored.isSaveHistory);
    }

    [Fact]
    public void PromptsDefaultUntilStored()
    {
        var defaults = AiHelper.LoadPrompts(device);
        Assert.Single(defaults);
        Assert.NotEmpty(defaults[0].name);
        Assert.NotEmpty(defaults[0].prompt);

        // Storing two entries replaces the single default prompt, and loading keeps their order.
        AiHelper.StorePrompts(device, [new PromptEntry { name = "要約", prompt = "三行で要約して" }, new PromptEntry { name = "翻訳", prompt = "英語に訳して" }]);
        var stored = AiHelper.LoadPrompts(device);
        Assert.Equal(["要約", "翻訳"], stored.Select(p => p.name));
        Assert.Equal(["三行で要約して", "英語に訳して"], stored.Select(p => p.prompt));
    }
}
