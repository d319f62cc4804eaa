/*
 * Checks that Create builds a single JSON array line and that ConvertMany splits a key chord by
 * modifier flag. It also checks that a TcpThread built with false sends each connecting client two
 * ASCII bytes until ForceDisconnect closes the port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using TalkMouseUiCore;
using WindowsInput.Native;

public class ProtocolTests
{
    [Fact]
    public void CreateWritesOneLineThatParsesBack()
    {
        // The quote and newline in the second argument must come out escaped, so the whole message
        // stays on one line.
        var message = CommandToMobile.Create(CommandToMobile.FILE_INFO, ["uuid-1", "名前 \"引用\"\n二行目", "12"]);

        Assert.EndsWith("\n", message);
        Assert.DoesNotContain("\n", message.TrimEnd('\n'));
        Assert.Equal(["file-info", "uuid-1", "名前 \"引用\"\n二行目", "12"], JsonConvert.DeserializeObject<string[]>(message)!);
    }

    [Fact]
    public void KeysSplitIntoModifiersAndOthers()
    {
        string[] chord = ["VK_CONTROL", "C"];
        // With true only modifiers are returned, so this chord yields CONTROL here and VK_C from
        // the default call.
        Assert.Equal([VirtualKeyCode.CONTROL], StringToKeycode.ConvertMany(chord, true));
        Assert.Equal([VirtualKeyCode.VK_C], StringToKeycode.ConvertMany(chord));
        // The lookup is case-sensitive, so a lowercase "c" has no entry and throws.
        Assert.Throws<KeyNotFoundException>(() => StringToKeycode.ConvertMany(["VK_CONTROL", "c"]));
    }
}

public class HealthChannelTests
{
    [Fact]
    public void HealthPortAnswersEachClientUntilDisconnected()
    {
        UiHandler ui = null!;
        var health = new TcpThread(ref ui, TcpThread.INITIAL_PORT + 1, false);
        var thread = new Thread(health.ThreadProc) { IsBackground = true };
        thread.Start();
        thread.Join(); // 待ち受けを始めたところで ThreadProc は戻る

        var address = IPAddress.Parse(MdnsThread.GetIpAddress());
        int port = int.Parse(health.GetTcpPort());
        // Two clients in a row show that the listener keeps accepting after a served connection
        // has closed.
        for (int i = 0; i < 2; i++)
        {
            using var client = new TcpClient(address.AddressFamily);
            client.Connect(address, port);
            var buffer = new byte[2];
            client.GetStream().ReadExactly(buffer);
            Assert.Equal("hi", Encoding.ASCII.GetString(buffer));
        }

        health.ForceDisconnect();
        using var refused = new TcpClient(address.AddressFamily);
        Assert.Throws<SocketException>(() => refused.Connect(address, port));
    }
}
