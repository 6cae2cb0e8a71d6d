/*
 * Test helper that launches the built host, a separate process, for the job tests. Root is found
 * once by walking up to the solution file, and the host path is built from it. Run starts the host
 * with dotnet, passing the host DLL, a game folder and any extra arguments. It feeds the script on
 * stdin and returns everything printed. NewGameFolder and WriteConfig prepare a game folder with
 * settings before a run. HostWithout makes a trimmed host copy for tests that need missing files.
 */
using System;
using System.Diagnostics;
using System.IO;

// Runs the built host as a child process, in a fresh temp game folder, with a command script on stdin.
static class HostRun
{
    /// <summary>
    /// Solution root, found once when the class is first used.
    /// </summary>
    public static readonly string Root = FindRoot();

    /// <summary>
    /// Walks up from the test output folder until Program.sln appears. If none exists, dir becomes
    /// null and the loop throws.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>
    /// A unique empty folder per call, so runs never share config or saves.
    /// </summary>
    public static string NewGameFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hostrun-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// BepInEx config path for a plugin GUID inside a game folder.
    /// </summary>
    public static string ConfigFile(string game, string guid) => Path.Combine(game, "BepInEx", "config", guid + ".cfg");

    public static void WriteConfig(string game, string guid, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(game, guid)));
        File.WriteAllText(ConfigFile(game, guid), text);
    }

    public static string HostDll => Path.Combine(HostDir, "Host.dll");
    /// <summary>
    /// Uses the name of the folder above the test assembly's output folder, so the host comes from
    /// the same build configuration.
    /// </summary>
    public static string HostDir => Path.Combine(Root, "stubs", "Host", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0");

    // A copy of the built host without the given files (paths under its folder), in a temp folder.
    public static string HostWithout(params string[] files)
    {
        // The copy goes in a fresh temp folder and keeps the host's relative layout.
        string copy = NewGameFolder();
        foreach (string file in Directory.GetFiles(HostDir, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(copy, Path.GetRelativePath(HostDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        // Paths are relative to the host folder. Delete does nothing for a name that is not there.
        foreach (string file in files) File.Delete(Path.Combine(copy, file));
        return copy;
    }

    public static string Run(string script, string game = null, string extraArgs = "", string hostDir = null)
    {
        string host = Path.Combine(hostDir ?? HostDir, "Host.dll");
        // With no game folder given, each run gets a new empty one.
        var info = new ProcessStartInfo("dotnet", $"\"{host}\" \"{game ?? NewGameFolder()}\" {extraArgs}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        using var p = Process.Start(info);
        // Stderr is drained in the background while stdout is read, so a full stderr pipe cannot
        // stall the child.
        var err = p.StandardError.ReadToEndAsync();
        // Each ';' becomes one command line, and quit is added so the host ends once the script is
        // done. An empty script therefore only loads and quits.
        p.StandardInput.Write(script.Replace(";", "\n") + "\nquit\n");
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        // After stdout closes, the process gets up to 120 s to exit and is then killed.
        if (!p.WaitForExit(120000)) p.Kill();
        // Stdout first, then all of stderr, so tests can match log lines from either stream.
        return output + err.Result;
    }
}
