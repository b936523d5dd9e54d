using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvaDor;

public sealed partial class MainForm : Form
{
    private readonly DataGridView grid = new();
    private readonly BindingSource binding = new();
    // Made in BuildBases.
    private SoftCard progressHost = null!;
    private readonly Label progressStage = new();
    private readonly Label progressPercent = new();
    private readonly Label progressDetail = new();
    private readonly ProgressBar backupProgress = new();
    private readonly System.Windows.Forms.Timer progressTimer = new() { Interval = 500 };
    private readonly TextBox txtClient = Field();
    private readonly TextBox txtCloud = Field();
    private readonly TextBox txtRclone = Field(700);
    private readonly TextBox txtConfig = Field(700);
    private readonly TextBox txtTemp = Field(700);
    private readonly TextBox txtTime = Field(120);
    private readonly TextBox logs = new();
    private readonly Label cloudStatus = new();
    private readonly Label taskStatusLabel = new();
    private readonly Button taskRepairButton = new();
    private readonly Dictionary<string, RadioButton> frequencyButtons = new();
    private readonly Dictionary<int, RadioButton> retentionButtons = new();
    private BackupSettings settings = new();
    private bool loadingSettings;
    private string lastAutomaticCloudPath = "";
    private bool diagnosticsOnlyErrors;
    // The worker's own home, so the window and the worker it starts share settings, logs and progress.
    private readonly string appHome = BackupWorker.Home;
    private string ConfigPath => Path.Combine(appHome, "settings.json");

    private Button? cancelOperation;
    private ListView? homeJournal;
    private Label? homeLastRun;
    private Label? stageRoadmap;
    private string? lastShownStage;
    private Label? footerText;
    private Label? headerConnection;
    private Label? headerClientName;
    private TableLayoutPanel? progressLayout;
    private Button? wizardInstallButton;
    private Button? wizardSelectConfigButton;
    private TextBox? importConfigText;
    private CheckBox? sharedCloudWarning;
    private Label? rcloneWizardStatus;

    private static readonly Regex ErrorWords = new(@"\b(FAILED|ERROR|FATAL|WARN|BUSY|MISSING)\b");

    public MainForm()
    {
        LoadSettings();
        var tabs = new TabControl { Dock = DockStyle.Fill };
        // The order follows the tab icons in SetupTabs.
        foreach (var (title, build) in new (string, Action<TabPage>)[]
        {
            ("Базы 1С", BuildBases), ("Яндекс.Диск", BuildCloud), ("Расписание", BuildPolicy),
            ("Архивы", page => page.Controls.Add(new ArchivePanel(CurrentSettings))), ("Диагностика", BuildLogs), ("Справка", BuildHelp)
        })
        {
            var page = new TabPage(title);
            build(page);
            tabs.TabPages.Add(page);
        }
        Controls.Add(tabs);
        AddHeader();
        SetupWindow();
        PopulateFields();
        txtClient.TextChanged += ClientChanged;
    }

    private void SetupHome(TabPage page)
    {
        page.BackColor = CanvasColor;
        var lastRun = new SoftCard { Dock = DockStyle.Top, Height = 58, BackColor = Color.White, Padding = new Padding(18, 6, 18, 6) };
        homeLastRun = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = UiArtwork.Ink,
            BackColor = Color.White, Font = new Font("Segoe UI Semibold", 10.5f) };
        lastRun.Controls.Add(homeLastRun);
        homeJournal = new ListView { Dock = DockStyle.Bottom, Height = 210, View = View.Details, FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.None };
        homeJournal.Columns.Add("Время", 90);
        homeJournal.Columns.Add("Событие", 130);
        homeJournal.Columns.Add("Описание", 1000);
        stageRoadmap = new Label { ForeColor = UiArtwork.Muted, BackColor = Color.White,
            Text = "● Подготовка    →    ○ Архивация    →    ○ Загрузка    →    ○ Готово" };
        cancelOperation = new Button { Text = "Отмена", Visible = false, Padding = Padding.Empty, Font = new Font("Segoe UI", 8.5f) };
        cancelOperation.Click += (_, _) =>
        {
            // The worker polls this file while 7-Zip or rclone runs and stops the current step.
            File.WriteAllText(Path.Combine(appHome, "cancel.request"), DateTime.Now.ToString("s"));
            cancelOperation.Enabled = false;
            Log("Запрошена отмена резервного копирования");
        };
        progressHost.Controls.Add(new PictureBox { Image = UiArtwork.Make("cloud", 64, UiArtwork.Primary), BackColor = Color.White });
        RebuildProgressLayout(progressHost);
        page.Controls.Add(homeJournal);
        page.Controls.Add(lastRun);
        RefreshDashboard();
    }

    private void RefreshDashboard()
    {
        if (homeLastRun is not null)
        {
            var last = BackupReport.ReadLatest(appHome, settings.Client);
            homeLastRun.Text = last is null ? "Последний запуск: резервное копирование ещё не выполнялось" : "Последний запуск: " + TaskTelemetry.Describe(last);
        }
        if (homeJournal is not null)
        {
            homeJournal.Items.Clear();
            foreach (var line in ReadNewestLog()) AppendJournal(line);
        }
        UpdateFooter();
    }

    /// <summary>The worker's log with the latest LastWriteTimeUtc, or null when there are no logs.</summary>
    private FileInfo? NewestLog()
    {
        var dir = new DirectoryInfo(Path.Combine(appHome, "Logs"));
        return dir.Exists ? dir.GetFiles("backup_*.log").OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault() : null;
    }

    private string[] ReadNewestLog()
    {
        var latest = NewestLog();
        if (latest is null) return [];
        // The worker may still be writing this log, so it is read with shared access.
        using var reader = new StreamReader(new FileStream(latest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8);
        return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private void RefreshDiagnostics()
    {
        var lines = ReadNewestLog();
        if (diagnosticsOnlyErrors) lines = lines.Where(line => ErrorWords.IsMatch(line)).ToArray();
        logs.Text = lines.Length > 0 ? string.Join(Environment.NewLine, lines) + Environment.NewLine
            : diagnosticsOnlyErrors ? "В последнем журнале ошибок нет." + Environment.NewLine
            : "Журналы резервного копирования ещё не созданы: " + Path.Combine(appHome, "Logs") + Environment.NewLine;
    }

    private void ExportDiagnostics()
    {
        using var save = new SaveFileDialog { Title = "Куда сохранить отчёт диагностики", Filter = "ZIP-архив (*.zip)|*.zip",
            FileName = $"TorvaDor_diagnostics_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip", OverwritePrompt = true, AddExtension = true };
        if (save.ShowDialog() != DialogResult.OK) return;
        try
        {
            WriteDiagnosticsZip(save.FileName);
            Log("Отчёт диагностики сохранён: " + save.FileName);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Экспорт отчёта", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void WriteDiagnosticsZip(string target)
    {
        // rclone.conf holds the Yandex token and is never packed: only the logs, settings and run state.
        var logsDir = Path.Combine(appHome, "Logs");
        var files = new[] { "settings.json", "state.json", "status.json" }.Select(name => (Path.Combine(appHome, name), name))
            .Concat((Directory.Exists(logsDir) ? Directory.GetFiles(logsDir, "backup_*.log") : []).Select(file => (file, "Logs/" + Path.GetFileName(file))))
            .Where(item => File.Exists(item.Item1)).ToList();
        if (File.Exists(target)) File.Delete(target);
        using var zip = ZipFile.Open(target, ZipArchiveMode.Create);
        foreach (var (file, name) in files)
        {
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var entry = zip.CreateEntry(name).Open();
            source.CopyTo(entry);
        }
    }

    private static void SetupSubpage(TabPage page, int index)
    {
        page.BackColor = CanvasColor;
        page.UseVisualStyleBackColor = false;
        // The archive page holds its own panel edge to edge; the other pages get a margin.
        page.Padding = index == 3 ? Padding.Empty : new Padding(10, 8, 10, 8);
    }

    private void PositionHeaderWidgets()
    {
        if (headerConnection?.Parent is not Control header || headerClientName is null) return;
        // Kept clear of the decorative circle that SetupHeader paints at the right edge.
        headerConnection.Left = Math.Max(0, header.ClientSize.Width - headerConnection.Width - 180);
        headerClientName.Left = Math.Max(0, header.ClientSize.Width - headerClientName.Width - 180);
    }

    private static void StyleButton(Button button)
    {
        // The copy icons are styled where they are made.
        if (Equals(button.Tag, "icon-only-copy")) return;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = LightBorder;
        button.BackColor = Color.White;
        button.ForeColor = UiArtwork.Primary;
        button.Cursor = Cursors.Hand;
    }

    private void StyleTables()
    {
        foreach (var table in AllControls(this).OfType<DataGridView>())
        {
            table.Font = UiArtwork.TableDefaultFont;
            table.BackgroundColor = Color.White;
            table.BorderStyle = BorderStyle.None;
            table.GridColor = LightBorder;
            table.EnableHeadersVisualStyles = false;
            table.ColumnHeadersDefaultCellStyle.BackColor = CanvasColor;
            table.ColumnHeadersDefaultCellStyle.ForeColor = UiArtwork.Ink;
        }
        if (homeJournal is not null) homeJournal.Font = UiArtwork.TableDefaultFont;
    }
}
