using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Tests;

/// <summary>One test a command, each run with the arguments a user types.</summary>
public sealed class CommandTests
{
    private readonly string _folder = Cli.NewFolder();

    [Fact]
    public void CaptureWritesTheTuneWithItsLoop()
    {
        string rom = Cli.WriteCartridge(_folder);
        string vgmPath = Path.Combine(_folder, "tune.vgm");

        (int code, string output) = Cli.Run("capture", rom, "-o", vgmPath, "--seconds", "40");

        Assert.True(code == 0, output);
        VgmFile vgm = VgmFile.Load(vgmPath);
        Assert.Contains("loop", output);
        Assert.True(vgm.Events.Count > 700, output);
    }
}
