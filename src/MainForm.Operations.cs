/*
 * Partial form logic that builds the rclone help tab and the diagnostics tab, saves and restores
 * settings, manages the Windows scheduled task, and runs a one-off backup. Settings go through one
 * object: PopulateFields copies it into the controls, and SaveFields copies the controls back and
 * writes it as JSON before any task install or manual run. A manual backup starts this same
 * executable as a separate worker process. While it runs, a timer polls a progress JSON file in
 * appHome. When it exits, the result is taken from its exit code and the newest log.
 */
using ClosedXML.Excel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace TorvaDor;

public sealed partial class MainForm : Form
{
    private void BuildHelp(TabPage tab)
    {
        // Top-down, non-wrapping flow with AutoScroll, so the wizard, text, command rows and
        // footer stack vertically and scroll as one column.
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
        tab.Controls.Add(panel);

        // The wizard is placed directly under the heading, above the step-by-step text and command
        // rows.
        panel.Controls.Add(new Label { Text = "Подключение Яндекс.Диска через rclone", AutoSize = true, Font = new Font("Segoe UI", 13F, FontStyle.Bold), Margin = new Padding(10) });
        BuildRcloneWizard(panel);
        var help = "1. Установите rclone с https://rclone.org/downloads/\r\n2. Запустите rclone config. Выберите n → имя yandex → тип yandex.\r\n3. Оставьте client_id и client_secret пустыми; advanced config — n.\r\n4. Выберите авторизацию через браузер (y), войдите в Яндекс и подтвердите доступ.\r\n5. Сохраните подключение (y), затем выход (q).\r\n6. На сервере с заблокированным OAuth-портом авторизуйте rclone на ПК, перенесите rclone.conf защищённо.\r\n7. Не отправляйте токены в чат. Ограничьте ACL конфигурации для администратора и системной учётки.\r\n8. Проверьте доступность через кнопку на вкладке Яндекс.Диск.\r\n9. Если порт 53682 занят или зарезервирован, сначала проверьте его.\r\n10. В PowerShell администратора можно перезапустить HNS (команда ниже). Внимание: Docker, WSL и виртуальные сети могут временно отключиться.";
        panel.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Width = 1000, Height = 260, Text = help, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10F) });

        // Each pair is a label and the exact command text. The copy button puts that text on the
        // clipboard, so changing the second string changes what users paste.
        foreach (var item in new (string, string)[] {
            ("Настройка подключения", @"C:\Tools\rclone\rclone.exe config"),
            ("Авторизация на домашнем ПК", @"C:\Tools\rclone\rclone.exe authorize yandex"),
            ("Путь к конфигурации", @"C:\Tools\rclone\rclone.exe config file"),
            ("Проверка соединения", @"C:\Tools\rclone\rclone.exe about yandex:"),
            ("Повторная авторизация", @"C:\Tools\rclone\rclone.exe config reconnect yandex:"),
            ("Проверить порт 53682", "Get-NetTCPConnection -LocalPort 53682 -ErrorAction SilentlyContinue"),
            ("Освободить порт (HNS)", "Restart-Service -Name hns -Force") })
        {
            // One row per command: a fixed-width label, a read-only command box and an icon-only
            // copy button, laid out horizontally without wrapping.
            var row = new FlowLayoutPanel { Width = 1010, Height = 53, WrapContents = false };
            row.Controls.Add(new Label { Text = item.Item1, Width = 215, Height = 37, TextAlign = ContentAlignment.MiddleLeft });
            row.Controls.Add(new TextBox { Text = item.Item2, ReadOnly = true, Width = 585, Margin = new Padding(2, 8, 7, 0) });
            // The button has no text, so AccessibleName carries the command label for screen
            // readers. The Tag marks it as icon-only.
            var copy = new Button { Width = 42, Height = 42, Margin = new Padding(8, 3, 0, 0), Text = "", Tag = "icon-only-copy", Image = UiArtwork.Make("copy", 20, UiArtwork.Primary), ImageAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Cursor = Cursors.Hand, AccessibleName = "Копировать команду: " + item.Item1 };
            copy.FlatAppearance.BorderColor = LightBorder; copy.FlatAppearance.BorderSize = 1; new ToolTip().SetToolTip(copy, "Копировать команду");
            // The lambda captures this iteration's tuple, since C# foreach variables are per
            // iteration. Each button therefore copies its own row's command.
            copy.Click += (_, _) => Clipboard.SetText(item.Item2);
            row.Controls.Add(copy);
            panel.Controls.Add(row);
        }
        panel.Controls.Add(new Label { Text = "Токен хранится в rclone.conf. При передаче файла используйте защищённый канал. Установка клиента Яндекс.Диска не требуется.", Width = 1000, Height = 58, Margin = new Padding(10, 14, 0, 0) });
    }
    private void RefreshTaskInfo()
    {
        // The whole status display comes from one snapshot of the task's presence and description.
        var snapshot = TaskSetup.Inspect(TaskSetup.TaskName);
        taskStatusLabel.Text = "Windows: " + snapshot.Description;
        // Telemetry text is appended only when the task state could not be read at all, not when
        // access is merely denied.
        if (snapshot.Presence == TaskSetup.TaskPresence.Unavailable)
            taskStatusLabel.Text += Environment.NewLine + TaskTelemetry.Describe();
        // Only AccessDenied gets the amber colour and the repair button. Every other state uses
        // the normal ink colour and hides the button.
        taskStatusLabel.ForeColor = snapshot.Presence == TaskSetup.TaskPresence.AccessDenied ? ColorTranslator.FromHtml("#A45B16") : UiArtwork.Ink;
        taskRepairButton.Visible = snapshot.Presence == TaskSetup.TaskPresence.AccessDenied;
        RefreshDashboard();
    }

    private async Task RepairTaskAccessAsync()
    {
        // Nothing changes unless the user answers Yes. The elevation prompt comes later, inside
        // RepairReadAccessAsync.
        if (MessageBox.Show("Разрешить текущему пользователю просматривать состояние задания Windows?\n\nРасписание, настройки резервирования и запуск от SYSTEM не изменятся. Windows запросит права администратора.",
            "Исправить доступ к заданию", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The button stays disabled for the whole async repair and is re-enabled in finally,
        // whatever the outcome, so it cannot be clicked twice.
        taskRepairButton.Enabled = false;
        taskStatusLabel.Text = "Исправляем права просмотра задания...";
        try
        {
            await TaskSetup.RepairReadAccessAsync();
            // The task is inspected again after repair, so the status label and the button
            // visibility reflect the new rights.
            RefreshTaskInfo();
            MessageBox.Show("Теперь статус задания доступен для просмотра.", "Права исправлены", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { taskStatusLabel.Text = "Изменение прав отменено"; }
        catch (Exception ex) { taskStatusLabel.Text = "Ошибка: " + ex.Message; MessageBox.Show(ex.Message, "Исправление прав", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { taskRepairButton.Enabled = true; }
    }

    private async Task InstallScheduleAsync()
    {
        // Fields are saved first, so both the confirmation text and the installed task use what is
        // on screen now, not the last saved settings.
        SaveFields();
        if (MessageBox.Show("Установить задание резервного копирования?\n\n" + TaskSetup.DescribeSchedule(settings) +
            "\nВерсий каждой базы: " + settings.RetentionVersions +
            "\n\nЗадача будет запускаться от SYSTEM, без входа пользователя." +
            "\nУбедитесь, что к моменту копирования пользователи выходят из 1С." +
            "\nФайл, занятый 1С, не должен архивироваться." +
            "\n\nДля установки потребуется подтверждение UAC администратора.", "Установка расписания", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            taskStatusLabel.Text = "Устанавливаю задание... Подтвердите UAC Windows.";
            var myExe = Application.ExecutablePath;
            // Only an application file named TorvaDor.exe is accepted, the name the task script
            // copies and runs.
            if (!Path.GetFileName(myExe).Equals("TorvaDor.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Установите автономный EXE; запуск через dotnet не поддерживает установку задания.");
            // InstallAsync receives the current executable path along with the just-saved
            // settings. A UAC refusal surfaces as Win32Exception with native code 1223 (the Win32
            // "operation cancelled" code) and is reported as a user cancel, not an error.
            await TaskSetup.InstallAsync(settings, myExe);
            RefreshTaskInfo();
            MessageBox.Show("Расписание создано. " + TaskSetup.DescribeSchedule(settings) + "\nКонфигурация и rclone.conf защищены локальными правами SYSTEM/Администраторы.", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { taskStatusLabel.Text = "Установка отменена пользователем"; }
        catch (Exception ex) { taskStatusLabel.Text = "Ошибка установки: " + ex.Message; MessageBox.Show(ex.Message, "Не удалось создать задание", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void BuildLogs(TabPage tab)
    {
        // Toolbar row holding the four diagnostics actions above the log text box.
        var panel = Row(); panel.Height = 58;
        panel.Controls.Add(MakeButton("Обновить журнал", RefreshDiagnostics, 175));
        // The button is created with an empty action and given its handler afterwards, because
        // that handler must change the button's own text.
        var errorsButton = MakeButton("Только ошибки", () => { }, 165);
        errorsButton.Click += (_, _) =>
        {
            // Flips between errors-only and all events, then relabels the button to name the other
            // mode before reloading the view.
            diagnosticsOnlyErrors = !diagnosticsOnlyErrors;
            errorsButton.Text = diagnosticsOnlyErrors ? "Все события" : "Только ошибки";
            RefreshDiagnostics();
        };
        panel.Controls.Add(errorsButton);
        panel.Controls.Add(MakeButton("Экспорт отчёта ZIP", ExportDiagnostics, 190));
        panel.Controls.Add(MakeButton("Открыть журналы", () => Process.Start(new ProcessStartInfo("explorer.exe", Path.Combine(appHome, "Logs")) { UseShellExecute = true }), 180));
        logs.Dock = DockStyle.Fill; logs.Multiline = true; logs.ScrollBars = ScrollBars.Both; logs.Font = new Font("Consolas", 10F); logs.ReadOnly = true;
        tab.Controls.Add(logs); tab.Controls.Add(panel);
        // The diagnostics view first loads when the form is shown, not while the tab is being
        // built.
        Shown += (_, _) => RefreshDiagnostics();
    }

    private void Log(string text)
    {
        // Calls from worker threads are re-posted to the UI thread, because the text box may only
        // be touched there. The call returns without waiting.
        if (InvokeRequired) { BeginInvoke(() => Log(text)); return; }
        // The same message goes to the on-screen log with a time stamp and to the journal with the
        // same time format.
        logs.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}");
        AppendJournal($"{DateTime.Now:HH:mm:ss}   {text}");
    }

    private void LoadSettings()
    {
        try
        {
            // A missing file leaves the current settings untouched. JSON "null" yields fresh
            // defaults. A read or parse failure is only logged and also leaves settings as they
            // were.
            if (File.Exists(ConfigPath)) settings = JsonSerializer.Deserialize<BackupSettings>(File.ReadAllText(ConfigPath)) ?? new();
        }
        catch (Exception ex) { Log("Ошибка настроек: " + ex.Message); }
    }

    private void PopulateFields()
    {
        // The flag is raised only while the text boxes and radio buttons are assigned. It is
        // lowered before the grid is bound.
        loadingSettings = true;
        txtClient.Text = settings.Client; txtCloud.Text = settings.CloudFolder; txtTemp.Text = settings.TempFolder;
        txtTime.Text = settings.Schedule; txtRclone.Text = settings.RcloneExe; txtConfig.Text = settings.RcloneConfig;
        lastAutomaticCloudPath = DefaultCloudFolder(settings.Client);
        // An unknown stored frequency falls back to the daily option, and an unknown retention
        // count falls back to 3 versions.
        if (frequencyButtons.TryGetValue(settings.Frequency, out var frequencyButton)) frequencyButton.Checked = true;
        else frequencyButtons["daily"].Checked = true;
        if (retentionButtons.TryGetValue(settings.RetentionVersions, out var retentionButton)) retentionButton.Checked = true;
        else retentionButtons[3].Checked = true;
        loadingSettings = false;
        // BindingList wraps settings.Bases instead of copying it, so grid edits land in the same
        // list that SaveFields serializes.
        binding.DataSource = new BindingList<BaseInfo>(settings.Bases);
        RefreshBaseAvailability(false);
    }

    private void SaveFields()
    {
        // Pending cell edits are committed first; otherwise a value still being typed in the grid
        // would be missing from the saved JSON.
        grid.EndEdit(); binding.EndEdit();
        settings.Client = txtClient.Text.Trim();
        // Surrounding spaces and slashes are stripped, e.g. " /Backups/Client/ " becomes
        // "Backups/Client".
        settings.CloudFolder = txtCloud.Text.Trim().Trim('/');
        settings.TempFolder = txtTemp.Text.Trim();
        settings.Schedule = txtTime.Text.Trim();
        // With no frequency checked, FirstOrDefault returns a default pair whose key is null, so
        // "daily" is used.
        settings.Frequency = frequencyButtons.FirstOrDefault(b => b.Value.Checked).Key ?? "daily";
        settings.RetentionVersions = retentionButtons.FirstOrDefault(b => b.Value.Checked).Key;
        // With no retention checked, the default pair's key is 0, so it is replaced by 3. A
        // checked button keyed 0 would be replaced the same way.
        if (settings.RetentionVersions == 0) settings.RetentionVersions = 3;
        settings.RcloneExe = txtRclone.Text.Trim();
        settings.RcloneConfig = txtConfig.Text.Trim();
        // The directory is created before writing. File errors here are not caught and reach the
        // caller.
        Directory.CreateDirectory(appHome);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        Log("Настройки сохранены: " + ConfigPath);
    }

    private void BeginManualProgress(string database)
    {
        // Any progress file from an earlier run is removed, so the first poll cannot show a stale
        // stage. A locked file is ignored.
        var progressFile = Path.Combine(appHome, "manual-progress.json");
        try { if (File.Exists(progressFile)) File.Delete(progressFile); }
        catch (IOException) { }
        progressStage.Text = "☁  " + database + " · Подготовка";
        // The database name is kept in the Tag because each poll rebuilds the stage text from it.
        progressStage.Tag = database;
        progressPercent.Text = "—";
        progressDetail.Text = "Проверяем подключение Яндекс.Диска и доступность базы...";
        // Starts as an indeterminate marquee until the worker reports a numeric percent.
        backupProgress.Style = ProgressBarStyle.Marquee; backupProgress.MarqueeAnimationSpeed = 20;
        progressHost.Visible = true;
        if (cancelOperation is not null) { cancelOperation.Visible = true; cancelOperation.Enabled = true; }
        progressTimer.Start();
    }

    private void PollManualProgress()
    {
        var progressFile = Path.Combine(appHome, "manual-progress.json");
        // Until the worker writes its first progress file, the "Подготовка" (preparation) text set
        // at start stays on screen.
        if (!File.Exists(progressFile)) return;
        try
        {
            // The worker may be writing the file during the read. IO and JSON errors are
            // swallowed, and the next tick tries again.
            using var document = JsonDocument.Parse(File.ReadAllText(progressFile));
            var stage = document.RootElement.TryGetProperty("Stage", out var s) ? s.GetString() ?? "Обработка" : "Обработка";
            var details = document.RootElement.TryGetProperty("Details", out var d) ? d.GetString() ?? "" : "";
            var database = progressStage.Tag as string ?? "";
            progressStage.Text = "☁  " + database + " · " + stage;
            // Details are cut to 165 characters; for example, a 200-character message shows its
            // first 165.
            progressDetail.Text = details.Length > 165 ? details[..165] : details;
            // Only an integer Number value switches to a determinate bar. A missing, string or
            // fractional Percent returns to the marquee and "—".
            if (document.RootElement.TryGetProperty("Percent", out var pElement) &&
                pElement.ValueKind == JsonValueKind.Number && pElement.TryGetInt32(out var percent))
            {
                // Out-of-range values are clamped before use, e.g. 120 shows as 100% and -5 as 0%.
                percent = Math.Clamp(percent, 0, 100);
                if (backupProgress.Style != ProgressBarStyle.Continuous) backupProgress.Style = ProgressBarStyle.Continuous;
                backupProgress.Value = percent;
                progressPercent.Text = percent + "%";
            }
            else
            {
                if (backupProgress.Style != ProgressBarStyle.Marquee) backupProgress.Style = ProgressBarStyle.Marquee;
                progressPercent.Text = "—";
            }
        }
        catch (IOException) { }
        catch (JsonException) { }
    }

    private async Task BackupOneNowAsync(BaseInfo db)
    {
        if (!db.Enabled) { MessageBox.Show("Сначала отметьте эту базу галочкой «Копировать».", "Резервная копия"); return; }
        // The backup is refused unless this data file exists in the base's directory.
        var dataFile = Path.Combine(db.Directory, "1Cv8.1CD");
        if (!File.Exists(dataFile)) { db.Status = "НЕ НАЙДЕНА"; binding.ResetBindings(false); MessageBox.Show("Файл базы не найден:\n" + dataFile, "Резервная копия", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Opening with FileShare.None fails if any other process holds the file open, which is
        // read as "busy". The handle is released at once.
        try { using var probe = new FileStream(dataFile, FileMode.Open, FileAccess.Read, FileShare.None); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { db.Status = "ЗАНЯТА / НЕТ ДОСТУПА"; binding.ResetBindings(false); MessageBox.Show("Файл базы занят или нет прав доступа.\n\n" + db.Name + "\n\nЗавершите все сеансы 1С и повторите проверку.", "Копирование запрещено", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Settings are saved before the rclone checks, so paths just typed on screen are the ones
        // tested and the ones the worker reads.
        SaveFields();
        if (!File.Exists(settings.RcloneExe) || !File.Exists(settings.RcloneConfig)) { MessageBox.Show("Сначала настройте подключение Яндекс.Диска во вкладке «Яндекс.Диск».", "Подключение не настроено", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (MessageBox.Show("Создать новую копию базы сейчас?\n\n" + db.Name + "\n" + db.Directory + "\n\nАрхив будет загружен на Яндекс.Диск, даже если база не изменялась. Применится выбранная ротация версий.\n\nВажно: убедитесь, что все пользователи завершили работу с базой 1С. Краткая проверка доступности файла не гарантирует согласованную копию.", "Загрузить резервную копию", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The backup runs in a child process of this same executable, so that path must resolve to
        // an existing file.
        var exe = Application.ExecutablePath;
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) { MessageBox.Show("Не удалось определить путь к приложению.", "Ошибка"); return; }
        // The grid is locked and the progress UI shown before the worker starts. The finally block
        // undoes both.
        grid.Enabled = false; BeginManualProgress(db.Name); db.Status = "↑ ЗАГРУЖАЕТСЯ..."; binding.ResetBindings(false); Log("Ручной бэкап: " + db.Name + " → " + settings.CloudFolder);
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList passes each part as its own argument, so a directory with spaces stays
            // a single value after --only.
            foreach (var part in new[] { "--run", "--confirm-offline", "--force", "--only", db.Directory }) psi.ArgumentList.Add(part);
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить обработчик копирования");
            await process.WaitForExitAsync();
            // The worker has saved its final report by now; the card shows that run's result.
            RefreshDashboard();
            // A cancel request lives only as long as the manual run it was made for.
            File.Delete(Path.Combine(appHome, "cancel.request"));
            // Success needs both exit code 0 and an "UPLOADED <name>" line in the newest log. An
            // exit code of 0 alone is not enough.
            var latest = NewestLog();
            var log = latest is not null ? File.ReadAllText(latest.FullName) : "";
            if (process.ExitCode == 0 && log.Contains("UPLOADED " + db.Name, StringComparison.Ordinal))
            { db.Status = "✓ В ОБЛАКЕ"; Log("Успешно загружено: " + db.Name); MessageBox.Show("Копия загружена на Яндекс.Диск.\n\n" + db.Name + "\nПроверьте версию во вкладке «Архивы».", "Успешно", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            else { db.Status = process.ExitCode == 3 ? "УЖЕ ВЫПОЛНЯЕТСЯ" : "ОШИБКА"; Log("Не удалось сохранить " + db.Name + "; код " + process.ExitCode); MessageBox.Show("Копирование не подтверждено. Код: " + process.ExitCode + "\nСведения об ошибке: вкладка «Диагностика» и файл журнала:\n" + (latest?.FullName ?? "не найден"), "Результат", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        catch (Exception ex) { db.Status = "ОШИБКА"; Log("Ошибка ручного резервирования: " + ex.Message); MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { progressTimer.Stop(); PollManualProgress(); if (cancelOperation is not null) cancelOperation.Visible = false; grid.Enabled = true; binding.ResetBindings(false); }
    }
}
