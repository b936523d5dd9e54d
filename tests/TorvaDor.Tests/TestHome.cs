using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaDor.Tests;

/// <summary>
/// A temporary backup home for one test. The environment is process-wide, so tests run one at a
/// time: the worker's home, 7-Zip at /usr/bin/7zz, and the Yandex Disk stand-in (rclone's [yandex]
/// remote made an alias of a local folder).
/// </summary>
public sealed class TestHome : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "torvador-test-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Root, "home");
    public string Disk => Path.Combine(Root, "disk");
    public string Config => Path.Combine(Root, "rclone.conf");

    /// <summary>The repository's stubs/, with the powershell.exe shim.</summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));

    public TestHome()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.Split(Path.PathSeparator).Contains(Stubs)) Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + path);
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Disk);
        File.WriteAllText(Config, "[yandex]\ntype = yandex\ntoken = {\"access_token\":\"test\"}\n");
        Environment.SetEnvironmentVariable("PELRERIA_BACKUP_HOME", Home);
        Environment.SetEnvironmentVariable("PELRERIA_7ZIP_EXE", "/usr/bin/7zz");
        Environment.SetEnvironmentVariable("RCLONE_CONFIG_YANDEX_TYPE", "alias");
        Environment.SetEnvironmentVariable("RCLONE_CONFIG_YANDEX_REMOTE", Disk);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    /// <summary>A 1C file base: a folder holding 1Cv8.1CD.</summary>
    public string AddBase(string folder)
    {
        var dir = Path.Combine(Root, "bases", folder);
        Directory.CreateDirectory(dir);
        var data = new byte[64 * 1024];
        new Random().NextBytes(data);
        File.WriteAllBytes(Path.Combine(dir, "1Cv8.1CD"), data);
        return dir;
    }

    public BackupSettings Settings(params string[] bases) => new()
    {
        Client = "Тест", CloudFolder = "backup/Test", TempFolder = Path.Combine(Root, "tmp"),
        RcloneExe = "/usr/bin/rclone", RcloneConfig = Config,
        Bases = bases.Select(dir => new BaseInfo { Name = "База " + Path.GetFileName(dir), Directory = dir }).ToList()
    };

    /// <summary>Written the way the window writes it.</summary>
    public void Save(BackupSettings settings) => File.WriteAllText(Path.Combine(Home, "settings.json"), JsonSerializer.Serialize(settings));

    /// <summary>
    /// The worker as the exe's Main runs it, off this thread: a window made here installs a UI
    /// context that a blocked wait would never pump. A plain wait may run the task inline, on
    /// this thread, so the wait is on its handle.
    /// </summary>
    public static int Worker(params string[] args)
    {
        var run = Task.Run(() => Program.Main(args));
        ((IAsyncResult)run).AsyncWaitHandle.WaitOne();
        return run.Result;
    }

    /// <summary>Pumps the window's messages until the task ends, as the UI thread would.</summary>
    public static void Pump(Task task)
    {
        while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        task.GetAwaiter().GetResult();
    }

    public JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(Path.Combine(Home, path))).RootElement;

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Reaches the window's private members, as its buttons do.</summary>
public static class Private
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, Flags)!.Invoke(target, args);

    public static T Field<T>(object target, string field) => (T)target.GetType().GetField(field, Flags)!.GetValue(target)!;
}
