/*
 * Installs rclone for the current user, stores a single-remote Yandex configuration in a
 * locked-down directory, and checks that the two work together. InstallAsync returns the path of
 * the installed rclone.exe. ImportConfig validates the config text, restricts the target
 * directory's permissions and then writes the file. CheckAsync takes both paths and runs rclone
 * against the remote. External processes go through RunAsync with a timeout, except the icacls
 * call, which waits synchronously.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvaDor;

public static class RcloneProvisioner
{
    /// <summary>
    /// Each property is rebuilt from LocalApplicationData on every access, so these paths are per
    /// user.
    /// </summary>
    public static string UserToolsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaDor", "Tools", "rclone");
    public static string PrivateConfigDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaDor", "Secrets");
    public static string PrivateConfigPath => Path.Combine(PrivateConfigDirectory, "rclone.conf");

    /// <summary>
    /// Returns the text with leading BOMs stripped. It throws InvalidDataException for blank,
    /// NUL-containing or encrypted input, and for input over 131072 characters.
    /// </summary>
    public static string ValidateConfig(string source)
    {
        if (string.IsNullOrWhiteSpace(source) || source.Length > 131072 || source.Contains('\0')) throw new InvalidDataException("Пустая или слишком большая конфигурация rclone.");
        string text = source.TrimStart('\uFEFF');
        if (text.StartsWith("RCLONE_ENCRYPT_V", StringComparison.Ordinal)) throw new InvalidDataException("Зашифрованный rclone.conf требует отдельной настройки пароля.");
        // Matches lines that hold only a bracketed name, so "[ Yandex ]" trims to "Yandex" and
        // passes the case-insensitive test, while "[yandex]" followed by "[other]" counts 2 and is
        // rejected.
        MatchCollection sections = Regex.Matches(text, @"(?m)^\s*\[([^\]\r\n]+)\]\s*$");
        if (sections.Count != 1 || !string.Equals(sections[0].Groups[1].Value.Trim(), "yandex", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Импортируйте конфигурацию с единственным подключением [yandex]. Другие remote могут раскрыть доступ к сторонним облакам.");
        bool typeOk = Regex.IsMatch(text, @"(?im)^\s*type\s*=\s*yandex\s*$");
        // A line "token =" with nothing after it fails, because at least one non-space character
        // must follow the equals sign.
        bool tokenOk = Regex.IsMatch(text, @"(?im)^\s*token\s*=\s*\S+");
        if (!typeOk || !tokenOk) throw new InvalidDataException("В секции [yandex] должен быть тип yandex и OAuth-токен.");
        return text;
    }

    /// <summary>
    /// Returns the exit code and stdout; stderr is read but discarded. Arguments go through
    /// ArgumentList, so each one reaches the process as a separate argument without manual quoting.
    /// </summary>
    private static async Task<(int Code, string Output)> RunAsync(string executable, IEnumerable<string> args, int timeoutSeconds = 240)
    {
        var psi = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить процесс.");
        // Both pipes are drained before waiting, so a child that fills an unread pipe buffer
        // cannot stall until the timeout.
        Task<string> stdout = proc.StandardOutput.ReadToEndAsync();
        Task<string> stderr = proc.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        try { await proc.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { if (!proc.HasExited) proc.Kill(entireProcessTree: true); throw new TimeoutException("Превышено время ожидания операции."); }
        await stderr;
        return (proc.ExitCode, await stdout);
    }

    /// <summary>
    /// Устанавливает rclone для текущего пользователя встроенным PowerShell-сценарием
    /// и проверяет, что установленный rclone.exe запускается.
    /// </summary>
    public static async Task<string> InstallAsync(string? archiveForTest = null)
    {
        const string ScriptResource = "TorvaDor.Install-Rclone.ps1";
        using Stream script = Assembly.GetExecutingAssembly().GetManifestResourceStream(ScriptResource)
            ?? throw new FileNotFoundException("Ресурс установщика rclone не найден.");
        // The script is copied to a uniquely named temp file because powershell -File needs a path
        // on disk; the finally block deletes it and ignores IOException.
        string tempScript = Path.Combine(Path.GetTempPath(), "PelreRia-Install-Rclone-" + Guid.NewGuid().ToString("N") + ".ps1");
        try
        {
            using (var file = File.Create(tempScript)) await script.CopyToAsync(file);
            var args = new List<string> { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", tempScript, "-Destination", UserToolsDirectory };
            // A supplied archive path is forwarded to the script as -ArchivePath.
            if (!string.IsNullOrEmpty(archiveForTest)) { args.Add("-ArchivePath"); args.Add(archiveForTest); }
            var result = await RunAsync("powershell.exe", args, 300);
            string dest = Path.Combine(UserToolsDirectory, "rclone.exe");
            // Success needs both a zero exit code and rclone.exe present at the destination.
            if (result.Code != 0 || !File.Exists(dest)) throw new IOException("Не удалось установить rclone. Проверьте подключение к интернету и права пользователя.");
            var versionCheck = await RunAsync(dest, new[] { "version" }, 15);
            if (versionCheck.Code != 0) throw new IOException("Проверка установленного rclone.exe не удалась.");
            return dest;
        }
        finally { try { File.Delete(tempScript); } catch (IOException) { } }
    }

    /// <summary>
    /// Creates the directory, then has icacls drop inherited entries and replace grants with full
    /// control for the current user's SID, SYSTEM (S-1-5-18) and Administrators (S-1-5-32-544). The
    /// (OI)(CI) flags carry these grants down to files and subfolders, and the leading asterisk
    /// marks each entry as a SID.
    /// </summary>
    private static void SetPrivateAcl(string directory)
    {
        string userSid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("Не удалось определить учётную запись Windows.");
        Directory.CreateDirectory(directory);
        var psi = new ProcessStartInfo("icacls.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (string arg in new[] { directory, "/inheritance:r", "/grant:r", "*" + userSid + ":(OI)(CI)F", "*S-1-5-18:(OI)(CI)F", "*S-1-5-32-544:(OI)(CI)F" }) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new IOException("Не удалось защитить конфигурацию.");
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(); Task<string> stderr = process.StandardError.ReadToEndAsync();
        // Waits up to 15 seconds and kills icacls if it runs longer; a nonzero exit becomes
        // UnauthorizedAccessException.
        if (!process.WaitForExit(15000)) { process.Kill(entireProcessTree: true); throw new TimeoutException("Настройка разрешений Windows не завершилась."); }
        Task.WaitAll(stdout, stderr);
        if (process.ExitCode != 0) throw new UnauthorizedAccessException("Windows не удалось ограничить доступ к каталогу конфигурации.");
    }

    public static string ImportConfig(string content, string? privateDirectoryForTest = null)
    {
        // Validation runs first, so rejected content throws before the directory is created or its
        // permissions change.
        string valid = ValidateConfig(content);
        string destinationDirectory = privateDirectoryForTest ?? PrivateConfigDirectory;
        string target = Path.Combine(destinationDirectory, "rclone.conf");
        SetPrivateAcl(destinationDirectory);
        // The temp file sits in the already-restricted directory, so it gets the same permissions;
        // moving it over rclone.conf replaces the target in one step.
        string temporary = Path.Combine(destinationDirectory, "rclone-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporary, valid, new UTF8Encoding(false));
            File.Move(temporary, target, overwrite: true);
            return target;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Returns false when either file is missing or any exception occurs, including a timeout. It
    /// returns true only when rclone about on the yandex: remote exits with code 0 within the
    /// 35-second process limit.
    /// </summary>
    public static async Task<bool> CheckAsync(string exe, string conf)
    {
        if (!File.Exists(exe) || !File.Exists(conf)) return false;
        try { var result = await RunAsync(exe, new[] { "about", "yandex:", "--config", conf, "--json", "--timeout", "15s" }, 35); return result.Code == 0; }
        catch (Exception) { return false; }
    }
}
