using SL_SysMonitor;
using Xunit;

public class StartupRecommendationsTests
{
    private static StartupItem Item(string name, string command) => new()
    {
        Name = name, Command = command, Kind = StartupKind.RegistryCurrentUser, Path = name,
    };

    [Fact]
    public void HeavyEntriesComeBackWithReasonAndOthersAreLeftOut()
    {
        var discord = Item("Discord", @"C:\Users\u\AppData\Local\Discord\Update.exe --processStart Discord.exe");
        var plain = Item("MyTool", @"C:\Tools\mytool.exe");

        // Entries with no match are dropped from the result, and a matching entry gets its Reason
        // filled in.
        var result = StartupManager.GetRecommendations(new[] { plain, discord });

        Assert.Equal(new[] { discord }, result);
        Assert.Equal("Discord: heavy Electron app", discord.Reason);
    }

    /// <summary>
    /// Both commands hit a heavy key, but the core-entry check takes priority, so nothing is
    /// returned.
    /// </summary>
    [Theory]
    [InlineData("NvBackend", @"C:\Program Files (x86)\NVIDIA Corporation\Update Core\NvBackend.exe")]
    [InlineData("SecurityHealth", @"%windir%\system32\SecurityHealthSystray.exe --update")]
    public void CoreWindowsEntriesAreSkippedEvenWhenAHeavyKeyMatches(string name, string command)
    {
        Assert.Empty(StartupManager.GetRecommendations(new[] { Item(name, command) }));
    }
}
