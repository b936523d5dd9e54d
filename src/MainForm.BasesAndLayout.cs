/*
 * Finds 1C file bases, checks whether their database files can be opened, probes a Yandex remote
 * through rclone, and restyles the designer-built window. Discovery and manual adding both append
 * to settings.Bases, then call binding.ResetBindings so the bound list shows the change, and
 * SaveFields around the edit. Both cloud checks run "rclone about yandex:" with redirected output
 * and a cancellation timeout that kills the process. One check reports to cloudStatus and the log;
 * the other updates the header badge after the form is shown. SetupWindow expects a root
 * TableLayoutPanel with the header panel at row 0 and a TabControl at row 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorvaDor;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Reads every *.v8i starter list under 1C\1CEStart in both the per-user roaming and the
    /// machine-wide application data folders. A "[name]" line sets the name for the Connect lines
    /// after it. For example, "[Бухгалтерия]" followed by Connect=File="C:\Bases\Acc\"; adds a base
    /// named Бухгалтерия with directory C:\Bases\Acc.
    /// </summary>
    private void Discover()
    {
        SaveFields();
        var starterLists = new List<string>();
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        foreach(string appData in new[] { roaming, common })
        {
            string dir = Path.Combine(appData, "1C", "1CEStart");
            if(Directory.Exists(dir)) starterLists.AddRange(Directory.GetFiles(dir, "*.v8i"));
        }
        int added = 0;
        // The first discovered base becomes the client name only when the client is blank or one
        // of the placeholder values. It also needs the base list to be empty beforehand, which the
        // Count == 1 test below checks.
        bool setFirstClient = string.IsNullOrWhiteSpace(settings.Client) || settings.Client == "Новый клиент" || settings.Client == "н";
        // Keyed case-insensitively by directory, so bases already in settings, and repeats across
        // or within list files, are skipped.
        var existing = settings.Bases.ToDictionary(x => x.Directory, StringComparer.OrdinalIgnoreCase);
        foreach(string file in starterLists.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Log("Читаю список 1С: " + file);
            string currentName = "";
            foreach(string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                // line[1..^1] strips the brackets. A Connect line that comes before any section
                // header gets an empty name.
                if(line.StartsWith('[') && line.EndsWith(']')) currentName = line[1..^1];
                else if(line.StartsWith("Connect=", StringComparison.OrdinalIgnoreCase))
                {
                    // Only File= connections with a quoted path match, and any other connection
                    // kind is skipped. Group 1 is the text between the quotes.
                    var m = Regex.Match(line, "^Connect=File=\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase);
                    if(!m.Success) continue;
                    // Trailing backslashes are trimmed so "C:\Bases\Acc\" and "C:\Bases\Acc" map
                    // to the same dictionary key.
                    string dir = m.Groups[1].Value.TrimEnd('\\');
                    if(existing.ContainsKey(dir)) continue;
                    var item = new BaseInfo { Name = currentName, Directory = dir, Status = "Не проверена" };
                    settings.Bases.Add(item);
                    if(setFirstClient && settings.Bases.Count == 1)
                    {
                        txtClient.Text = item.Name;
                        settings.Client = item.Name;
                        setFirstClient = false;
                    }
                    // Recording the new directory here makes later lines, or other list files,
                    // that repeat it hit the ContainsKey skip above.
                    existing[dir] = item;
                    added++;
                }
            }
        }
        // false tells the BindingSource that only the items changed, not the schema, so the grid
        // rereads the list.
        binding.ResetBindings(false);
        Log($"Обнаружено новых баз: {added}. Всего: {settings.Bases.Count}");
        SaveFields();
    }

    /// <summary>
    /// Lets the user pick a folder and adds it as a base named after its last path segment. A
    /// folder already in the list, compared case-insensitively, is only logged.
    /// </summary>
    private void AddBase()
    {
        using var dlg = new FolderBrowserDialog { Description = "Выберите каталог файловой базы 1С с файлом 1Cv8.1CD" };
        if(dlg.ShowDialog() != DialogResult.OK) return;
        string folder = dlg.SelectedPath;
        if(settings.Bases.Any(b => string.Equals(b.Directory, folder, StringComparison.OrdinalIgnoreCase)))
        {
            Log("База уже добавлена");
            return;
        }
        settings.Bases.Add(new BaseInfo { Name = Path.GetFileName(folder), Directory = folder });
        binding.ResetBindings(false);
        SaveFields();
    }

    /// <summary>
    /// Runs the availability check with logging, with SaveFields called before and after it.
    /// </summary>
    private void DryRun()
    {
        SaveFields();
        RefreshBaseAvailability(true);
        SaveFields();
    }

    /// <summary>
    /// Sets each base's Status from its 1Cv8.1CD file: missing, openable, or busy. Opening with
    /// FileShare.None fails while any other handle is open on the file, so a base in use shows as
    /// busy. The stream is closed at once by the using scope. With emitLog false the statuses
    /// refresh without log lines.
    /// </summary>
    private void RefreshBaseAvailability(bool emitLog)
    {
        foreach(var b in settings.Bases)
        {
            string path = Path.Combine(b.Directory, "1Cv8.1CD");
            if(!File.Exists(path))
            {
                b.Status = "НЕ НАЙДЕНА";
                if(emitLog) Log($"{b.Name}: файл отсутствует");
            }
            else
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                    b.Status = "ДОСТУПНА";
                    if(emitLog) Log($"{b.Name}: свободна; {fs.Length:N0} байт");
                }
                catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException)
                {
                    b.Status = "ЗАНЯТА / НЕТ ДОСТУПА";
                    if(emitLog) Log($"{b.Name}: файл занят или недоступен");
                }
            }
        }
        binding.ResetBindings(false);
    }

    /// <summary>
    /// Manual cloud check. The missing-file guard reports "not configured" without starting rclone.
    /// </summary>
    private async Task CheckCloudAsync()
    {
        SaveFields();
        cloudStatus.Text = "Проверяю соединение...";
        if(!File.Exists(settings.RcloneExe) || !File.Exists(settings.RcloneConfig))
        {
            cloudStatus.Text = "НЕ НАСТРОЕНО: отсутствует rclone.exe или rclone.conf";
            Log(cloudStatus.Text);
            return;
        }
        try
        {
            // The process work runs on a pool thread. The await resumes on the UI context, so
            // cloudStatus is set on the UI thread afterwards.
            var result = await Task.Run(async () =>
            {
                var psi = new ProcessStartInfo(settings.RcloneExe)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    CreateNoWindow = true
                };
                // "yandex:" must be a remote defined in the given config. --retries 2 and
                // --timeout 15s are rclone's own limits, inside the 55 s cap below.
                foreach(string arg in new[] { "about", "yandex:", "--config", settings.RcloneConfig, "--json", "--retries", "2", "--timeout", "15s" }) psi.ArgumentList.Add(arg);
                using var proc = Process.Start(psi)!;
                // Both pipes start draining before the wait. Without this, a child that fills an
                // unread pipe buffer would block and never exit.
                var stdout = proc.StandardOutput.ReadToEndAsync();
                var stderr = proc.StandardError.ReadToEndAsync();
                // After 55 s rclone is stopped and the wait's OperationCanceledException goes on
                // to the outer catch, which shows it as a connection error.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(55));
                try { await proc.WaitForExitAsync(cts.Token); }
                catch(OperationCanceledException) { if(!proc.HasExited) proc.Kill(true); throw; }
                // ExitCode is read only after the wait completes. Zero is treated as success, and
                // otherwise the trimmed stderr text is shown.
                int code = proc.ExitCode;
                string output = await stdout;
                string error = await stderr;
                return (code, output, error);
            });
            cloudStatus.Text = result.code == 0 ? "OK — Яндекс.Диск доступен" : "ОШИБКА — " + result.error.Trim();
            Log("Проверка Яндекса: " + (result.code == 0 ? "OK" : "Ошибка " + result.code));
        }
        catch(Exception ex)
        {
            cloudStatus.Text = "Ошибка подключения: " + ex.Message;
            Log(cloudStatus.Text);
        }
    }

    /// <summary>
    /// Opens rclone's interactive config in a visible shell window, pointed at the same config file
    /// the checks use. The process is not awaited, and start failures only show a message box.
    /// </summary>
    private void OpenRcloneConfig()
    {
        if(!File.Exists(settings.RcloneExe)) { MessageBox.Show("Укажите путь к rclone.exe", "rclone"); return; }
        SaveFields();
        var psi = new ProcessStartInfo(settings.RcloneExe) { UseShellExecute = true };
        psi.ArgumentList.Add("config");
        psi.ArgumentList.Add("--config");
        psi.ArgumentList.Add(settings.RcloneConfig);
        try { Process.Start(psi); }
        catch(Exception ex) { MessageBox.Show(ex.Message); }
    }
    /// <summary>
    /// Sizes and restyles the form, lays out the header, tabs and a new footer row, and hooks the
    /// badge refresh and progress timer. Layout is suspended for both the form and the root table
    /// until every change is in.
    /// </summary>
    private void SetupWindow()
    {
        SuspendLayout();

        Width = 1570;
        Height = 1030;
        MinimumSize = new Size(1300, 830);
        Text = "PelreRia Backup Manager";
        Font = new Font("Segoe UI", 10.3f);
        BackColor = CanvasColor;

        var root = Controls.OfType<TableLayoutPanel>().First();
        root.SuspendLayout();

        root.RowCount = 3;
        // Rows 0 and 1 come from the designer and must already have RowStyles. The third style, 42
        // px, is added for the footer created below.
        root.RowStyles[0].SizeType = SizeType.Absolute;
        root.RowStyles[0].Height = 108;
        root.RowStyles[1].SizeType = SizeType.Percent;
        root.RowStyles[1].Height = 100;
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

        var header = (Panel)root.GetControlFromPosition(0, 0)!;
        SetupHeader(header);

        var tabs = (TabControl)root.GetControlFromPosition(0, 1)!;
        SetupTabs(tabs);
        SetupHome(tabs.TabPages[0]);
        // The first page gets the home layout, and each other page gets the subpage layout with
        // its tab index.
        for(int i = 1; i < tabs.TabPages.Count; i++) SetupSubpage(tabs.TabPages[i], i);

        var footer = new Panel { Dock = DockStyle.Fill, BackColor = ColorTranslator.FromHtml("#EAF0FB") };
        // Draws a one-pixel top border line across the footer.
        footer.Paint += (s, e) =>
        {
            using var p = new Pen(LightBorder);
            e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
        };

            footerText = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = UiArtwork.TableDefaultFont,
                Padding = new Padding(23, 0, 8, 0),
                ForeColor = UiArtwork.Ink,
                Text = "●  Готов к работе"
            };
            footer.Controls.Add(footerText);
        root.Controls.Add(footer, 0, 2);

        // AllControls descends into nested containers, so buttons inside panels on every tab are
        // styled too.
        foreach(var button in AllControls(tabs).OfType<Button>()) StyleButton(button);
        UpdateFooter();
        root.ResumeLayout(true);
        ResumeLayout(true);
        // The badge check waits until the form is first shown, so the rclone probe does not delay
        // the window appearing.
        Shown += async (_, _) => await RefreshCloudBadgeAsync();
        progressTimer.Tick += (_, _) => UpdateProgressStatus();
        StyleTables();
    }

    /// <summary>
    /// Yields every descendant depth-first, each parent before its children, by recursing into each
    /// child's Controls.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control parent)
    {
        foreach(Control child in parent.Controls)
        {
            yield return child;
            foreach(var nested in AllControls(child)) yield return nested;
        }
    }

    /// <summary>
    /// Paints the header background, positions the designer's logo and title labels, and adds the
    /// connection and client badges. Designer controls are found by type and text prefix, and any
    /// that are missing are left untouched.
    /// </summary>
    private void SetupHeader(Panel header)
    {
        header.Height = 108;
        header.Paint += (s,e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The gradient rectangle spans the form's Width, not the header's. The translucent
            // circle and the "1С" mark are placed relative to the right edge.
            var r = new Rectangle(0,0,Width,header.Height);
            using(var b = new LinearGradientBrush(r,UiArtwork.PanelDark,UiArtwork.PrimaryBlue,8))
            e.Graphics.FillRectangle(b,r);
            using var circle = new SolidBrush(Color.FromArgb(78,255,255,255));
            e.Graphics.FillEllipse(circle,Width-165,15,150,150);
            using var font = new Font("Segoe UI",12f);
            using var ink = new SolidBrush(ColorTranslator.FromHtml("#A9C9FF"));
            e.Graphics.DrawString("1С",font,ink,Width-95,42);
        };

        var logo = header.Controls.OfType<PictureBox>().FirstOrDefault();
        if(logo is not null)
        {
            logo.Left = 23; logo.Top = 10; logo.Width = 102; logo.Height = 86;
            logo.BackColor = Color.Transparent;
        }

        var title = header.Controls.OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("PelreRia"));
        if(title is not null)
        {
            title.Left = 143; title.Top = 17; title.Width = 670; title.Height = 40;
            title.Font = new Font("Segoe UI Semibold",22f); title.ForeColor = Color.White; title.BackColor = Color.Transparent;
        }

        var subtitle = header.Controls.OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("Резервные"));
        if(subtitle is not null)
        {
            subtitle.Left = 145; subtitle.Top = 66; subtitle.Width = 800; subtitle.Height = 27;
            subtitle.Font = new Font("Segoe UI",11f); subtitle.ForeColor = ColorTranslator.FromHtml("#CFDEF7"); subtitle.BackColor = Color.Transparent;
        }

        // Designer labels reading exactly "DEVELOPER PREVIEW" are hidden rather than removed.
        foreach(var preview in header.Controls.OfType<Label>().Where(l => l.Text == "DEVELOPER PREVIEW")) preview.Visible = false;

        headerConnection = new Label
        {
            Text = "◌  Яндекс.Диск: проверяется",
            Height = 34,
            Width = 360,
            TextAlign = ContentAlignment.MiddleRight,
            Top = 16,
            Font = new Font("Segoe UI Semibold", 11f),
            ForeColor = Color.White,
            BackColor = Color.Transparent
        };
        headerClientName = new Label
        {
            Text = "Клиент: " + settings.Client,
            Width = 460,
            Height = 28,
            Top = 62,
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 10.3f),
            ForeColor = ColorTranslator.FromHtml("#D6E4FC"),
            BackColor = Color.Transparent,
            AutoEllipsis = true
        };
        header.Controls.Add(headerConnection);
        header.Controls.Add(headerClientName);
        // The badges have fixed widths and no anchoring, so PositionHeaderWidgets places them now
        // and again after every resize.
        header.Resize += (_, _) => PositionHeaderWidgets();
        PositionHeaderWidgets();
        // A blank client box shows "н", one of the placeholder values Discover treats as unset.
        txtClient.TextChanged += (_, _) =>
        {
            if(headerClientName is not null) headerClientName.Text = "Клиент: " + (string.IsNullOrWhiteSpace(txtClient.Text) ? "н" : txtClient.Text);
        };
    }

    /// <summary>
    /// Header badge check. It is like CheckCloudAsync, but it runs directly on the UI thread
    /// between awaits, passes no --retries flag, and reports only by text and colour.
    /// </summary>
    private async Task RefreshCloudBadgeAsync()
    {
        if(headerConnection is null) return;
        if(!File.Exists(settings.RcloneExe) || !File.Exists(settings.RcloneConfig))
        {
            headerConnection.Text = "●  Яндекс.Диск: не настроен";
            headerConnection.ForeColor = ColorTranslator.FromHtml("#FFD29E");
            return;
        }
        try
        {
            var psi = new ProcessStartInfo(settings.RcloneExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach(var arg in new[] { "about", "yandex:", "--config", settings.RcloneConfig, "--json", "--timeout", "15s" }) psi.ArgumentList.Add(arg);
            using var child = Process.Start(psi)!;
            var stdout = child.StandardOutput.ReadToEndAsync();
            var stderr = child.StandardError.ReadToEndAsync();
            // This uses a shorter 35 s cap than the manual check. A timeout stops rclone, lands in
            // the catch and shows the badge as unavailable.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(35));
            try { await child.WaitForExitAsync(cts.Token); }
            catch(OperationCanceledException) { if(!child.HasExited) child.Kill(true); throw; }
            // Both reads are awaited even though their text is unused, so the pipes are fully
            // drained before the exit code is read.
            await Task.WhenAll(stdout, stderr);
            // The form may have closed during the awaits, and then the badge is left alone.
            if(IsDisposed) return;
            bool ok = child.ExitCode == 0;
            headerConnection.Text = ok ? "●  Яндекс.Диск: подключён" : "●  Яндекс.Диск: ошибка связи";
            headerConnection.ForeColor = ok ? ColorTranslator.FromHtml("#7DE2A9") : ColorTranslator.FromHtml("#FFCE94");
        }
        catch
        {
            if(IsDisposed) return;
            headerConnection.Text = "●  Яндекс.Диск: недоступен";
            headerConnection.ForeColor = ColorTranslator.FromHtml("#FFCE94");
        }
    }
    

    /// <summary>
    /// Owner-draws fixed-size tabs as rounded pills, each with an icon and text.
    /// </summary>
    private void SetupTabs(TabControl tabs)
    {
        tabs.BackColor = CanvasColor;
        tabs.Padding = new Point(8, 6);
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabs.SizeMode = TabSizeMode.Fixed;
        tabs.ItemSize = new Size(185, 70);
        tabs.Resize += (s,e) =>
        {
            // Splits the client width evenly across the tabs, with a 152 px minimum. For example,
            // a 1534 px client width with 6 tabs gives (1534 − 14) / 6 = 253. The size is
            // reassigned only when it changes, which avoids needless relayouts.
            int width = Math.Max(152, (tabs.ClientSize.Width - 14) / tabs.TabCount);
            if(tabs.ItemSize.Width != width) tabs.ItemSize = new Size(width, 70);
        };
        tabs.Font = new Font("Segoe UI Semibold", 10.6f);
        tabs.DrawItem += (s, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var cell = tabs.GetTabRect(e.Index);
            // Fills the whole cell with the canvas colour first, so the default tab look does not
            // show around the pill.
            using(var canvas = new SolidBrush(CanvasColor)) e.Graphics.FillRectangle(canvas, cell);
            bool selected = e.Index == tabs.SelectedIndex;
            // The pill is inset 4 px on each side, 9 px at the top and 5 px at the bottom of the
            // cell.
            var pill = new Rectangle(cell.X + 4, cell.Y + 9, cell.Width - 8, cell.Height - 14);
            using var path = UiArtwork.Round(pill, 10);
            using var fill = new LinearGradientBrush(pill,
                selected ? ColorTranslator.FromHtml("#447FE2") : Color.White,
                selected ? ColorTranslator.FromHtml("#2059CB") : ColorTranslator.FromHtml("#F8FAFF"), 0f);
            e.Graphics.FillPath(fill, path);
            using var border = new Pen(selected ? UiArtwork.Primary : LightBorder, 1.3f);
            e.Graphics.DrawPath(border, path);
            // The icon is chosen by tab position, so the order of this array must match the order
            // of the tab pages.
            string[] icons = { "database", "cloud", "calendar", "archive", "activity", "book" };
            Color iconColor = selected ? Color.White : UiArtwork.Primary;
            UiArtwork.Draw(e.Graphics, icons[e.Index], new RectangleF(pill.Left + 12, pill.Top + 14, 27, 27), iconColor);
            string label = tabs.TabPages[e.Index].Text;
            // The text starts 44 px into the pill, past the 27 px icon. Long labels are cut with
            // an ellipsis.
            TextRenderer.DrawText(e.Graphics, label, tabs.Font, new Rectangle(pill.Left + 44, pill.Top + 10, pill.Width - 49, pill.Height - 17),
                selected ? Color.White : UiArtwork.Ink, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
    }
}
