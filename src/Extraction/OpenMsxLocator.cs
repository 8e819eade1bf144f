using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// Finds the openMSX executable this app should drive.
/// </summary>
public static class OpenMsxLocator
{
    /// <summary>
    /// The environment variable users can point at an openMSX directory.
    /// </summary>
    public const string EnvironmentVariable = "MSXAUDIO_OPENMSX";

    /// <summary>
    /// Where this app keeps its own copies of openMSX.
    /// </summary>
    public static string InstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MsxAudio",
        "openmsx");

    /// <summary>
    /// The first openMSX found, or null when there is none.
    /// </summary>
    public static string? Find()
    {
        foreach (string candidate in Candidates())
        {
            string? exe = Resolve(candidate);
            if (exe is not null)
            {
                return exe;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a directory — or the executable itself — into a full path, or null.
    /// </summary>
    /// <param name="path">The directory holding openMSX, or its executable.</param>
    public static string? Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Strips surrounding quotes, as in a pasted "C:\openMSX" value.
        path = path.Trim().Trim('"');
        string name = OperatingSystem.IsWindows() ? "openmsx.exe" : "openmsx";

        try
        {
            if (File.Exists(path))
            {
                string file = Path.GetFileName(path);
                // A file is accepted only when its name starts with "openmsx", ignoring case.
                return file.StartsWith("openmsx", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetFullPath(path)
                    : null;
            }

            if (!Directory.Exists(path))
            {
                return null;
            }

            string direct = Path.Combine(path, name);
            if (File.Exists(direct))
            {
                return Path.GetFullPath(direct);
            }

            // When the executable is nested, the shortest path wins, which is the shallowest
            // match.
            return Directory.EnumerateFiles(path, name, SearchOption.AllDirectories)
                .OrderBy(f => f.Length)
                .FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The yield order is the priority order. The search is lazy, so later locations are not even
    /// listed once a match is found.
    /// </summary>
    private static IEnumerable<string> Candidates()
    {
        string? env = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrEmpty(env))
        {
            yield return env;
        }

        if (Directory.Exists(InstallRoot))
        {
            // A ".new" folder is an install still being unpacked, or one that was cut short.
            foreach (string dir in Directory.EnumerateDirectories(InstallRoot)
                .Where(f => !f.EndsWith(".new", StringComparison.Ordinal))
                .OrderByDescending(f => f))
            {
                yield return dir;
            }
        }

        yield return Path.Combine(AppContext.BaseDirectory, "omsx");
        yield return Path.Combine(AppContext.BaseDirectory, "openmsx");

        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // GetFolderPath returns an empty string where the folder does not exist, as on most
        // non-Windows systems.
        if (programFiles.Length > 0)
        {
            yield return Path.Combine(programFiles, "openMSX");
        }

        string? path = Environment.GetEnvironmentVariable("PATH");
        if (path is not null)
        {
            foreach (string dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                yield return dir;
            }
        }
    }
}
