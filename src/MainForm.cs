/*
 * Builds the main form's interface. A coloured header band goes above the existing tab control,
 * and three tabs are filled in: a bases tab with a bound grid and a hidden progress card, a cloud
 * settings tab, and a policy tab with frequency and retention toggle buttons. Small factory
 * helpers give buttons, rows and labels the same sizes and margins. Shared fields such as grid,
 * binding, the text boxes, the progress controls and the button dictionaries are set up here and
 * used by handlers elsewhere in the partial class. AddHeader must run after the TabControl exists.
 */
using System.Diagnostics;
using System.Text.Json;

namespace TorvaDor;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Takes the form's first TabControl out of Controls and puts it in the second row of a two-row
    /// TableLayoutPanel whose first row is the header. First() throws InvalidOperationException
    /// when the form has no TabControl yet.
    /// </summary>
    private void AddHeader()
    {
        var tabs = Controls.OfType<TabControl>().First();
        // Once the tabs are taken out, the new root panel is the only fill-docked child added to
        // the form, and the tabs live inside it.
        Controls.Remove(tabs);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
        // The fixed 78-pixel row matches the header and icon heights, and the percent row gives
        // all remaining height to the tabs.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var header = new Panel { Dock = DockStyle.Fill, Height = 78, BackColor = ColorTranslator.FromHtml("#29365F") };
        var icon = new PictureBox
        {
            Left = 15,
            Top = 0,
            Width = 120,
            Height = 78,
            BackColor = ColorTranslator.FromHtml("#29365F"),
            SizeMode = PictureBoxSizeMode.Zoom
        };
        // Loading the icon is best effort. A missing resource makes the stream null, so no image
        // is set, and any decoding exception is swallowed so the header still shows without a
        // picture.
        try
        {
            using var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("TorvaDor.header-cloud.png");
            if (iconStream is not null)
            {
                using var temporary = new Bitmap(iconStream);
                // A Bitmap built from a stream needs that stream open for its whole life. Copying
                // it into a new Bitmap detaches the image, so the stream and the temporary bitmap
                // can both be disposed when the block ends.
                icon.Image = new Bitmap(temporary);
            }
        }
        catch { }
        var title = new Label { Text = "PelreRia Backup Manager", Left = 145, Top = 14, Width = 560, Height = 31, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 17F) };
        var subtitle = new Label { Text = "Резервные копии 1С · Яндекс.Диск · защита данных", Left = 146, Top = 47, Width = 710, Height = 22, ForeColor = ColorTranslator.FromHtml("#CAD5F2"), Font = new Font("Segoe UI", 9.5F) };
        // The badge's Right anchor keeps its gap from the right edge as the header widens. Its
        // Left of 930 only sets the starting place.
        var badge = new Label { Text = "DEVELOPER PREVIEW", Width = 180, Height = 25, Top = 25, Left = 930, Anchor = AnchorStyles.Right | AnchorStyles.Top, ForeColor = ColorTranslator.FromHtml("#CAD5F2"), Font = new Font("Segoe UI Semibold", 9F) };
        header.Controls.AddRange(new Control[] { icon, title, subtitle, badge });

        tabs.Dock = DockStyle.Fill;
        root.Controls.Add(header, 0, 0);
        root.Controls.Add(tabs, 0, 1);
        Controls.Add(root);
    }

    /// <summary>
    /// The Action is wrapped in a Click handler that ignores sender and event args. Async lambdas
    /// passed in therefore run fire-and-forget from the click.
    /// </summary>
    private static Button MakeButton(string title, Action click, int width = 160)
    {
        var b = new CenteredIconButton { Text = title, Width = width, Height = 33, Margin = new Padding(5) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Top-docked 46-pixel strip with WrapContents off, so children that don't fit are clipped
    /// instead of moving to a second line.
    /// </summary>
    private static FlowLayoutPanel Row()
    {
        return new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            Padding = new Padding(10, 4, 0, 0),
            WrapContents = false
        };
    }

    private static Label Caption(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(12, 14, 10, 0)
    };

    private static TextBox Field(int width = 440) => new()
    {
        Width = width,
        Margin = new Padding(4, 8, 12, 0)
    };

    /// <summary>
    /// The grid is added first, then progressHost, then buttons. WinForms docks the last-added
    /// control first, so the top button row and the bottom progress card claim their edges before
    /// the fill-docked grid takes the rest.
    /// </summary>
    private void BuildBases(TabPage tab)
    {
        var buttons = Row();
        buttons.Controls.Add(MakeButton("Найти базы 1С", Discover, 160));
        buttons.Controls.Add(MakeButton("Добавить вручную", AddBase, 160));
        buttons.Controls.Add(MakeButton("Обновить", DryRun, 160));
        buttons.Controls.Add(MakeButton("Сохранить настройки", SaveFields, 185));

        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = false;
        // With auto generation off, only the five declared columns appear. DataPropertyName ties
        // the first four to the Enabled, Name, Directory and Status properties of the bound items.
        grid.AutoGenerateColumns = false;
        grid.RowHeadersVisible = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Enabled", HeaderText = "Копировать", FillWeight = 45 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Название базы", FillWeight = 145 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Directory", HeaderText = "Расположение", FillWeight = 210 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Status", HeaderText = "Проверка", ReadOnly = true, FillWeight = 80 });
        // This column has no DataPropertyName and UseColumnTextForButtonValue is false, so its
        // caption comes only from the CellFormatting handler. The Name "BackupNow" is what both
        // handlers match on.
        grid.Columns.Add(new DataGridViewButtonColumn
        {
            HeaderText = "Создать сейчас",
            Text = "↑ В облако",
            UseColumnTextForButtonValue = false,
            ReadOnly = true,
            FillWeight = 76,
            Name = "BackupNow",
            FlatStyle = FlatStyle.Flat
        });
        // Runs each time a cell is formatted. RowIndex -1 is the header row, so the guard lets
        // only BackupNow data cells through.
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "BackupNow")
            {
                if (grid.Rows[e.RowIndex].DataBoundItem is not BaseInfo item) return;
                // The cell is treated as busy if Status holds any of the three markers, ignoring
                // case. For example, a Status containing "ЗАНЯТА" gives a gray "Недоступно"
                // button, and any other status gives the blue upload caption.
                var busy = item.Status.Contains("ЗАНЯТА", StringComparison.OrdinalIgnoreCase) ||
                           item.Status.Contains("ЗАГРУЖАЕТСЯ", StringComparison.OrdinalIgnoreCase) ||
                           item.Status.Contains("НЕ НАЙДЕНА", StringComparison.OrdinalIgnoreCase);
                e.Value = busy ? "Недоступно" : "↑ В облако";
                e.CellStyle.BackColor = busy ? ColorTranslator.FromHtml("#EDF0F5") : ColorTranslator.FromHtml("#E6ECFF");
                e.CellStyle.ForeColor = busy ? Color.Gray : ColorTranslator.FromHtml("#3C53B4");
                // Setting FormattingApplied tells the grid to use e.Value as given, with no
                // further conversion.
                e.FormattingApplied = true;
            }
        };
        // CellContentClick fires for clicks on the button itself, not the empty part of the cell.
        // The async lambda is an event handler, so the backup is awaited without blocking the UI
        // thread.
        grid.CellContentClick += async (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "BackupNow")
            {
                if (grid.Rows[e.RowIndex].DataBoundItem is BaseInfo item) await BackupOneNowAsync(item);
            }
        };
        // The data source is assigned after the columns are declared, so binding goes through
        // their DataPropertyName values.
        grid.DataSource = binding;
        progressHost = new SoftCard
        {
            Dock = DockStyle.Bottom,
            Height = 118,
            BackColor = ColorTranslator.FromHtml("#EEF3FF"),
            Visible = false,
            Padding = new Padding(20, 12, 22, 12)
        };
        progressStage.Text = "Резервное копирование";
        progressStage.Left = 22; progressStage.Top = 10; progressStage.Width = 780; progressStage.Height = 27;
        progressStage.Font = new Font("Segoe UI Semibold", 11F);
        progressStage.ForeColor = ColorTranslator.FromHtml("#1F376F");
        progressPercent.Text = ""; progressPercent.Top = 11; progressPercent.Left = 1010; progressPercent.Width = 100; progressPercent.Height = 28; progressPercent.TextAlign = ContentAlignment.MiddleRight;
        progressPercent.Font = new Font("Segoe UI Semibold", 12F); progressPercent.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        progressDetail.Left = 22; progressDetail.Top = 84; progressDetail.Width = 1040; progressDetail.Height = 24; progressDetail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        progressDetail.Text = "Проверяем состояние базы...";
        backupProgress.Left = 22; backupProgress.Top = 49; backupProgress.Width = 1082; backupProgress.Height = 23;
        // Marquee style ignores Value. The 0–100 range only matters if Style is switched to Blocks
        // or Continuous.
        backupProgress.Minimum = 0; backupProgress.Maximum = 100; backupProgress.Style = ProgressBarStyle.Marquee;
        backupProgress.MarqueeAnimationSpeed = 20;
        backupProgress.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        // These three lines replace the anchors set just above. percent keeps only Top, and detail
        // and the bar keep Top|Left, so none of them stretch. The SizeChanged handler below sizes
        // and places them instead.
        progressPercent.Anchor = AnchorStyles.Top;
        progressDetail.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        backupProgress.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        progressHost.Controls.AddRange(new Control[] { progressStage, progressPercent, progressDetail, backupProgress });
        // Example: a client width of 1126 puts the percent label at Left 989 and makes the detail
        // and bar 1082 wide. The 100 and 280 floors keep them visible when the card is very
        // narrow.
        progressHost.SizeChanged += (_, _) =>
        {
            var width = progressHost.ClientSize.Width;
            progressPercent.Left = Math.Max(100, width - 137);
            progressDetail.Width = Math.Max(280, width - 44);
            backupProgress.Width = Math.Max(280, width - 44);
        };
        // This only attaches the handler; the timer is not started here.
        progressTimer.Tick += (_, _) => PollManualProgress();

        tab.Controls.Add(grid);
        tab.Controls.Add(progressHost);
        tab.Controls.Add(buttons);
    }

    /// <summary>
    /// Example: " Acme Co / 2. " is trimmed to "Acme Co / 2.", then the invalid '/' becomes "_"
    /// giving "Acme Co _ 2.". Removing whitespace gives "AcmeCo_2.", trimming the dot gives
    /// "AcmeCo_2", and the result is "backup/AcmeCo_2". The result never contains a slash after the
    /// prefix. A name that reduces to nothing, such as "...", falls back to the default client
    /// name.
    /// </summary>
    private static string DefaultCloudFolder(string client)
    {
        var safe = client.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars()) safe = safe.Replace(invalid, '_');
        safe = System.Text.RegularExpressions.Regex.Replace(safe, @"\s+", "");
        safe = safe.Replace('/', '_').Replace('\\', '_').Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(safe)) safe = "Новый клиент";
        return "backup/" + safe;
    }

    /// <summary>
    /// Refills the cloud path only while it is blank or still equals the last generated path,
    /// ignoring case, outer spaces and trailing slashes. A path typed by hand is kept.
    /// lastAutomaticCloudPath is updated on every call, so the next comparison uses the newest
    /// generated value. The early return during settings load keeps stored paths from being
    /// overwritten.
    /// </summary>
    private void UpdateCloudFolderFromClient()
    {
        if (loadingSettings) return;
        var generated = DefaultCloudFolder(txtClient.Text);
        if (string.IsNullOrWhiteSpace(txtCloud.Text) ||
            string.Equals(txtCloud.Text.Trim().TrimEnd('/'), lastAutomaticCloudPath, StringComparison.OrdinalIgnoreCase))
            txtCloud.Text = generated;
        lastAutomaticCloudPath = generated;
    }

    private void BuildCloud(TabPage tab)
    {
        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(18)
        };
        tab.Controls.Add(layout);
        // Each caption is added just before its box, so in the top-down flow every box sits
        // directly under its caption.
        void Add(string text, TextBox box)
        {
            layout.Controls.Add(Caption(text));
            layout.Controls.Add(box);
        }
        Add("", txtClient);
        Add("", txtCloud);
        Add("", txtRclone);
        Add("", txtConfig);
        var buttons = new FlowLayoutPanel { Width = 1010, Height = 52 };
        buttons.Controls.Add(MakeButton("Проверить облако", async () => await CheckCloudAsync(), 170));
        buttons.Controls.Add(MakeButton("Настроить rclone", OpenRcloneConfig, 170));
        buttons.Controls.Add(MakeButton("Сохранить", SaveFields, 160));
        layout.Controls.Add(buttons);
        cloudStatus.AutoSize = true; cloudStatus.Text = "Облако ещё не проверено"; cloudStatus.Padding = new Padding(12);
        layout.Controls.Add(cloudStatus);
        layout.Controls.Add(new Label { Text = "Авторизация хранится в файле rclone.conf. Никогда не загружайте токен в чат.", AutoSize = true, Padding = new Padding(12) });
    }

    /// <summary>
    /// Each group of RadioButtons sits in its own FlowLayoutPanel. WinForms makes radio buttons
    /// exclusive only within their parent container, so one frequency and one retention choice can
    /// be checked at the same time.
    /// </summary>
    private void BuildPolicy(TabPage tab)
    {
        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(18)
        };
        tab.Controls.Add(layout);
        void Add(string text, TextBox box)
        {
            layout.Controls.Add(Caption(text));
            layout.Controls.Add(box);
        }
        Add("", txtTemp);
        Add("", txtTime);

        layout.Controls.Add(new Label
        {
            Text = "Периодичность резервного копирования",
            AutoSize = true,
            Margin = new Padding(12, 18, 0, 6),
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        });
        var frequencyRow = new FlowLayoutPanel { Width = 1000, Height = 52, WrapContents = false };
        foreach (var option in new[]
        {
            ("daily", "Раз в день"), ("three-days", "Раз в 3 дня"), ("weekly", "Раз в неделю"), ("monthly", "Раз в месяц")
        })
        {
            var button = new RadioButton
            {
                Text = option.Item2,
                Appearance = Appearance.Button,
                TextAlign = ContentAlignment.MiddleCenter,
                Width = 170,
                Height = 36,
                Margin = new Padding(5)
            };
            // Each button is stored under its identifier, such as "daily" or "weekly", so a choice
            // can be set or read by key instead of by its label text.
            frequencyButtons[option.Item1] = button;
            frequencyRow.Controls.Add(button);
        }
        layout.Controls.Add(frequencyRow);

        layout.Controls.Add(new Label
        {
            Text = "Количество хранимых версий каждой базы",
            AutoSize = true,
            Margin = new Padding(12, 18, 0, 6),
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        });
        var retentionRow = new FlowLayoutPanel { Width = 1000, Height = 52, WrapContents = false };
        foreach (var count in new[] { 1, 2, 3, 5 })
        {
            var button = new RadioButton
            {
                Text = count.ToString(),
                Appearance = Appearance.Button,
                TextAlign = ContentAlignment.MiddleCenter,
                Width = 100,
                Height = 36,
                Margin = new Padding(5)
            };
            // Buttons are stored under the integer counts 1, 2, 3 and 5; these are the only
            // retention values given a button.
            retentionButtons[count] = button;
            retentionRow.Controls.Add(button);
        }
        layout.Controls.Add(retentionRow);
        layout.Controls.Add(new Label
        {
            Width = 950, Height = 86,
            Text = "Ротация удаляет только подтверждённые версии после успешной загрузки новой. Для автоматического запуска нажмите «Установить расписание» и подтвердите права администратора Windows.",
            Padding = new Padding(12)
        });
        var buttons = new FlowLayoutPanel { Width = 1000, Height = 60, WrapContents = false };
        buttons.Controls.Add(MakeButton("Сохранить", SaveFields, 145));
        buttons.Controls.Add(MakeButton("Установить расписание", async () => await InstallScheduleAsync(), 245));
        buttons.Controls.Add(MakeButton("Обновить статус", RefreshTaskInfo, 180));
        // UseShellExecute is needed because an .msc console file is opened through its shell
        // association, not started as an executable.
        buttons.Controls.Add(MakeButton("Планировщик Windows", () => Process.Start(new ProcessStartInfo("taskschd.msc") { UseShellExecute = true }), 205));
        layout.Controls.Add(buttons);

        taskStatusLabel.AutoSize = true;
        taskStatusLabel.Text = "Проверка задания Windows...";
        taskStatusLabel.Margin = new Padding(12, 9, 0, 9);
        layout.Controls.Add(taskStatusLabel);
        taskRepairButton.Text = "Исправить доступ к заданию";
        taskRepairButton.Width = 270; taskRepairButton.Height = 43;
        taskRepairButton.Visible = false;
        taskRepairButton.Click += async (_, _) => await RepairTaskAccessAsync();
        layout.Controls.Add(taskRepairButton);
        // Runs after taskStatusLabel and taskRepairButton are set up and added, so the first
        // status check has both controls in place.
        RefreshTaskInfo();
    }
}
