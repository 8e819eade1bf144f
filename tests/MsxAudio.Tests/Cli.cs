using System.Runtime.CompilerServices;

namespace Garmetix.MsxAudio.Tests;

/// <summary>Runs the msxaudio command as a user types it, in a folder of its own.</summary>
internal static class Cli
{
    /// <summary>
    /// Points the library, the settings folders and the installers at a scratch folder before any
    /// test reads them, so no test touches the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        string home = Directory.CreateTempSubdirectory("msxaudio-tests").FullName;
        Environment.SetEnvironmentVariable("MSXAUDIO_HOME", Path.Combine(home, "library"));
        // The settings folders count only once they exist.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        // A settings file whose top level is no object is passed over, as a malformed one is.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(home, "config", "MsxAudio")).FullName, "msxaudio.json"), "[]");
    }

    /// <summary>A new empty folder for one test's files.</summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("msxaudio-test").FullName;

    /// <summary>The exit code and everything the command printed.</summary>
    public static (int Code, string Output) Run(params string[] args)
    {
        StringWriter output = new();
        int code = Program.Run(args, output);
        return (code, output.ToString());
    }

    /// <summary>The test cartridge, written into <paramref name="folder"/>.</summary>
    public static string WriteCartridge(string folder)
    {
        string path = Path.Combine(folder, "tune.rom");
        File.WriteAllBytes(path, TestCartridge.Build());
        return path;
    }
}
