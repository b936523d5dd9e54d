/*
 * Main either runs the backup worker or opens the window, depending on the command-line flags.
 * ArchivePanel lists the ZIP archives under the configured Yandex.Disk folder by running rclone as
 * a child process. It downloads a chosen archive through a side file whose size is checked against
 * the listing. BackupSettings and BaseInfo carry the configuration, and BackupIdentity hashes each
 * base's local file and cloud location into a stable key. BackupReport and ProgressWriter share
 * status between processes through JSON files that are written to a side file and then moved over
 * the target, so a reader only ever sees a whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ClosedXML.Excel;

namespace TorvaDor {
    /// <summary>
    /// Each action reads fresh settings through the delegate, so edits made on another tab apply on
    /// the next click. Buttons are disabled while rclone runs and are re-enabled in finally blocks,
    /// even after a failure.
    /// </summary>
    public sealed class ArchivePanel : UserControl {
        /// <summary>
        /// One grid row; the columns bind to these properties by name, so renaming a property
        /// silently empties its column.
        /// </summary>
        public sealed class ArchiveItem {
            public string Database { get; set; } = "";
            public string Date { get; set; } = "";
            public string Path { get; set; } = "";
            public long Bytes { get; set; }
            /// <summary>
            /// Bytes are shown in mebibytes with one decimal in Russian formatting, e.g. 1572864
            /// bytes gives 1.5, displayed as "1,5".
            /// </summary>
            public string Megabytes => (Bytes/(1024.0*1024.0)).ToString("N1", CultureInfo.GetCultureInfo("ru-RU"));
        }
        private readonly Func<BackupSettings> settings;
        private readonly DataGridView table = new();
        private readonly Label summary = new();
        private readonly BindingSource binding = new();
        private readonly Button refresh = new() { Text="Обновить список", Width=180, Height=36 };
        private readonly Button download = new() { Text="Скачать выбранный ZIP", Width=215, Height=36 };
        private readonly Button createFolder = new() { Text="Создать папку клиента", Width=210, Height=36 };
        /// <summary>
        /// The grid reads through the BindingSource, so clearing or adding items here updates the
        /// table directly.
        /// </summary>
        private readonly BindingList<ArchiveItem> items = new();
        public ArchivePanel(Func<BackupSettings> getSettings) {
            settings=getSettings; Dock=DockStyle.Fill; BackColor=ColorTranslator.FromHtml("#F6F8FC");
            var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=68,Padding=new Padding(14,12,0,0),WrapContents=false};
            refresh.Margin=new Padding(5); download.Margin=new Padding(5); createFolder.Margin=new Padding(5);
            top.Controls.Add(refresh); top.Controls.Add(download); top.Controls.Add(createFolder);
            // The button stays hidden until a refresh reports that the cloud folder does not
            // exist.
            createFolder.Visible=false;
            summary.Text="Здесь отображаются ZIP-архивы из выбранной папки клиента на Яндекс.Диске.";
            summary.Dock=DockStyle.Top; summary.Height=52; summary.Padding=new Padding(20,9,10,0);
            table.Dock=DockStyle.Fill; table.ReadOnly=true; table.AllowUserToAddRows=false; table.AllowUserToDeleteRows=false;
            table.RowHeadersVisible=false; table.AutoGenerateColumns=false; table.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
            table.MultiSelect=false; table.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
            table.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Database",HeaderText="База 1С",FillWeight=115});
            table.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Date",HeaderText="Дата архива",FillWeight=75});
            table.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Megabytes",HeaderText="Размер, МБ",FillWeight=55});
            table.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Path",HeaderText="Имя ZIP в облаке",FillWeight=205});
            binding.DataSource=items; table.DataSource=binding;
            // The Fill table is added first and the top panel last, because WinForms docks from
            // the last-added control: the buttons take the top edge, the summary sits below them,
            // and the table fills the rest.
            Controls.Add(table); Controls.Add(summary); Controls.Add(top);
            refresh.Click += async (_,_) => await RefreshAsync();
            download.Click += async (_,_) => await DownloadSelectedAsync();
            createFolder.Click += async (_,_) => await CreateFolderAsync();
        }
        /// <summary>
        /// Surrounding spaces and slashes are stripped, so " /backup/Client/ " becomes
        /// "yandex:backup/Client".
        /// </summary>
        private static string RemotePath(BackupSettings cfg) => "yandex:"+cfg.CloudFolder.Trim().Trim('/');
        /// <summary>
        /// Passing ArgumentList entries keeps each argument whole, so a folder with spaces such as
        /// the default "backup/Новый клиент" reaches rclone as a single argument.
        /// </summary>
        private async Task<(int Code,string Out,string Err)> RunRclone(string exe, IEnumerable<string> args, int seconds=120) {
            var info=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,
                StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
            foreach(var a in args) info.ArgumentList.Add(a);
            using var proc=Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить rclone");
            // Both streams are drained before waiting; otherwise a child that fills a pipe buffer
            // would block forever and the wait would only end at the timeout.
            var stdout=proc.StandardOutput.ReadToEndAsync(); var stderr=proc.StandardError.ReadToEndAsync();
            using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            try { await proc.WaitForExitAsync(cts.Token); }
            catch(OperationCanceledException) { if(!proc.HasExited) proc.Kill(true); throw new TimeoutException("Превышено время ожидания Яндекс.Диска"); }
            return (proc.ExitCode,await stdout,await stderr);
        }
        public async Task RefreshAsync() {
            var cfg=settings();
            // Both the rclone executable and its config file must exist, or nothing is started.
            if(!File.Exists(cfg.RcloneExe) || !File.Exists(cfg.RcloneConfig)) {
                MessageBox.Show("Сначала настройте подключение rclone во вкладке Яндекс.Диск.","Подключение"); return;
            }
            // The list is emptied up front, so a failed refresh leaves an empty table rather than
            // stale rows.
            refresh.Enabled=download.Enabled=false; createFolder.Visible=false; items.Clear(); summary.Text="Загружаю список архивов из "+cfg.CloudFolder+"...";
            try {
                // lsjson with --recursive and --files-only returns a JSON array of every file
                // under the folder, with paths relative to it; the listing gets 180 seconds.
                var result=await RunRclone(cfg.RcloneExe,new[]{"lsjson",RemotePath(cfg),"--recursive","--files-only","--config",cfg.RcloneConfig},180);
                if(result.Code!=0) {
                    var err=result.Err.Trim();
                    // Only this stderr text is treated as a missing folder and offers the create
                    // button; any other failure goes to the catch below.
                    if(err.Contains("directory not found",StringComparison.OrdinalIgnoreCase)) {
                        summary.Text="Папка «"+cfg.CloudFolder+"» ещё не создана на Яндекс.Диске. Проверьте путь во вкладке Яндекс.Диск или создайте папку.";
                        createFolder.Visible=true; return;
                    }
                    throw new IOException(err);
                }
                var found=new List<ArchiveItem>();
                using var doc=JsonDocument.Parse(result.Out);
                foreach(var e in doc.RootElement.EnumerateArray()) {
                    var path=e.GetProperty("Path").GetString() ?? "";
                    if(!path.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)) continue;
                    var name=Path.GetFileName(path);
                    // Names stamped yyyy-MM-dd_HH-mm-ss get that stamp with the underscore turned
                    // into a space; unstamped names get an empty date.
                    var date=System.Text.RegularExpressions.Regex.Match(name,@"(\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2})");
                    var formatted=date.Success ? date.Groups[1].Value.Replace('_',' ') : "";
                    var parts=path.Split('/',StringSplitOptions.RemoveEmptyEntries);
                    // The base is the parent folder of the ZIP, e.g. "Base/a.zip" gives "Base",
                    // while a ZIP at the folder root gives "Неизвестная база".
                    found.Add(new ArchiveItem{Database=parts.Length>=2?parts[^2]:"Неизвестная база",Date=formatted,Path=path,
                        Bytes=e.GetProperty("Size").GetInt64()});
                }
                items.Clear();
                // The zero-padded date text sorts chronologically as a string, so the newest comes
                // first and undated archives ("") go last; ties are ordered by base name.
                foreach(var item in found.OrderByDescending(x=>x.Date).ThenBy(x=>x.Database)) items.Add(item);
                summary.Text=$"Найдено архивов: {items.Count}. Выберите версию и нажмите «Скачать выбранный ZIP». Рабочие базы автоматически не перезаписываются.";
            } catch(Exception ex) {
                summary.Text="Не удалось получить список архивов: проверьте соединение и авторизацию."; MessageBox.Show(ex.Message,"Яндекс.Диск",MessageBoxButtons.OK,MessageBoxIcon.Error);
            } finally { refresh.Enabled=download.Enabled=true; }
        }
        private async Task CreateFolderAsync() {
            var cfg=settings();
            // Only folders under "backup/" may be created; the default CloudFolder passes this
            // check.
            if(string.IsNullOrWhiteSpace(cfg.CloudFolder) || !cfg.CloudFolder.StartsWith("backup/",StringComparison.OrdinalIgnoreCase)) {
                MessageBox.Show("Укажите папку клиента внутри backup/ во вкладке Яндекс.Диск."); return;
            }
            if(MessageBox.Show("Создать новую папку на Яндекс.Диске?\n\n"+cfg.CloudFolder+"\n\nСуществующие файлы затронуты не будут.",
                "Создание папки клиента",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
            refresh.Enabled=download.Enabled=createFolder.Enabled=false;
            try {
                // mkdir uses the default 120-second limit.
                var result=await RunRclone(cfg.RcloneExe,new[]{"mkdir",RemotePath(cfg),"--config",cfg.RcloneConfig});
                if(result.Code!=0) throw new IOException(result.Err);
                // RefreshAsync hides the create button again at its start, so it only reappears if
                // the folder is still reported missing.
                await RefreshAsync();
            } catch(Exception ex) {
                MessageBox.Show(ex.Message,"Создание папки",MessageBoxButtons.OK,MessageBoxIcon.Error);
            } finally { refresh.Enabled=download.Enabled=createFolder.Enabled=true; }
        }
        private async Task DownloadSelectedAsync() {
            // A null current row or a row without an ArchiveItem shows a prompt instead of
            // starting a download.
            if(table.CurrentRow?.DataBoundItem is not ArchiveItem selected) { MessageBox.Show("Выберите архив в таблице."); return; }
            var cfg=settings();
            using var save=new SaveFileDialog{Title="Куда скачать резервную копию",Filter="ZIP-архив (*.zip)|*.zip",
                FileName=Path.GetFileName(selected.Path),OverwritePrompt=true,AddExtension=true};
            if(save.ShowDialog()!=DialogResult.OK) return;
            if(!save.FileName.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)) {
                MessageBox.Show("Можно скачать только ZIP-архив."); return;
            }
            // rclone writes to "<target>.downloading", so the chosen file is replaced only by a
            // complete, size-checked copy.
            var partial=save.FileName+".downloading"; download.Enabled=refresh.Enabled=false; summary.Text="Скачиваю "+selected.Path+"...";
            try {
                // A leftover side file from an earlier attempt is removed, so this copy starts
                // fresh.
                if(File.Exists(partial)) File.Delete(partial);
                // selected.Path is relative to the cloud folder, as lsjson returned it.
                var source=RemotePath(cfg)+"/"+selected.Path;
                // copyto writes to exactly this file name, retrying up to three times within one
                // hour.
                var result=await RunRclone(cfg.RcloneExe,new[]{"copyto",source,partial,"--config",cfg.RcloneConfig,"--retries","3"},3600);
                if(result.Code!=0) throw new IOException(result.Err);
                // The size from the listing is the only integrity check made here.
                if(new FileInfo(partial).Length!=selected.Bytes) throw new IOException("Размер скачанного ZIP отличается от облачного");
                // Overwrite is allowed because the save dialog has already asked before replacing
                // an existing file.
                File.Move(partial,save.FileName,true);
                summary.Text="Архив скачан: "+save.FileName;
                MessageBox.Show("Скачивание завершено.\n\n"+save.FileName+"\n\n"
                    +"Для восстановления распакуйте в отдельный каталог. Не заменяйте рабочую базу без проверки.",
                    "Готово",MessageBoxButtons.OK,MessageBoxIcon.Information);
            } catch(Exception ex) {
                summary.Text="Ошибка скачивания"; MessageBox.Show(ex.Message,"Скачивание",MessageBoxButtons.OK,MessageBoxIcon.Error);
            } finally { try { if(File.Exists(partial)) File.Delete(partial); } catch(IOException) {} download.Enabled=refresh.Enabled=true; }
        }
    }
    public static class BackupIdentity {
        /// <summary>
        /// The key is the lowercase SHA-256 hex (64 characters) of "&lt;lowercased full path of
        /// 1Cv8.1CD&gt;|yandex:&lt;folder&gt;/&lt;safe name&gt; [&lt;safe directory name&gt;]".
        /// Moving the base or changing the cloud folder or the name therefore yields a new key.
        /// </summary>
        public static string Key(BackupSettings settings,string directory,string name) {
            var source=Path.GetFullPath(Path.Combine(directory,"1Cv8.1CD")).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
            var remote=settings.CloudFolder.Trim().Trim('/').Replace('\\','/');
            var value=source+"|yandex:"+remote+"/"+Safe(name)+" ["+Safe(Path.GetFileName(directory))+"]";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }
        /// <summary>
        /// Characters invalid in file names become '_', e.g. "a:b" gives "a_b". Blank input gives
        /// "Unknown", and anything longer than 75 characters is cut to its first 75.
        /// </summary>
        public static string Safe(string name) {
            foreach(var ch in Path.GetInvalidFileNameChars()) name=name.Replace(ch,'_');
            return string.IsNullOrWhiteSpace(name)?"Unknown":(name.Length<=75?name:name[..75]);
        }
    }
    /// <summary>
    /// Serialized by BackupReport.Save; Result starts as "RUNNING" and the counts are per-base
    /// tallies of a run.
    /// </summary>
    public sealed class BackupRunSummary {
        public string Schema { get; set; } = "1.1";
        public string Client { get; set; } = "";
        public string Source { get; set; } = "";
        public string StartedAt { get; set; } = "";
        public string FinishedAt { get; set; } = "";
        public string Result { get; set; } = "RUNNING";
        public int SelectedCount { get; set; }
        public int UploadedCount { get; set; }
        public int UnchangedCount { get; set; }
        public int BusyCount { get; set; }
        public int FailedCount { get; set; }
        public string LastError { get; set; } = "";
        public List<BaseRunStatus> Bases { get; set; } = new();
    }
    public sealed class BaseRunStatus {
        public string Name { get; set; } = "";
        public string Directory { get; set; } = "";
        public string Status { get; set; } = "";
        public string Archive { get; set; } = "";
        public string LastUpload { get; set; } = "";
    }
    public static class BackupReport {
        /// <summary>
        /// Indented output keeps status.json readable by hand.
        /// </summary>
        private static readonly JsonSerializerOptions Opt=new(){WriteIndented=true};
        /// <summary>
        /// This folder sits under the machine-wide common application data folder, and Save writes
        /// to it only if it already exists.
        /// </summary>
        public static string PublicDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"PelreRia","BackupManagerStatus");
        public static string PublicFile => Path.Combine(PublicDirectory,"status.json");
        public static string LocalFile(string home)=>Path.Combine(home,"status.json");
        /// <summary>
        /// A failure writing the local copy propagates to the caller, while access or I/O errors on
        /// the public copy are swallowed.
        /// </summary>
        public static void Save(string home,BackupRunSummary summary) {
            var json=JsonSerializer.Serialize(summary,Opt);
            SafeWrite(LocalFile(home),json);
            try { if(Directory.Exists(PublicDirectory)) SafeWrite(PublicFile,json); }
            catch(UnauthorizedAccessException) {} catch(IOException) {}
        }
        /// <summary>
        /// Writing to "&lt;target&gt;.new" as UTF-8 without BOM and then moving it over the target
        /// means a reader gets either the old file or the new one, never half of one.
        /// </summary>
        internal static void SafeWrite(string target,string content) { Directory.CreateDirectory(Path.GetDirectoryName(target)!); var tmp=target+".new"; File.WriteAllText(tmp,content,new UTF8Encoding(false)); File.Move(tmp,target,true); }
        /// <summary>
        /// The newest file by write time is tried first; unreadable, malformed or other-client
        /// files are skipped, and null means none qualified.
        /// </summary>
        public static BackupRunSummary? ReadLatest(string localHome,string? expectedClient=null) {
            var candidates=new[]{PublicFile,LocalFile(localHome)}.Where(File.Exists).Select(path=>new FileInfo(path))
                .OrderByDescending(file=>file.LastWriteTimeUtc);
            foreach(var file in candidates) {
                try {
                    var summary=JsonSerializer.Deserialize<BackupRunSummary>(File.ReadAllText(file.FullName));
                    // With expectedClient set, a summary counts only if Client matches it exactly,
                    // case included.
                    if(summary is not null && (expectedClient is null || string.Equals(summary.Client,expectedClient,StringComparison.Ordinal))) return summary;
                } catch(IOException) {} catch(UnauthorizedAccessException) {} catch(JsonException) {}
            }
            return null;
        }
    }
    public sealed class CloudVersion { public string Remote { get; set; } = ""; public long ArchiveBytes { get; set; } public string UploadedAt { get; set; } = ""; }
    public sealed class CloudRecord { public string Name { get; set; } = ""; public string Remote { get; set; } = ""; public long Size { get; set; } public long ModifiedTicks { get; set; } public long ArchiveBytes { get; set; } public string UploadedAt { get; set; } = "";
        public List<CloudVersion> Versions { get; set; } = new(); }
    /// <summary>
    /// Settings shared by the window and the worker through settings.json in the backup home.
    /// </summary>
    public sealed class BackupSettings {
        public string Client { get; set; } = "";
        /// <summary>
        /// The default lies under "backup/", the prefix that folder creation requires.
        /// </summary>
        public string CloudFolder { get; set; } = "backup/Новый клиент";
        public string TempFolder { get; set; } = Path.Combine(Path.GetTempPath(),"TorvaDor");
        /// <summary>Start time of the scheduled task, "ЧЧ:ММ".</summary>
        public string Schedule { get; set; } = "02:00";
        /// <summary>daily, three-days, weekly or monthly.</summary>
        public string Frequency { get; set; } = "daily";
        /// <summary>
        /// The default is three retained versions.
        /// </summary>
        public int RetentionVersions { get; set; } = 3;
        /// <summary>
        /// Both rclone defaults must point to existing files before the archive panel will run
        /// rclone.
        /// </summary>
        public string RcloneExe { get; set; } = Path.Combine(RcloneProvisioner.UserToolsDirectory,"rclone.exe");
        public string RcloneConfig { get; set; } = RcloneProvisioner.PrivateConfigPath;
        public List<BaseInfo> Bases { get; set; } = new();
    }
    public sealed class BaseInfo {
        public string Name { get; set; } = "";
        public string Directory { get; set; } = "";
        /// <summary>The "Копировать" checkbox: only enabled bases are backed up.</summary>
        public bool Enabled { get; set; } = true;
        /// <summary>The "Проверка" column.</summary>
        public string Status { get; set; } = "";
    }
    /// <summary>
    /// Writes the worker's stage and percent to manual-progress.json, which the window polls from
    /// another process.
    /// </summary>
    public static class ProgressWriter {
        private static string? file;
        /// <summary>
        /// Update does nothing until Begin has set the file path.
        /// </summary>
        public static void Begin(string home) { file=Path.Combine(home,"manual-progress.json"); }
        public static void Update(string stage,int? percent,string details) {
            if(file is null) return;
            // SafeWrite moves a side file over the target, so a reader never sees half a file.
            // Progress is advisory: a failed write is skipped and the next update tries again.
            try { BackupReport.SafeWrite(file,JsonSerializer.Serialize(new{Stage=stage,Percent=percent,Details=details})); }
            catch(IOException) {} catch(UnauthorizedAccessException) {}
        }
    }
    public static class Program {
        /// <summary>
        /// With --run the same exe is the backup worker and returns its exit code; otherwise it
        /// opens the window.
        /// </summary>
        [STAThread]
        public static int Main(string[] args) {
            // The flags are matched anywhere in args, in any order.
            if(args.Contains("--run")) {
                // Each tool's two output pipes hold a blocking pool thread while it runs; spare
                // threads keep the cancel-file and time-limit checks going beside them.
                ThreadPool.SetMinThreads(8,8);
                // The value after "--only" is taken as given, e.g. "--run --only Base" passes
                // "Base"; if "--only" is last or absent, an empty string is passed.
                int only=Array.IndexOf(args,"--only");
                // Main blocks until the worker finishes, and the worker's result becomes the
                // process exit code.
                return BackupWorker.ExecuteAsync(args.Contains("--dry-run"),args.Contains("--confirm-offline"),
                    only>=0 && only+1<args.Length ? args[only+1] : "",args.Contains("--force")).GetAwaiter().GetResult();
            }
            ApplicationConfiguration.Initialize();
            // Run blocks until the main window closes, and the window path always exits with 0.
            Application.Run(new MainForm());
            return 0;
        }
    }
}
