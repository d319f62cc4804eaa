using Newtonsoft.Json;
using TalkMouseUiCore;
using WindowsInput.Native;

public class ProtocolTests
{
    [Fact]
    public void CreateWritesOneLineThatParsesBack()
    {
        var message = CommandToMobile.Create(CommandToMobile.FILE_INFO, ["uuid-1", "名前 \"引用\"\n二行目", "12"]);

        Assert.EndsWith("\n", message);
        Assert.DoesNotContain("\n", message.TrimEnd('\n'));
        Assert.Equal(["file-info", "uuid-1", "名前 \"引用\"\n二行目", "12"], JsonConvert.DeserializeObject<string[]>(message)!);
    }

    [Fact]
    public void KeysSplitIntoModifiersAndOthers()
    {
        string[] chord = ["VK_CONTROL", "C"];
        Assert.Equal([VirtualKeyCode.CONTROL], StringToKeycode.ConvertMany(chord, true));
        Assert.Equal([VirtualKeyCode.VK_C], StringToKeycode.ConvertMany(chord));
        Assert.Throws<KeyNotFoundException>(() => StringToKeycode.ConvertMany(["VK_CONTROL", "c"]));
    }
}
