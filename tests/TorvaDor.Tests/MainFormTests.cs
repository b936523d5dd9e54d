using System.ComponentModel;
using System.IO.Compression;
using System.Text;

namespace TorvaDor.Tests;

public sealed class MainFormTests : IDisposable
{
    private readonly TestHome home = new();

    public void Dispose() => home.Dispose();

    private static T Control<T>(Control parent, Func<T, bool> match) where T : Control =>
        All(parent).OfType<T>().First(match);

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    private static BackupSettings Settings(MainForm form) => Private.Field<BackupSettings>(form, "settings");

    [Fact]
    public void WindowOpensWithSixTabsHeaderAndFooter()
    {
        using var form = new MainForm();
        form.Show();
        Application.DoEvents();

        var tabs = Control<TabControl>(form, _ => true);
        Assert.Equal(["Базы 1С", "Яндекс.Диск", "Расписание", "Архивы", "Диагностика", "Справка"], tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.Contains(tabs.TabPages[3].Controls.Cast<Control>(), c => c is ArchivePanel);
        Assert.StartsWith("Клиент:", Private.Field<Label>(form, "headerClientName").Text);
        Assert.Contains("Версий в облаке: 3", Private.Field<Label>(form, "footerText").Text);
    }

    [Fact]
    public void FindBasesReadsStarterListAndTakesClientFromFirstBase()
    {
        var dir = Path.Combine(home.Root, "config", "1C", "1CEStart");
        Directory.CreateDirectory(dir);
        var shop = home.AddBase("Shop");
        File.WriteAllText(Path.Combine(dir, "ibases.v8i"),
            "[Магазин]\r\nConnect=File=\"" + shop + "\";\r\n[Сервер]\r\nConnect=Srvr=\"srv\";Ref=\"db\";\r\n[Склад]\r\nConnect=File=\"/bases/Stock\";\r\n[Дубль]\r\nConnect=File=\"" + shop + "\";\r\n",
            new UTF8Encoding(true));
        using var form = new MainForm();

        Private.Call(form, "Discover");

        var settings = Settings(form);
        Assert.Equal(["Магазин", "Склад"], settings.Bases.Select(b => b.Name));
        Assert.Equal([shop, "/bases/Stock"], settings.Bases.Select(b => b.Directory));
        Assert.Equal("Магазин", settings.Client);
        Assert.Equal("backup/Магазин", settings.CloudFolder);
        Assert.Contains("Магазин", File.ReadAllText(Path.Combine(home.Home, "settings.json"), Encoding.UTF8).Replace("\\u041C\\u0430\\u0433\\u0430\\u0437\\u0438\\u043D", "Магазин"));
    }

    [Fact]
    public void RefreshMarksFoundMissingAndHeldBases()
    {
        var free = home.AddBase("Free");
        var held = home.AddBase("Held");
        home.Save(home.Settings(free, Path.Combine(home.Root, "bases", "Gone"), held));
        using var form = new MainForm();

        using (new FileStream(Path.Combine(held, "1Cv8.1CD"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            Private.Call(form, "DryRun");

        Assert.Equal(["ДОСТУПНА", "НЕ НАЙДЕНА", "ЗАНЯТА / НЕТ ДОСТУПА"], Settings(form).Bases.Select(b => b.Status));
    }

    [Fact]
    public void SavedSettingsComeBackInNewWindowAndReachTheWorker()
    {
        using (var form = new MainForm())
        {
            Private.Field<TextBox>(form, "txtClient").Text = "ООО Ромашка";
            Private.Field<TextBox>(form, "txtTime").Text = "23:30";
            Private.Field<Dictionary<string, RadioButton>>(form, "frequencyButtons")["weekly"].Checked = true;
            Private.Field<Dictionary<int, RadioButton>>(form, "retentionButtons")[5].Checked = true;
            Private.Call(form, "SaveFields");
        }

        using var again = new MainForm();
        Assert.Equal("ООО Ромашка", Private.Field<TextBox>(again, "txtClient").Text);
        Assert.Equal("backup/ОООРомашка", Private.Field<TextBox>(again, "txtCloud").Text);
        Assert.Equal("23:30", Settings(again).Schedule);
        Assert.True(Private.Field<Dictionary<string, RadioButton>>(again, "frequencyButtons")["weekly"].Checked);
        Assert.True(Private.Field<Dictionary<int, RadioButton>>(again, "retentionButtons")[5].Checked);
        Assert.Equal(0, TestHome.Worker("--run", "--dry-run"));
        Assert.Equal("ООО Ромашка", home.Json("status.json").GetProperty("Client").GetString());
    }

    [Fact]
    public void ClientNameFillsCloudFolderUntilTheUserEditsIt()
    {
        using var form = new MainForm();
        var client = Private.Field<TextBox>(form, "txtClient");
        var cloud = Private.Field<TextBox>(form, "txtCloud");

        client.Text = "Acme  Ltd";
        Assert.Equal("backup/AcmeLtd", cloud.Text);
        cloud.Text = "backup/Own";
        client.Text = "Other";
        Assert.Equal("backup/Own", cloud.Text);
    }

    [Fact]
    public void DashboardShowsLastRunAndRewordsWorkerLog()
    {
        Directory.CreateDirectory(Path.Combine(home.Home, "Logs"));
        File.WriteAllLines(Path.Combine(home.Home, "Logs", "backup_2026-01-05_02-00-00.log"), [
            "2026-01-05 02:00:00 START count=2 dryRun=False force=False retention=3",
            "2026-01-05 02:00:01 ARCHIVE Торговля",
            "2026-01-05 02:00:09 UPLOADED Торговля 1024 bytes",
            "2026-01-05 02:00:10 FAILED Склад Upload failed",
            "2026-01-05 02:00:12 FINISHED errors=0"]);
        home.Save(home.Settings());
        BackupReport.Save(home.Home, new BackupRunSummary { Client = "Тест", StartedAt = "2026-01-05 02:00:00", Result = "SUCCESS", UploadedCount = 1 });

        using var form = new MainForm();

        var rows = Private.Field<ListView>(form, "homeJournal").Items.Cast<ListViewItem>()
            .Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();
        Assert.Equal([
            "02:00:00 | Запуск | Запуск резервного копирования",
            "02:00:01 | Архивация | Создание ZIP: Торговля",
            "02:00:09 | Облако | Загружено в Яндекс.Диск: Торговля 1024 bytes",
            "02:00:10 | Ошибка | FAILED Склад Upload failed",
            "02:00:12 | Завершено | Завершено успешно"], rows);
        Assert.Contains("успешно · загружено 1", Private.Field<Label>(form, "homeLastRun").Text);
    }

    [Fact]
    public void ErrorsOnlyDiagnosticsKeepOnlyErrorLines()
    {
        Directory.CreateDirectory(Path.Combine(home.Home, "Logs"));
        File.WriteAllLines(Path.Combine(home.Home, "Logs", "backup_2026-01-05_02-00-00.log"), [
            "2026-01-05 02:00:00 START count=3", "2026-01-05 02:00:01 BUSY Склад", "2026-01-05 02:00:02 MISSING Касса",
            "2026-01-05 02:00:03 RETENTION WARN: deletion failed", "2026-01-05 02:00:04 UPLOADED Торговля 10 bytes",
            "2026-01-05 02:00:05 FINISHED errors=2"]);
        using var form = new MainForm();
        var logs = Private.Field<TextBox>(form, "logs");

        Private.Call(form, "RefreshDiagnostics");
        Assert.Equal(6, logs.Lines.Count(l => l.Length > 0));
        Private.Call(Control<Button>(form, b => b.Text == "Только ошибки"), "OnClick", EventArgs.Empty);
        Assert.Equal(["2026-01-05 02:00:01 BUSY Склад", "2026-01-05 02:00:02 MISSING Касса", "2026-01-05 02:00:03 RETENTION WARN: deletion failed"],
            logs.Lines.Where(l => l.Length > 0));
    }

    [Fact]
    public void DiagnosticsReportHoldsLogsSettingsAndStateButNoRcloneConfig()
    {
        var trade = home.AddBase("Trade");
        var settings = home.Settings(trade);
        settings.RcloneConfig = Path.Combine(home.Home, "rclone.conf");
        File.Copy(home.Config, settings.RcloneConfig);
        home.Save(settings);
        Assert.Equal(0, TestHome.Worker("--run", "--confirm-offline"));
        using var form = new MainForm();
        var target = Path.Combine(home.Root, "report.zip");

        Private.Call(form, "WriteDiagnosticsZip", target);

        using var zip = ZipFile.OpenRead(target);
        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("settings.json", names);
        Assert.Contains("state.json", names);
        Assert.Contains("status.json", names);
        Assert.Contains(names, n => n.StartsWith("Logs/backup_") && n.EndsWith(".log"));
        Assert.DoesNotContain(names, n => n.Contains("rclone.conf"));
    }

    [Fact]
    public void ManualBackupProgressFromWorkerShowsInWindow()
    {
        var trade = home.AddBase("Trade");
        home.Save(home.Settings(trade));
        using var form = new MainForm();
        form.Show();
        Private.Call(form, "BeginManualProgress", "База Trade");

        Assert.Equal(0, TestHome.Worker("--run", "--confirm-offline", "--force", "--only", trade));
        Private.Call(form, "PollManualProgress");
        Private.Call(form, "UpdateProgressStatus");

        Assert.Equal("☁  База Trade · Готово", Private.Field<Label>(form, "progressStage").Text);
        Assert.Equal("100%", Private.Field<Label>(form, "progressPercent").Text);
        Assert.Equal(100, Private.Field<ProgressBar>(form, "backupProgress").Value);
        Assert.Contains("✓ Готово", Private.Field<Label>(form, "stageRoadmap").Text);
        var cancel = Private.Field<Button>(form, "cancelOperation");
        Assert.True(cancel.Visible);
        Private.Call(cancel, "OnClick", EventArgs.Empty);
        Assert.True(File.Exists(Path.Combine(home.Home, "cancel.request")));
    }

    [Fact]
    public void TaskStatusThatCannotBeReadShowsTaskTelemetry()
    {
        var programDirectory = TaskSetup.ProgramDirectory;
        TaskSetup.ProgramDirectory = Path.Combine(home.Root, "program");
        try
        {
            BackupReport.Save(TaskSetup.ProgramDirectory, new BackupRunSummary { StartedAt = "2026-01-05 02:00:00", Result = "PARTIAL_FAILURE", FailedCount = 1, LastError = "Upload failed" });
            using var form = new MainForm();

            var status = Private.Field<Label>(form, "taskStatusLabel").Text;
            Assert.StartsWith("Windows: Ошибка проверки планировщика", status);
            Assert.Contains("Последний запуск задания: 2026-01-05 02:00:00 · с ошибками", status);
            Assert.Contains("Upload failed", status);
            Assert.False(Private.Field<Button>(form, "taskRepairButton").Visible);
        }
        finally { TaskSetup.ProgramDirectory = programDirectory; }
    }

    [Fact]
    public void ArchivesListStandInZipsNewestFirstAndOfferFolderCreationWhenMissing()
    {
        var settings = home.Settings();
        using var host = new Form();
        var panel = new ArchivePanel(() => settings) { Dock = DockStyle.Fill };
        host.Controls.Add(panel);
        host.Show();

        TestHome.Pump(panel.RefreshAsync());
        Assert.True(Control<Button>(panel, b => b.Text == "Создать папку клиента").Visible);

        foreach (var (folder, zip) in new[] { ("Торговля [Trade]", "Trade_2026-01-04_02-00-00.zip"), ("Склад [Stock]", "Stock_2026-01-05_02-00-00.zip"), ("Торговля [Trade]", "Trade_2026-01-06_02-00-00.zip") })
        {
            Directory.CreateDirectory(Path.Combine(home.Disk, "backup", "Test", folder));
            File.WriteAllText(Path.Combine(home.Disk, "backup", "Test", folder, zip), zip);
        }
        TestHome.Pump(panel.RefreshAsync());

        var items = Private.Field<BindingList<ArchivePanel.ArchiveItem>>(panel, "items");
        Assert.Equal(["Торговля [Trade]|2026-01-06 02-00-00", "Склад [Stock]|2026-01-05 02-00-00", "Торговля [Trade]|2026-01-04 02-00-00"],
            items.Select(i => i.Database + "|" + i.Date));
        Assert.False(Control<Button>(panel, b => b.Text == "Создать папку клиента").Visible);
    }
}
