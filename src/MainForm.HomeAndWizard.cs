/*
 * Runs the home screen's event journal, the backup progress card and the rclone setup wizard. Raw
 * log lines go through FriendlyEvent, which rewrites them into icon-prefixed Russian text.
 * AppendJournal then classifies each line and adds it to a list capped at 300 rows.
 * UpdateProgressStatus reads progressStage, logs each new stage once through lastShownStage,
 * redraws the four-step roadmap and refreshes the footer. Every wizard import path, whether by
 * button, drag-and-drop or pasted text, ends in ImportRcloneCoreAsync. That method needs the risk
 * checkbox and a confirmation, then stores the config path, saves the fields and tests the
 * connection.
 */
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvaDor;

public sealed partial class MainForm : Form
{
    private static readonly Color CanvasColor = ColorTranslator.FromHtml("#F5F8FD");
    private static readonly Color LightBorder = ColorTranslator.FromHtml("#D9E4F4");

    /// <summary>
    /// Can be called from any thread. It returns silently when the journal is missing or disposed,
    /// and a call from another thread is re-queued onto the UI thread with BeginInvoke, so it
    /// returns before the row exists.
    /// </summary>
    private void AppendJournal(string message)
    {
        if (homeJournal is null || homeJournal.IsDisposed)
        {
            return;
        }

        if (homeJournal.InvokeRequired)
        {
            homeJournal.BeginInvoke(() => AppendJournal(message));
            return;
        }

        var cleaned = FriendlyEvent(message);
        // Takes the first hh:mm:ss token as the row time and the text after it as the description.
        // For example, "ⓘ  14:05:09   Запуск резервного копирования" gives time "14:05:09" and
        // description "Запуск резервного копирования". With no token, the current clock time is
        // used and the whole trimmed text becomes the description.
        var match = Regex.Match(cleaned, @"\b\d{2}:\d{2}:\d{2}\b");
        var time = match.Success ? match.Value : DateTime.Now.ToString("HH:mm:ss");
        var description = match.Success ? cleaned[(match.Index + match.Length)..].Trim() : cleaned.Trim();
        var level = "Информация";

        // The first matching keyword wins. A line holding both ARCHIVE and FAILED is labelled as
        // archiving. Error keywords are tested on the reworded text, so "FINISHED errors=0",
        // reworded as success, counts as finished, while any other FINISHED line is an error.
        if (message.Contains("ARCHIVE", StringComparison.OrdinalIgnoreCase)) level = "Архивация";
        else if (message.Contains("UPLOADED", StringComparison.OrdinalIgnoreCase)) level = "Облако";
        else if (message.Contains("ROTATED", StringComparison.OrdinalIgnoreCase)) level = "Ротация";
        else if (cleaned.Contains("FAILED", StringComparison.OrdinalIgnoreCase) ||
                 cleaned.Contains("ERROR", StringComparison.OrdinalIgnoreCase) ||
                 cleaned.Contains("FATAL", StringComparison.OrdinalIgnoreCase)) level = "Ошибка";
        else if (message.Contains("FINISHED", StringComparison.OrdinalIgnoreCase)) level = "Завершено";
        else if (message.Contains("BUSY", StringComparison.OrdinalIgnoreCase)) level = "Занято";
        else if (message.Contains("START", StringComparison.OrdinalIgnoreCase)) level = "Запуск";

        // Strips any icon glyphs and spaces still at the start of the description. This matters
        // mainly when no time token was found and the line kept its leading icon.
        var item = new ListViewItem([time, level, description.TrimStart('✓', 'ⓘ', '▤', '☁', '✕', '↻', '⌑', ' ')]);
        // Error rows are drawn in a reddish brown, finished and cloud rows in green, and all other
        // levels in the standard ink color.
        item.ForeColor = level == "Ошибка" ? ColorTranslator.FromHtml("#AE4E40") :
            level == "Завершено" || level == "Облако" ? UiArtwork.Green : UiArtwork.Ink;
        homeJournal.Items.Add(item);
        // Each call adds exactly one row, so dropping the oldest row keeps the list at no more
        // than 300 entries.
        if (homeJournal.Items.Count > 300) homeJournal.Items.RemoveAt(0);
        item.EnsureVisible();
    }

    /// <summary>
    /// Expects a raw log line made of a date-time in the first 19 characters, one separator
    /// character, then a keyword. Lines shorter than 23 characters, lines not starting with a
    /// digit, and lines whose prefix fails DateTime.TryParse under the current culture are returned
    /// unchanged. A line with an unrecognised keyword, including FINISHED with a nonzero error
    /// count, is also returned whole. AppendJournal then finds the time inside it.
    /// </summary>
    private static string FriendlyEvent(string input)
    {
        if (input.Length < 23 || !char.IsDigit(input[0])) return input;
        if (!DateTime.TryParse(input[..19], out var dt)) return input;
        // Skips the single separator character at index 19. Since the length is at least 23, rest
        // holds at least three characters here.
        var rest = input.Length > 20 ? input[20..] : string.Empty;
        var time = dt.ToString("HH:mm:ss");
        if (rest.StartsWith("START ")) return $"ⓘ  {time}   Запуск резервного копирования";
        // The slice offsets match the keyword plus its trailing space: 8 for "ARCHIVE " and
        // "ROTATED ", 9 for "UPLOADED ", 5 for "BUSY ". What follows, such as a file name, is kept
        // as the detail.
        if (rest.StartsWith("ARCHIVE ")) return $"▤  {time}   Создание ZIP: {rest[8..]}";
        if (rest.StartsWith("UPLOADED ")) return $"☁  {time}   Загружено в Яндекс.Диск: {rest[9..]}";
        // "EXCEL UPLOADED" does not begin with "UPLOADED ", so it cannot be taken by the cloud
        // branch above.
        if (rest.StartsWith("EXCEL UPLOADED")) return $"✓  {time}   Обновлён Excel-реестр баз";
        if (rest.StartsWith("FINISHED errors=0")) return $"✓  {time}   Завершено успешно";
        if (rest.StartsWith("ROTATED ")) return $"↻  {time}   Удалена старая версия: {rest[8..]}";
        // Error lines keep their keyword in the output, so AppendJournal's check of the reworded
        // text still sees FAILED or ERROR and labels the row as an error.
        if (rest.StartsWith("FAILED ") || rest.StartsWith("ERROR ")) return $"✕  {time}   {rest}";
        if (rest.StartsWith("BUSY ")) return $"⌑  {time}   База занята: {rest[5..]}";
        return input;
    }

    /// <summary>
    /// Without the roadmap label nothing is done, and that includes the footer refresh.
    /// </summary>
    private void UpdateProgressStatus()
    {
        if (stageRoadmap is null) return;
        var stage = progressStage.Text;
        // lastShownStage makes sure a stage is logged and can refresh the dashboard only once,
        // even when this runs many times while the stage text stays the same.
        if (stage != lastShownStage)
        {
            lastShownStage = stage;
            if (stage.Contains("Готово") || stage.Contains("Ошибка")) RefreshDashboard();
            // The current time is prefixed so AppendJournal's time regex picks it up and the stage
            // text becomes the description.
            AppendJournal($"{DateTime.Now:HH:mm:ss}   {stage}");
        }

        // Checks run in order, so a stage text containing several keywords takes the first
        // matching branch. Any unrecognised text shows preparation as the active step.
        if (stage.Contains("Архивация"))
        {
            stageRoadmap.Text = "✓ Подготовка    →    ● Архивация    →    ○ Загрузка    →    ○ Готово";
        }
        else if (stage.Contains("Загрузка") || stage.Contains("Проверка облака"))
        {
            stageRoadmap.Text = "✓ Подготовка    →    ✓ Архивация    →    ● Загрузка    →    ○ Готово";
        }
        else if (stage.Contains("Готово") || stage.Contains("Сохранено в облаке"))
        {
            stageRoadmap.Text = "✓ Подготовка    →    ✓ Архивация    →    ✓ Загрузка    →    ✓ Готово";
        }
        else
        {
            stageRoadmap.Text = "● Подготовка    →    ○ Архивация    →    ○ Загрузка    →    ○ Готово";
        }

        UpdateFooter();
    }

    /// <summary>
    /// Queries the scheduled task status on every call, and UpdateProgressStatus calls this on
    /// every progress update. "да" is shown only when the status text starts with the exact ordinal
    /// prefix "Задание установлено".
    /// </summary>
    private void UpdateFooter()
    {
        if (footerText is null) return;
        var status = TaskSetup.GetTaskStatus();
        footerText.Text = $"●  Готов к работе                     Запланировано: " +
                          $"{(status.StartsWith("Задание установлено", StringComparison.Ordinal) ? "да" : "нет")}" +
                          $"      |      Версий в облаке: {settings.RetentionVersions}" +
                          $"      |      Клиент: {settings.Client}";
    }

    /// <summary>
    /// Needs a PictureBox already on the card and an existing stageRoadmap, otherwise the card is
    /// left untouched. The existing progress controls are taken off the card and re-parented into a
    /// 3x3 grid. The icon spans all three rows of column 0, the stage and roadmap span the top row,
    /// the bar and percentage sit in the middle row, and the detail and cancel button sit in the
    /// bottom row.
    /// </summary>
    private void RebuildProgressLayout(Panel card)
    {
        var icon = card.Controls.OfType<PictureBox>().FirstOrDefault();
        if (icon is null || stageRoadmap is null) return;
        foreach (Control control in new Control[] { icon, progressStage, progressPercent, progressDetail,
                     backupProgress, stageRoadmap, cancelOperation! })
        {
            card.Controls.Remove(control);
        }

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 3,
            BackColor = Color.White,
            Padding = new Padding(8, 4, 12, 4),
            Margin = Padding.Empty
        };
        // Columns are a fixed 88 px for the icon, a fixed 98 px for the percentage and cancel
        // button, and the middle column takes all remaining width. The rows split the height
        // 34/38/28 percent.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 28));

        icon.Dock = DockStyle.Fill;
        icon.Margin = new Padding(8, 4, 12, 4);
        icon.SizeMode = PictureBoxSizeMode.Zoom;
        layout.Controls.Add(icon, 0, 0);
        layout.SetRowSpan(icon, 3);

        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            BackColor = Color.White
        };
        // The stage text gets 44 percent of the top row and the roadmap 56 percent. Both labels
        // use ellipsis so long text is cut off rather than wrapped.
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
        top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        progressStage.Dock = DockStyle.Fill;
        progressStage.Margin = new Padding(0, 0, 6, 0);
        progressStage.AutoEllipsis = true;
        progressStage.TextAlign = ContentAlignment.MiddleLeft;
        stageRoadmap.Dock = DockStyle.Fill;
        stageRoadmap.AutoEllipsis = true;
        stageRoadmap.Margin = Padding.Empty;
        stageRoadmap.TextAlign = ContentAlignment.MiddleRight;
        top.Controls.Add(progressStage, 0, 0);
        top.Controls.Add(stageRoadmap, 1, 0);
        layout.Controls.Add(top, 1, 0);
        layout.SetColumnSpan(top, 2);

        backupProgress.Dock = DockStyle.Fill;
        backupProgress.Margin = new Padding(0, 3, 7, 2);
        backupProgress.Anchor = AnchorStyles.None;
        layout.Controls.Add(backupProgress, 1, 1);
        // In WinForms, setting Anchor clears Dock, so Fill has to be applied again after the
        // Anchor assignment above.
        backupProgress.Dock = DockStyle.Fill;
        progressPercent.Dock = DockStyle.Fill;
        progressPercent.Margin = Padding.Empty;
        progressPercent.TextAlign = ContentAlignment.MiddleRight;
        layout.Controls.Add(progressPercent, 2, 1);

        progressDetail.Dock = DockStyle.Fill;
        progressDetail.Margin = Padding.Empty;
        progressDetail.AutoEllipsis = true;
        progressDetail.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(progressDetail, 1, 2);
        cancelOperation!.Dock = DockStyle.Fill;
        cancelOperation.Margin = new Padding(5, 0, 0, 0);
        layout.Controls.Add(cancelOperation, 2, 2);

        card.Controls.Add(layout);
        // Brings the grid to the top of the card's z-order. progressLayout keeps the reference to
        // the new grid.
        layout.BringToFront();
        progressLayout = layout;
    }

    /// <summary>
    /// Builds the wizard card with fixed pixel positions. The install and select buttons are kept
    /// in fields so their handlers can disable them while work is running. The text box accepts
    /// either pasted configuration text or a dropped file.
    /// </summary>
    private void BuildRcloneWizard(FlowLayoutPanel flow)
    {
        var wizard = new SoftCard { Width = 1010, Height = 322, Margin = new Padding(8, 3, 8, 15),
            BackColor = Color.White, Padding = new Padding(13) };
        wizard.Controls.Add(new Label { Text = "Быстрая настройка rclone", Left = 20, Top = 12, Width = 800, Height = 30,
            ForeColor = UiArtwork.Ink, Font = new Font("Segoe UI Semibold", 13) });
        wizard.Controls.Add(new Label { Text = "Установка без администратора → импорт конфигурации → проверка Яндекс.Диска",
            Left = 20, Top = 46, Width = 940, Height = 22, ForeColor = UiArtwork.Muted });
        var row = new FlowLayoutPanel { Left = 18, Top = 77, Width = 970, Height = 49, WrapContents = false,
            BackColor = Color.White };
        wizardInstallButton = new Button { Text = "Установить rclone", Width = 208, Height = 42 };
        wizardSelectConfigButton = new Button { Text = "Выбрать rclone.conf", Width = 207, Height = 42 };
        var paste = new Button { Text = "Сохранить текст", Width = 202, Height = 42 };
        var verify = new Button { Text = "Проверить подключение", Width = 245, Height = 42 };
        wizardInstallButton.Click += async (_, _) => await InstallRcloneFromUiAsync();
        wizardSelectConfigButton.Click += async (_, _) => await ImportRcloneFromFileAsync();
        paste.Click += async (_, _) => await ImportRcloneFromTextAsync();
        verify.Click += async (_, _) => await VerifyRcloneFromUiAsync();
        row.Controls.AddRange([wizardInstallButton, wizardSelectConfigButton, paste, verify]);
        wizard.Controls.Add(row);
        importConfigText = new TextBox { Left = 20, Top = 136, Width = 948, Height = 90, Multiline = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9.1F),
            BackColor = ColorTranslator.FromHtml("#F9FBFF") };
        importConfigText.AllowDrop = true;
        // Only file drops are accepted, shown as a copy. Other data leaves the drop effect
        // unchanged.
        importConfigText.DragEnter += (_, e) => {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
        };
        importConfigText.DragDrop += async (_, e) => {
            // Imports only when exactly one file is dropped. Dropping several files does nothing.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] dropped && dropped.Length == 1)
            {
                await ImportRcloneFromPathAsync(dropped[0]);
            }
        };
        wizard.Controls.Add(importConfigText);
        sharedCloudWarning = new CheckBox { Left = 20, Top = 236, Width = 948, Height = 38,
            Font = new Font("Segoe UI", 8.8F), ForeColor = ColorTranslator.FromHtml("#A15A24"),
            Text = "Понимаю риск: одинаковый rclone.conf даёт всем таким компьютерам доступ к одному Яндекс.Диску.",
            BackColor = Color.White };
        wizard.Controls.Add(sharedCloudWarning);
        rcloneWizardStatus = new Label { Left = 20, Top = 280, Width = 948, Height = 24, ForeColor = UiArtwork.Muted,
            Font = new Font("Segoe UI", 9F),
            Text = "Рекомендуются отдельные учётные записи: общий токен даёт доступ ко всему диску и может обновляться." };
        wizard.Controls.Add(rcloneWizardStatus);
        flow.Controls.Add(wizard);
    }
    /// <summary>
    /// Fields are saved first so the returned settings object matches what the form currently
    /// shows.
    /// </summary>
    private BackupSettings CurrentSettings()
    {
        SaveFields();
        return settings;
    }

    private void ClientChanged(object? sender, EventArgs e)
    {
        UpdateCloudFolderFromClient();
    }

    /// <summary>
    /// Asks before downloading. The install button stays disabled for the whole attempt and is
    /// re-enabled in finally, whether the install succeeds or fails. On success the returned path
    /// goes into txtRclone and is saved at once.
    /// </summary>
    private async Task InstallRcloneFromUiAsync()
    {
        if (wizardInstallButton is null) return;
        var approved = MessageBox.Show(
            "Скачать rclone с официального сайта rclone.org и установить в профиль текущего пользователя?\n\n" +
            "Существующий rclone.exe в другом каталоге не изменяется.",
            "Установка rclone", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        if (!approved) return;

        wizardInstallButton.Enabled = false;
        if (rcloneWizardStatus is not null) rcloneWizardStatus.Text = "Скачивание и проверка rclone...";
        try
        {
            var path = await RcloneProvisioner.InstallAsync();
            txtRclone.Text = path;
            SaveFields();
            if (rcloneWizardStatus is not null) rcloneWizardStatus.Text = $"rclone установлен: {path}";
            MessageBox.Show("rclone установлен. Теперь импортируйте конфигурацию и проверьте соединение.",
                "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            if (rcloneWizardStatus is not null) rcloneWizardStatus.Text = "Не удалось установить rclone.";
            MessageBox.Show(ex.Message, "Установка rclone", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { wizardInstallButton.Enabled = true; }
    }

    private async Task ImportRcloneFromFileAsync()
    {
        // A disabled button means a picker is already open, so repeat calls are ignored. When the
        // button field is null, the comparison is false and the pick still goes ahead.
        if (wizardSelectConfigButton?.Enabled == false) return;
        if (wizardSelectConfigButton is not null) wizardSelectConfigButton.Enabled = false;
        if (rcloneWizardStatus is not null)
        {
            rcloneWizardStatus.Text = "Выберите rclone.conf. Пока диалог открыт, основное окно остаётся доступным.";
        }
        try
        {
            var selected = await ConfigFilePicker.PickAsync();
            // A null or blank result is treated as a cancelled dialog.
            if (!string.IsNullOrWhiteSpace(selected))
            {
                await ImportRcloneFromPathAsync(selected);
            }
            else if (rcloneWizardStatus is not null) rcloneWizardStatus.Text = "Выбор файла отменён.";
        }
        catch (Exception ex)
        {
            if (rcloneWizardStatus is not null) rcloneWizardStatus.Text = "Не удалось открыть окно выбора файла.";
            MessageBox.Show(ex.Message, "Выбор конфигурации", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { if (wizardSelectConfigButton is not null) wizardSelectConfigButton.Enabled = true; }
    }

    private async Task ImportRcloneFromPathAsync(string path)
    {
        try
        {
            // Surrounding whitespace and double quotes are trimmed, so a path copied with quotes
            // still resolves. Missing files and files over 128 KiB (131072 bytes) are rejected
            // before reading, and their errors are shown in the catch below.
            var info = new FileInfo(path.Trim().Trim('"'));
            if (!info.Exists) throw new FileNotFoundException("Не найден файл rclone.conf.");
            if (info.Length > 128 * 1024) throw new InvalidDataException("Файл конфигурации слишком большой.");
            var contents = await File.ReadAllTextAsync(info.FullName, Encoding.UTF8);
            await ImportRcloneCoreAsync(contents);
        }
        catch (Exception ex)
        {
            if (rcloneWizardStatus is not null) rcloneWizardStatus.Text = "Ошибка чтения конфигурации.";
            MessageBox.Show(ex.Message, "Импорт файла", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task ImportRcloneFromTextAsync()
    {
        if (importConfigText is null) return;
        var text = importConfigText.Text.Trim();
        // A single line ending in ".conf", such as "rclone.conf", is treated as a file path.
        // Anything containing a newline, or not ending that way, is passed on as configuration
        // contents.
        if (!text.Contains('\n') && text.EndsWith(".conf", StringComparison.OrdinalIgnoreCase))
        {
            await ImportRcloneFromPathAsync(text);
        }
        else
        {
            await ImportRcloneCoreAsync(text);
        }
    }

    /// <summary>
    /// Steps run in a fixed order: the risk checkbox must be ticked, then the user confirms
    /// replacing the local configuration, and only then is anything written. ImportConfig returns
    /// the stored file's path, which replaces txtConfig and is saved before the connection test
    /// uses it.
    /// </summary>
    private async Task ImportRcloneCoreAsync(string contents)
    {
        if (sharedCloudWarning?.Checked != true)
        {
            MessageBox.Show("Подтвердите ознакомление с риском общего доступа к Яндекс.Диску.",
                "Подтверждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var approved = MessageBox.Show(
            "Импортировать конфигурацию в защищённый каталог текущего пользователя?\n" +
            "При повторном импорте прежняя локальная конфигурация будет заменена.\n" +
            "Если расписание уже установлено, его потребуется применить повторно.",
            "Импорт rclone.conf", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        if (!approved) return;

        try
        {
            var target = RcloneProvisioner.ImportConfig(contents);
            // Clears the pasted configuration text so it does not stay visible in the box after
            // import.
            if (importConfigText is not null) importConfigText.Clear();
            txtConfig.Text = target;
            SaveFields();
            // A failed connection check is not treated as an import error. It only changes the
            // status message, because the configuration has already been saved.
            var connected = await RcloneProvisioner.CheckAsync(txtRclone.Text, txtConfig.Text);
            if (rcloneWizardStatus is not null)
            {
                rcloneWizardStatus.Text = connected
                    ? "Конфигурация импортирована. Яндекс.Диск доступен."
                    : "Конфигурация импортирована, но подключение не подтверждено. Проверьте rclone и сеть.";
            }
            var systemTask = TaskSetup.Inspect(TaskSetup.TaskName);
            // Warns only when the scheduled task is reported as installed. That task runs as
            // SYSTEM with its own copy of the configuration, so the schedule must be applied again
            // to pick up the change.
            if (systemTask.Presence == TaskSetup.TaskPresence.Installed)
            {
                MessageBox.Show("Конфигурация сохранена. Задание от SYSTEM использует отдельную копию.\n" +
                    "Откройте «Расписание» и повторно нажмите «Установить расписание» для обновления задания.",
                    "Настройки SYSTEM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            if (rcloneWizardStatus is not null) rcloneWizardStatus.Text = "Ошибка импорта конфигурации.";
            MessageBox.Show(ex.Message, "Импорт", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task VerifyRcloneFromUiAsync()
    {
        // Fields are saved first, so the check uses the paths currently typed into the form, and
        // those paths are persisted as well. The result appears only in the status label.
        SaveFields();
        if (rcloneWizardStatus is not null) rcloneWizardStatus.Text = "Проверяем подключение...";
        var ok = await RcloneProvisioner.CheckAsync(txtRclone.Text, txtConfig.Text);
        if (rcloneWizardStatus is not null)
            rcloneWizardStatus.Text = ok ? "Яндекс.Диск доступен." : "Подключение не подтверждено; проверьте пути и авторизацию.";
    }
}
