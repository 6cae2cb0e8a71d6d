using System;
using System.Diagnostics;
using System.IO;

// Runs the built host as a child process, in a fresh temp game folder, with a command script on stdin.
static class HostRun
{
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static string NewGameFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hostrun-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string ConfigFile(string game, string guid) => Path.Combine(game, "BepInEx", "config", guid + ".cfg");

    public static void WriteConfig(string game, string guid, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(game, guid)));
        File.WriteAllText(ConfigFile(game, guid), text);
    }

    public static string HostDll => Path.Combine(Root, "stubs", "Host", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "Host.dll");

    public static string Run(string script, string game = null, string extraArgs = "")
    {
        string host = HostDll;
        var info = new ProcessStartInfo("dotnet", $"\"{host}\" \"{game ?? NewGameFolder()}\" {extraArgs}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        using var p = Process.Start(info);
        var err = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(script.Replace(";", "\n") + "\nquit\n");
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120000)) p.Kill();
        return output + err.Result;
    }
}
