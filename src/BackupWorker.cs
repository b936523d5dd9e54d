/*
 * Backs up a configured list of database directories to Yandex Disk through the external 7-Zip and
 * rclone tools, driven by settings.json and a per-base state.json under a working folder.
 * ExecuteAsync takes a lock file, loads settings and state, checks the tools and the cloud
 * connection, then for each selected base decides from size and modification time whether it
 * changed. A changed base is zipped, tested, uploaded, and checked by size and MD5, and older
 * versions are then rotated out. RunCmd runs every external command with a time limit and optional
 * progress parsing. Each run ends by uploading a spreadsheet inventory and saving a run summary.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;

namespace TorvaDor;

public static class BackupWorker
{
    /// <summary>
    /// The PELRERIA_BACKUP_HOME environment variable, when set, replaces the default TorvaDor
    /// folder under local application data; settings, state, logs, lock and cancel files all live
    /// here.
    /// </summary>
    internal static string Home => Environment.GetEnvironmentVariable("PELRERIA_BACKUP_HOME")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaDor");
    private static string StateFile => Path.Combine(Home, "state.json");
    private static string SettingsFile => Path.Combine(Home, "settings.json");
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    // Set at the start of each run: only the window's forced run of one directory heeds its
    // cancel file.
    private static bool cancellable;
    /// <summary>
    /// Replaces every character that is invalid in a file name with an underscore and caps the
    /// result at 75 characters, so "a:b" becomes "a_b"; a blank or whitespace-only name becomes
    /// "Unknown".
    /// </summary>
    private static string Safe(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "Unknown" : name[..Math.Min(75, name.Length)];
    }
    /// <summary>
    /// Turns backslashes into slashes and trims slashes at both ends, so "\Backups\Daily\" becomes
    /// "Backups/Daily" for use after the "yandex:" remote prefix.
    /// </summary>
    private static string Cloud(string path) => path.Replace('\\', '/').Trim('/');
    /// <summary>
    /// Writes to a ".new" file first and then moves it over state.json, so a failure during the
    /// write leaves the previous state file intact.
    /// </summary>
    private static void SaveState(Dictionary<string, CloudRecord> state)
    {
        Directory.CreateDirectory(Home);
        string tmp = StateFile + ".new";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, Opt));
        File.Move(tmp, StateFile, true);
    }
    /// <summary>
    /// Runs an external program and returns its exit code with stdout and stderr joined by a
    /// newline. If the limit expires, it kills the process tree and throws TimeoutException. In a
    /// cancellable run it throws OperationCanceledException when the cancel file appears. The
    /// optional progress callback receives a percentage and a line of up to 150 characters.
    /// </summary>
    private static async Task<(int Exit, string Output)> RunCmd(string exe, string[] args, TimeSpan limit,
        Action<int?, string>? progress = null)
    {
        using var p = new Process();
        p.StartInfo = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList passes each argument as given, so paths with spaces need no manual quoting.
        foreach (string a in args) p.StartInfo.ArgumentList.Add(a);
        if (!p.Start()) throw new InvalidOperationException("Failed to start " + exe);
        using CancellationTokenSource cts = new(limit);
        // Collects one stream line by line. The stored output is no longer appended to after it
        // reaches 128000 characters, and a single line keeps at most 4000 characters, so chatty
        // tools cannot grow memory without bound.
        async Task<string> ReadStream(StreamReader stream)
        {
            StringBuilder output = new(), line = new();
            char[] buffer = new char[512];
            while (true)
            {
                int count = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cts.Token);
                if (count <= 0) break;
                for (int i = 0; i < count; i++)
                {
                    char ch = buffer[i];
                    // CR, LF and backspace all end a line, and empty lines are skipped. A CRLF
                    // pair therefore gives one line, and each progress refresh, CR-only or
                    // 7-Zip's backspace-erased one, becomes its own line.
                    if (ch == '\r' || ch == '\n' || ch == '\b')
                    {
                        if (line.Length == 0) continue;
                        string text = line.ToString();
                        line.Clear();
                        if (output.Length < 128000) output.AppendLine(text);
                        if (progress != null)
                        {
                            // The lookbehind stops a match inside a longer number: "  45% 3 -
                            // file" reports 45, while "1234%" gives no match. A value such as
                            // "150%" is reported as 100.
                            var match = System.Text.RegularExpressions.Regex.Match(text, @"(?<!\d)(\d{1,3})\s*%");
                            if (match.Success && int.TryParse(match.Groups[1].Value, out int value))
                                progress(Math.Min(100, value), text.Length > 150 ? text[..150] : text);
                        }
                    }
                    else if (line.Length < 4000) line.Append(ch);
                }
            }
            // Text after the last line break is kept in the output but is not passed to the
            // progress callback.
            if (line.Length > 0) output.AppendLine(line.ToString());
            return output.ToString();
        }
        // Both streams are read at the same time so that neither redirected pipe fills up and
        // blocks the child process while the other is being read.
        var stdout = ReadStream(p.StandardOutput);
        var stderr = ReadStream(p.StandardError);
        try
        {
            Task finished = p.WaitForExitAsync(cts.Token);
            while (!finished.IsCompleted)
            {
                // In a cancellable run the cancel file is polled every 250 ms. The throw below lands
                // in this method's own catch, which rethrows it as a cancellation.
                if (cancellable && File.Exists(Path.Combine(Home, "cancel.request")))
                {
                    if (!p.HasExited) p.Kill(true);
                    throw new OperationCanceledException("Backup was cancelled by the user");
                }
                // WhenAny never throws here. A timeout surfaces when the faulted exit task is
                // awaited below, or when the delay task is cancelled and the loop exits.
                await Task.WhenAny(finished, Task.Delay(250, cts.Token));
            }
            await finished;
            string[] streams = await Task.WhenAll(stdout, stderr);
            return (p.ExitCode, streams[0] + "\n" + streams[1]);
        }
        catch (OperationCanceledException)
        {
            // A timeout and a cancel both arrive as OperationCanceledException; the presence of
            // the cancel file decides which exception the caller sees.
            if (!p.HasExited) p.Kill(true);
            if (cancellable && File.Exists(Path.Combine(Home, "cancel.request"))) throw new OperationCanceledException("User cancelled the backup operation");
            throw new TimeoutException("Timed out: " + Path.GetFileName(exe));
        }
    }
    /// <summary>
    /// rclone lsjson returns an array of entries, so the Size of the first element is taken; a
    /// single object is also accepted. A missing Size property or an empty array throws, and the
    /// caller treats that as not verified.
    /// </summary>
    private static long JsonSize(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var item = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement[0] : doc.RootElement;
        return item.GetProperty("Size").GetInt64();
    }
    /// <summary>
    /// A non-zero exit or a missing hash throws instead of returning false, so the caller's catch
    /// records the tool output as the failure reason. The regex takes the first 32-digit hex value
    /// at the start of a line. The comparison ignores case because Convert.ToHexString produces
    /// uppercase digits.
    /// </summary>
    private static async Task<bool> VerifyRemoteMd5(string rclone, string config, string remote, string localZip)
    {
        var hash = await RunCmd(rclone, ["md5sum", remote, "--config", config], TimeSpan.FromMinutes(3), null);
        if (hash.Exit != 0) throw new IOException("Cloud MD5 verification unavailable: " + hash.Output);
        var match = System.Text.RegularExpressions.Regex.Match(hash.Output, @"(?im)^\s*([0-9a-f]{32})\s+");
        if (!match.Success) throw new IOException("Cloud MD5 hash was not returned");
        using var stream = File.OpenRead(localZip);
        string localHash = Convert.ToHexString(MD5.HashData(stream));
        return string.Equals(localHash, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns true only when the listing succeeds and the remote size equals ArchiveBytes exactly.
    /// Any tool or parse failure yields false.
    /// </summary>
    private static async Task<bool> IsCloudFile(string rclone, string config, CloudVersion v)
    {
        var listing = await RunCmd(rclone, ["lsjson", v.Remote, "--config", config], TimeSpan.FromMinutes(2), null);
        if (listing.Exit != 0) return false;
        try { return JsonSize(listing.Output) == v.ArchiveBytes; } catch { return false; }
    }
    /// <summary>
    /// Builds one sheet with a row for every configured base, enabled or not, and saves it to path.
    /// It reads the database file's size and date, the last upload, the version count and the
    /// latest remote from state. The last column shows this run's status, or a default text that
    /// depends on whether the database file exists.
    /// </summary>
    private static void WriteInventory(BackupSettings cfg, Dictionary<string, CloudRecord> state,
        Dictionary<string, string> currentStatus, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Базы 1С");
        string[] headers = ["№", "Название базы в 1С", "Исходный каталог", "В резервировании", "Размер 1Cv8.1CD (МБ)",
            "Дата изменения базы", "Последний успешный бэкап", "Версий сохранено", "Путь последнего архива в облаке", "Результат проверки"];
        for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        int r = 2;
        foreach (var b in cfg.Bases)
        {
            string file = Path.Combine(b.Directory, "1Cv8.1CD");
            bool exists = File.Exists(file);
            FileInfo? fi = exists ? new(file) : null;
            string key = BackupIdentity.Key(cfg, b.Directory, b.Name);
            state.TryGetValue(key, out var rec);
            ws.Cell(r, 1).Value = r - 1; ws.Cell(r, 2).Value = b.Name; ws.Cell(r, 3).Value = b.Directory;
            ws.Cell(r, 4).Value = b.Enabled ? "Да" : "Нет";
            // Size is shown in MiB to two decimals: 1572864000 bytes gives 1500.
            if (fi != null) ws.Cell(r, 5).Value = Math.Round(fi.Length / 1048576.0, 2);
            ws.Cell(r, 6).Value = fi?.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") ?? "Не найден";
            ws.Cell(r, 7).Value = rec?.UploadedAt ?? "";
            ws.Cell(r, 8).Value = rec?.Versions?.Count ?? 0;
            ws.Cell(r, 9).Value = rec?.Remote ?? "";
            ws.Cell(r, 10).Value = currentStatus.GetValueOrDefault(key, exists ? "Без проверки" : "Не найден");
            r++;
        }
        var header = ws.Range(1, 1, 1, 10); header.Style.Fill.BackgroundColor = XLColor.FromHtml("#183153");
        header.Style.Font.FontColor = XLColor.White; header.Style.Font.Bold = true;
        // The filter and row-height ranges reach at least row 2, so a settings file with no bases
        // still produces a valid range.
        ws.SheetView.FreezeRows(1); ws.Range(1, 1, Math.Max(2, r - 1), 10).SetAutoFilter();
        ws.Columns(1, 1).Width = 6; ws.Column(2).Width = 34; ws.Column(3).Width = 55; ws.Column(4).Width = 18;
        ws.Column(5).Width = 23; ws.Column(6).Width = 22; ws.Column(7).Width = 25; ws.Column(8).Width = 17;
        ws.Column(9).Width = 70; ws.Column(10).Width = 24; ws.Rows(1, Math.Max(2, r - 1)).Height = 22;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        wb.SaveAs(path);
    }
    /// <summary>
    /// Returns 0 when every step succeeded, 1 when some base or the inventory upload failed, 2 on a
    /// fatal error, and 3 when another run holds the lock. Without dryRun the caller must pass
    /// explicitOffline. onlyDirectory limits the run to one base, matched case-insensitively, and
    /// force skips the unchanged check.
    /// </summary>
    public static async Task<int> ExecuteAsync(bool dryRun, bool explicitOffline, string onlyDirectory = "", bool force = false)
    {
        Directory.CreateDirectory(Home);
        FileStream lockStream;
        try
        {
            // FileShare.None makes a second process fail to open the lock while this run holds it;
            // the stream stays open until the method returns.
            lockStream = new(Path.Combine(Home, "worker.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            Console.Error.WriteLine("Another backup is running");
            return 3;
        }
        using FileStream runLock = lockStream;
        string logPath = Path.Combine(Home, "Logs");
        Directory.CreateDirectory(logPath);
        using StreamWriter log = new(Path.Combine(logPath, $"backup_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log"), false, Encoding.UTF8) { AutoFlush = true };
        void Log(string s) { string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}"; log.WriteLine(line); Console.WriteLine(line); }
        BackupRunSummary? summary = null;
        // Progress output and the cancel file are used only for a forced, non-dry run of a single
        // directory, which is the combination the window starts.
        bool ownsProgress = force && !dryRun && !string.IsNullOrWhiteSpace(onlyDirectory);
        cancellable = ownsProgress;
        try
        {
            // Missing settings or state files, or JSON that deserializes to null, give empty
            // defaults instead of failing the run.
            BackupSettings cfg = File.Exists(SettingsFile) ? JsonSerializer.Deserialize<BackupSettings>(File.ReadAllText(SettingsFile), Opt) ?? new() : new();
            Dictionary<string, CloudRecord> state = File.Exists(StateFile) ? JsonSerializer.Deserialize<Dictionary<string, CloudRecord>>(File.ReadAllText(StateFile), Opt) ?? new() : new();
            Dictionary<string, string> currentStatus = new();
            summary = new()
            {
                Client = cfg.Client, Source = Home, StartedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                SelectedCount = cfg.Bases.Count(b => b.Enabled)
            };
            // An early summary is saved before any checks, so a fatal failure during the checks
            // still leaves a report with a start time.
            BackupReport.Save(Home, summary);
            if (ownsProgress)
            {
                string cancelFile = Path.Combine(Home, "cancel.request");
                // A cancel file left over from an earlier run is removed first; otherwise this run
                // would stop at its first external command.
                if (File.Exists(cancelFile)) File.Delete(cancelFile);
                ProgressWriter.Begin(Home);
                ProgressWriter.Update("Проверка соединения", null, "Проверяем авторизацию Яндекс.Диска...");
            }
            var selected = cfg.Bases.Where(b => b.Enabled
                && (string.IsNullOrEmpty(onlyDirectory) || string.Equals(b.Directory, onlyDirectory, StringComparison.OrdinalIgnoreCase))).ToList();
            summary.SelectedCount = selected.Count;
            int errors = 0; string yadisk = "yandex:" + Cloud(cfg.CloudFolder);
            // These precondition checks throw into the outer catch, so a missing flag, tool or
            // authorization ends the run as FATAL with exit code 2, and no base is touched.
            if (!dryRun && !explicitOffline) throw new InvalidOperationException("--confirm-offline required");
            if (!dryRun && (!File.Exists(cfg.RcloneExe) || !File.Exists(cfg.RcloneConfig))) throw new FileNotFoundException("Missing rclone authorization");
            string sevenZip = Environment.GetEnvironmentVariable("PELRERIA_7ZIP_EXE") ?? @"C:\Program Files\7-Zip\7z.exe";
            if (!dryRun && !File.Exists(sevenZip)) throw new FileNotFoundException("Missing 7-Zip");
            // rclone about acts as a connection and authorization check; a non-zero exit stops the
            // whole run before any base is processed.
            if (!dryRun) { var about = await RunCmd(cfg.RcloneExe, ["about", "yandex:", "--config", cfg.RcloneConfig, "--json", "--retries", "2"], TimeSpan.FromMinutes(2), null); if (about.Exit != 0) throw new IOException("Yandex unavailable: " + about.Output); }
            Log($"START count={selected.Count} dryRun={dryRun} force={force} retention={cfg.RetentionVersions}");
            if (ownsProgress) ProgressWriter.Update("Проверка базы", null, "Проверяем доступность выбранной базы...");
            foreach (var b in selected)
            {
                string file = Path.Combine(b.Directory, "1Cv8.1CD"); var key = BackupIdentity.Key(cfg, b.Directory, b.Name);
                if (!File.Exists(file)) { errors++; currentStatus[key] = "MISSING"; summary.FailedCount++; Log("MISSING " + b.Name); summary.Bases.Add(new() { Name = b.Name, Directory = b.Directory, Status = "MISSING" }); if (ownsProgress) ProgressWriter.Update("Ошибка", null, "Файл базы не найден"); continue; }
                // A base counts as unchanged only when state has a record with the same byte size
                // and the same UTC modification ticks as the file now.
                var info = new FileInfo(file); bool changed = !(state.TryGetValue(key, out var previous) && previous.Size == info.Length && previous.ModifiedTicks == info.LastWriteTimeUtc.Ticks);
                if (!changed && !dryRun && !force)
                {
                    // previous is non-null here, because changed can only be false when the state
                    // lookup succeeded.
                    var reference = new CloudVersion { Remote = previous!.Remote, ArchiveBytes = previous.ArchiveBytes };
                    bool verified = await IsCloudFile(cfg.RcloneExe, cfg.RcloneConfig, reference);
                    if (!verified) Log("WARN previous archive missing or mismatched " + b.Name);
                    // If the recorded archive is gone from the cloud or its size differs, the base
                    // is treated as changed and uploaded again.
                    changed = !verified;
                }
                if (!changed && !force) { currentStatus[key] = "UNCHANGED"; summary.UnchangedCount++; summary.Bases.Add(new() { Name = b.Name, Directory = b.Directory, Status = "UNCHANGED", Archive = previous?.Remote ?? "", LastUpload = previous?.UploadedAt ?? "" }); Log("UNCHANGED " + b.Name); continue; }
                try
                {
                    // Opening with FileShare.None fails while another process has the database
                    // open, which marks the base BUSY and skips it.
                    using var busy = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    errors++; currentStatus[key] = "BUSY"; summary.BusyCount++; summary.Bases.Add(new() { Name = b.Name, Directory = b.Directory, Status = "BUSY" }); Log("BUSY " + b.Name);
                    if (ownsProgress) ProgressWriter.Update("Ошибка", null, "База занята");
                    continue;
                }
                // A dry run stops here, reporting as CHANGED each base that is changed or forced
                // and accessible, without archiving or uploading.
                if (dryRun) { currentStatus[key] = "CHANGED"; summary.Bases.Add(new() { Name = b.Name, Directory = b.Directory, Status = "CHANGED" }); Log("CHANGED " + b.Name + " " + info.Length); continue; }
                string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"); string dirSafe = Safe(Path.GetFileName(b.Directory));
                string zip = Path.Combine(cfg.TempFolder, $"{dirSafe}_{stamp}.zip");
                // The remote layout is "<cloud folder>/<safe name> [<safe dir>]/<safe
                // dir>_<stamp>.zip"; rotation below only deletes files under this same folder.
                string folderBase = Safe(b.Name) + " [" + dirSafe + "]";
                string remote = $"{yadisk}/{folderBase}/{Path.GetFileName(zip)}";
                long expectedBytes = info.Length; long expectedTicks = info.LastWriteTimeUtc.Ticks;
                try
                {
                    // The temp drive needs free space of the database size plus 2 GiB (2L << 30):
                    // a 5 GiB database needs 7 GiB free.
                    Directory.CreateDirectory(cfg.TempFolder); var drive = new DriveInfo(Path.GetPathRoot(zip)!); if (drive.AvailableFreeSpace < expectedBytes + (2L << 30)) throw new IOException("Not enough temporary disk space");
                    Log("ARCHIVE " + b.Name);
                    if (ownsProgress) ProgressWriter.Update("Архивация", 0, "Создаём ZIP...");
                    // -bsp1 sends 7-Zip progress to stdout and -bso0 silences its normal messages,
                    // so the stdout lines that reach the progress parser are mostly percentage
                    // updates.
                    var archive = await RunCmd(sevenZip, ["a", "-tzip", "-mx=3", "-y", "-bsp1", "-bso0", zip, file], TimeSpan.FromHours(5),
                        ownsProgress ? (pct, detail) => ProgressWriter.Update("Архивация", pct, detail) : null); if (archive.Exit != 0) throw new IOException("7z archive error " + archive.Output);
                    if (ownsProgress) ProgressWriter.Update("Проверка ZIP", null, "Проверяем целостность архива...");
                    var test = await RunCmd(sevenZip, ["t", zip], TimeSpan.FromHours(3), null); if (test.Exit != 0) throw new IOException("7z test error " + test.Output);
                    // A size or timestamp change during archiving means the ZIP may hold an
                    // inconsistent copy, so this upload is abandoned.
                    info.Refresh(); if (info.Length != expectedBytes || info.LastWriteTimeUtc.Ticks != expectedTicks) throw new IOException("Database changed during archive");
                    if (ownsProgress) ProgressWriter.Update("Загрузка в облако", 0, "Начинаем передачу архива...");
                    // The one-line stats every second carry a percentage that RunCmd's parser
                    // turns into upload progress.
                    var up = await RunCmd(cfg.RcloneExe, ["copyto", zip, remote, "--config", cfg.RcloneConfig, "--retries", "3", "--low-level-retries", "5",
                        "--stats", "1s", "--stats-one-line", "--stats-log-level", "NOTICE"], TimeSpan.FromHours(10),
                        ownsProgress ? (pct, detail) => ProgressWriter.Update("Загрузка в облако", pct, detail) : null);
                    if (up.Exit != 0) throw new IOException("Upload failed " + up.Output);
                    if (ownsProgress) ProgressWriter.Update("Проверка облака", null, "Сверяем размер файла на Яндекс.Диске...");
                    // The ZIP size is kept as ArchiveBytes so that later runs can confirm the
                    // cloud copy with IsCloudFile without downloading it.
                    long uploadedBytes = new FileInfo(zip).Length;
                    if (!await IsCloudFile(cfg.RcloneExe, cfg.RcloneConfig, new CloudVersion { Remote = remote, ArchiveBytes = uploadedBytes }))
                        throw new IOException("Cloud file size verification failed");
                    if (!await VerifyRemoteMd5(cfg.RcloneExe, cfg.RcloneConfig, remote, zip))
                        throw new IOException("Cloud MD5 checksum does not match local ZIP");
                    Log("MD5 VERIFIED " + b.Name);
                    string uploadedAt = DateTime.Now.ToString("s");
                    // The new version list starts as a copy of the previous record's list, with
                    // the new upload appended last, so index 0 is always the oldest.
                    var versions = previous?.Versions?.ToList() ?? [];
                    versions.Add(new CloudVersion { Remote = remote, ArchiveBytes = uploadedBytes, UploadedAt = uploadedAt });
                    var record = new CloudRecord { Name = b.Name, Size = expectedBytes, ModifiedTicks = expectedTicks, Remote = remote,
                        ArchiveBytes = uploadedBytes, UploadedAt = uploadedAt, Versions = versions };
                    // State is saved before rotation, so the new upload is recorded even if a
                    // later deletion fails.
                    state[key] = record; SaveState(state);
                    currentStatus[key] = "UPLOADED"; summary.UploadedCount++; summary.Bases.Add(new() { Name = b.Name, Directory = b.Directory, Status = "UPLOADED", Archive = remote, LastUpload = uploadedAt });
                    Log($"UPLOADED {b.Name} {uploadedBytes} bytes");
                    if (ownsProgress) ProgressWriter.Update("Сохранено в облаке", 100, "ZIP успешно загружен. Обновляем реестр баз...");
                    // Only 1, 2, 3 or 5 versions are accepted; any other setting falls back to 3.
                    int retention = new[] { 1, 2, 3, 5 }.Contains(cfg.RetentionVersions) ? cfg.RetentionVersions : 3;
                    // With retention 3 and four versions, the oldest is deleted and the loop stops
                    // at three. The loop never deletes the last remaining version.
                    while (record.Versions.Count > retention && record.Versions.Count > 1)
                    {
                        var old = record.Versions[0];
                        // Deletion is limited to older ZIP files inside this base's own folder
                        // that are not the current upload. Anything else stops rotation, leaving
                        // extra versions in state.
                        if (old.Remote != record.Remote && old.Remote.StartsWith(yadisk + "/" + folderBase + "/", StringComparison.Ordinal)
                            && old.Remote.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            var removed = await RunCmd(cfg.RcloneExe, ["deletefile", old.Remote, "--config", cfg.RcloneConfig], TimeSpan.FromMinutes(3), null);
                            if (removed.Exit == 0)
                            {
                                record.Versions.RemoveAt(0); SaveState(state); Log("ROTATED " + old.Remote);
                            }
                            else
                            {
                                Log("RETENTION WARN: deletion failed " + removed.Output);
                                break;
                            }
                        }
                        else
                        {
                            Log("RETENTION BLOCKED: unrecognized or latest path");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in any step, including timeouts and cancellation, marks only this
                    // base FAILED, and the loop moves on to the next base.
                    errors++; currentStatus[key] = "FAILED"; summary.FailedCount++; summary.LastError = ex.Message; summary.Bases.Add(new() { Name = b.Name, Directory = b.Directory, Status = "FAILED" }); Log("FAILED " + b.Name + " " + ex.Message);
                    if (ownsProgress) ProgressWriter.Update("Ошибка", null, ex.Message);
                }
                finally { if (File.Exists(zip)) { try { File.Delete(zip); } catch (IOException ex) { Log("CLEANUP WARN " + ex.Message); } } }
            }
            if (!dryRun)
            {
                // The inventory covers every configured base and reflects the state saved during
                // this run.
                string localXlsx = Path.Combine(Home, "Каталог_баз.xlsx"); WriteInventory(cfg, state, currentStatus, localXlsx);
                var excelUpload = await RunCmd(cfg.RcloneExe, ["copyto", localXlsx, yadisk + "/Каталог_баз.xlsx", "--config", cfg.RcloneConfig, "--retries", "3"], TimeSpan.FromMinutes(5), null);
                // Inventory upload or size-check failures raise the error count and the exit code,
                // but not FailedCount in the summary.
                if (excelUpload.Exit != 0) { errors++; Log("EXCEL UPLOAD FAILED " + excelUpload.Output); }
                else
                {
                    var excelRemote = new CloudVersion { Remote = yadisk + "/Каталог_баз.xlsx", ArchiveBytes = new FileInfo(localXlsx).Length };
                    if (!await IsCloudFile(cfg.RcloneExe, cfg.RcloneConfig, excelRemote)) { errors++; Log("EXCEL VERIFY FAILED"); }
                    else Log("EXCEL UPLOADED " + cfg.Bases.Count + " registered bases");
                }
            }
            // MISSING, BUSY, FAILED and inventory problems all count as errors, so any of them
            // yields PARTIAL_FAILURE and exit code 1.
            summary.Result = errors == 0 ? "SUCCESS" : "PARTIAL_FAILURE";
            summary.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            BackupReport.Save(Home, summary);
            Log("FINISHED errors=" + errors);
            if (ownsProgress)
                ProgressWriter.Update(errors == 0 ? "Готово" : "Ошибка", errors == 0 ? 100 : null,
                    errors == 0 ? "Резервная копия создана и загружена" : "Завершено с ошибками. Проверьте журнал.");
            return errors > 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            // summary is still null only when reading settings or state failed before it was
            // created; in that case only the log records the error.
            if (summary != null)
            {
                summary.Result = "FATAL"; summary.LastError = ex.Message;
                summary.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                BackupReport.Save(Home, summary);
            }
            if (ownsProgress) ProgressWriter.Update("Ошибка", null, ex.Message);
            Log("FATAL " + ex.Message); return 2;
        }
    }
}
