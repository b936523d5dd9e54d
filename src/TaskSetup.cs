/*
 * Installs, inspects and repairs a Windows scheduled task that runs the backup as SYSTEM, and
 * reports on its last run. InstallAsync validates the settings and writes a settings copy whose
 * rclone paths point into ProgramDirectory. It then runs the embedded Script in an elevated
 * PowerShell, which copies files there, writes a launcher, locks folder permissions, registers the
 * task and lets Authenticated Users read it. Inspect reads the task through the Task Scheduler COM
 * API and turns failures into a TaskPresence. RepairReadAccessAsync reruns only the
 * read-permission step and then calls Inspect to confirm it worked.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvaDor;

public static class TaskSetup
{
    /// <summary>
    /// Installed means the task was read; NotFound and AccessDenied come from specific HResults in
    /// Inspect; Unavailable covers any other exception.
    /// </summary>
    public enum TaskPresence { Installed, NotFound, AccessDenied, Unavailable }
    /// <summary>
    /// Only Installed snapshots fill Enabled, State, the run times and LastResult; the other
    /// presences keep these defaults, so check Presence before reading them.
    /// </summary>
    public sealed record TaskSnapshot(TaskPresence Presence, string Description, bool Enabled = false, string State = "", DateTime? LastRun = null, DateTime? NextRun = null, int? LastResult = null);
    /// <summary>
    /// Script builds this same folder on its own from $env:ProgramData, so the two must be kept in
    /// step; InstallAsync, its failure message and TaskTelemetry all read from this field.
    /// </summary>
    public static string ProgramDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelreRia", "BackupManager");
    /// <summary>
    /// The same name appears literally in both scripts, which must match this constant for Inspect
    /// and the repair to find the task.
    /// </summary>
    public const string TaskName = "PelreRia Backup Manager";
    /// <summary>
    /// Appends an allow entry granting generic read to Authenticated Users (AU) only when the regex
    /// finds no existing AU allow entry, so repeated runs don't stack duplicates. With
    /// ErrorActionPreference Stop, a failing step ends the script, which RepairReadAccessAsync sees
    /// as a nonzero exit code.
    /// </summary>
    private const string RepairScript = """
$ErrorActionPreference='Stop'
$svc=New-Object -ComObject 'Schedule.Service'
$svc.Connect()
$task=$svc.GetFolder('\').GetTask('PelreRia Backup Manager')
$acl=$task.GetSecurityDescriptor(4)
if($acl -notmatch '\(A;[^;]*;[^;]*;;;AU\)'){
    $task.SetSecurityDescriptor(($acl+'(A;;GR;;;AU)'),0)
}
Write-Output 'TASK_READ_PERMISSION_OK'
""";
    /// <summary>
    /// The $$ raw string makes single braces and $ literal, so nothing is interpolated. The script
    /// requires administrator rights and copies the app unless it already runs from the target. It
    /// writes Run-Backup.cmd, which passes on the app's exit code. Three-days maps to DAILY every 3
    /// days, weekly to Mondays, monthly to day 1, and anything else to daily. /F replaces an
    /// existing task. Errors are printed with a SETUP_ERROR prefix, exit 1 and are logged to
    /// Setup.log.
    /// </summary>
    private const string Script = $$"""
param(
 [Parameter(Mandatory=$true)][string]$AppExe,
 [Parameter(Mandatory=$true)][string]$RcloneExe,
 [Parameter(Mandatory=$true)][string]$RcloneConfig,
 [Parameter(Mandatory=$true)][string]$Manifest,
 [Parameter(Mandatory=$true)][string]$Frequency,
 [Parameter(Mandatory=$true)][string]$TimeOfDay
)
$ErrorActionPreference='Stop'
$root=Join-Path $env:ProgramData 'PelreRia\BackupManager'
New-Item -ItemType Directory -Force -Path $root | Out-Null
Start-Transcript -Path (Join-Path $root 'Setup.log') -Append | Out-Null
try {
 $admin=([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
 if(!$admin){throw 'Administrator privileges required'}
 $target=Join-Path $root 'TorvaDor.exe'
 if([IO.Path]::GetFullPath($AppExe) -ne [IO.Path]::GetFullPath($target)) {Copy-Item -LiteralPath $AppExe -Destination $target -Force}
 Copy-Item -LiteralPath $RcloneExe -Destination (Join-Path $root 'rclone.exe') -Force
 Copy-Item -LiteralPath $RcloneConfig -Destination (Join-Path $root 'rclone.conf') -Force
 Copy-Item -LiteralPath $Manifest -Destination (Join-Path $root 'settings.json') -Force
 $run=Join-Path $root 'Run-Backup.cmd'
 $text='@echo off'+[Environment]::NewLine+
       'set "PELRERIA_BACKUP_HOME='+$root+'"'+[Environment]::NewLine+
       '"'+$target+'" --run --confirm-offline'+[Environment]::NewLine+
       'exit /b %errorlevel%'+[Environment]::NewLine
 [IO.File]::WriteAllText($run,$text,[Text.Encoding]::ASCII)
 # All secrets stay local; SYSTEM + local Administrators only.
 & icacls.exe $root '/inheritance:r' '/grant:r' '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-544:(OI)(CI)F' | Out-Null
 if($LASTEXITCODE -ne 0){throw 'Failed to protect configuration folder'}
 # The status-only JSON lives separately. Authenticated users get READ permission, never WRITE.
 $public=Join-Path $env:ProgramData 'PelreRia\BackupManagerStatus'
 New-Item -ItemType Directory -Force -Path $public | Out-Null
 & icacls.exe $public '/inheritance:r' '/grant:r' '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-544:(OI)(CI)F' '*S-1-5-11:(OI)(CI)RX' | Out-Null
 if($LASTEXITCODE -ne 0){throw 'Failed to protect public status folder'}
 $schedule=@('/Create','/TN','PelreRia Backup Manager','/TR',('"'+$run+'"'),'/ST',$TimeOfDay,'/RU','SYSTEM','/RL','HIGHEST','/F')
 switch($Frequency){
  'three-days' {$schedule+=@('/SC','DAILY','/MO','3')}
  'weekly' {$schedule+=@('/SC','WEEKLY','/MO','1','/D','MON')}
  'monthly' {$schedule+=@('/SC','MONTHLY','/D','1')}
  default {$schedule+=@('/SC','DAILY','/MO','1')}
 }
 & schtasks.exe @schedule
 if($LASTEXITCODE -ne 0){throw ('Task Scheduler returned '+$LASTEXITCODE)}
 # Task created under SYSTEM may be invisible to a regular desktop user.
 # Grant Authenticated Users generic READ only. SYSTEM/Admin retain full control.
 $scheduler=New-Object -ComObject 'Schedule.Service'
 $scheduler.Connect()
 $registered=$scheduler.GetFolder('\').GetTask('PelreRia Backup Manager')
 $existingDacl=$registered.GetSecurityDescriptor(4)
 if($existingDacl -notmatch '\(A;[^;]*;[^;]*;;;AU\)'){
   $registered.SetSecurityDescriptor(($existingDacl+'(A;;GR;;;AU)'),0)
 }
 Write-Output 'TASK_INSTALLED_READABLE'
 exit 0
} catch {
 Write-Output ('SETUP_ERROR: '+$_.Exception.Message)
 exit 1
} finally {
 Stop-Transcript | Out-Null
}
""";
    /// <summary>
    /// Mirrors the Frequency switch in Script, including the daily fallback for unknown values, so
    /// the text matches what schtasks receives; e.g. "weekly" with "02:00" reads as every Monday at
    /// 02:00.
    /// </summary>
    public static string DescribeSchedule(BackupSettings cfg) => cfg.Frequency switch
    {
        "three-days" => $"Раз в 3 дня в {cfg.Schedule}",
        "weekly" => $"Каждый понедельник в {cfg.Schedule}",
        "monthly" => $"1-го числа каждого месяца в {cfg.Schedule}",
        _ => $"Ежедневно в {cfg.Schedule}"
    };
    /// <summary>
    /// Uses late-bound dynamic calls on the COM objects; exceptions from the lookup become a
    /// snapshot instead of propagating.
    /// </summary>
    public static TaskSnapshot Inspect(string taskName = TaskName)
    {
        // Declared outside try so finally can release whichever objects were obtained before a
        // failure.
        dynamic? service = null;
        dynamic? folder = null;
        dynamic? task = null;
        try
        {
            // A null type means the ProgID isn't registered; the throw lands in the generic catch
            // as Unavailable.
            var serviceType = Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Служба планировщика Windows недоступна");
            service = Activator.CreateInstance(serviceType) ?? throw new InvalidOperationException("Не удалось открыть планировщик Windows");
            service.Connect();
            folder = service.GetFolder("\\");
            // If this throws, the exception's HResult decides between the NotFound and
            // AccessDenied branches below.
            task = folder.GetTask(taskName);
            bool enabled = task.Enabled;
            int state = (int)task.State;
            // Unlisted state numbers, 0 included, read as unknown.
            string stateText = state switch { 1 => "Отключено", 2 => "В очереди", 3 => "Готово", 4 => "Выполняется", _ => "Неизвестно" };
            DateTime lastRun = (DateTime)task.LastRunTime;
            DateTime nextRun = (DateTime)task.NextRunTime;
            int result = (int)task.LastTaskResult;
            // A run time with a year before 2000 is treated as absent and stored as null.
            return new(TaskPresence.Installed, enabled ? "Задание установлено" : "Задание отключено", enabled, stateText,
                lastRun.Year < 2000 ? null : lastRun, nextRun.Year < 2000 ? null : nextRun, result);
        }
        catch (Exception ex) when (ex.HResult is -2147024894 or -2147024893)
        {
            // These two HResult values are both treated as the task not existing.
            return new(TaskPresence.NotFound, "Задание не установлено");
        }
        catch (Exception ex) when (ex.HResult == -2147024891)
        {
            // This HResult means the task can't be read by the caller, the case
            // RepairReadAccessAsync is for.
            return new(TaskPresence.AccessDenied, "Задание существует, но нет прав на просмотр. Нужна настройка доступа.");
        }
        catch (Exception ex)
        {
            return new(TaskPresence.Unavailable, "Ошибка проверки планировщика: " + ex.Message);
        }
        finally
        {
            // Releases in reverse order of acquisition and skips objects that were never obtained.
            foreach (object? item in new object?[] { task, folder, service })
            {
                if (item is not null && System.Runtime.InteropServices.Marshal.IsComObject(item))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(item);
            }
        }
    }

    /// <summary>
    /// Keeps only the text; presence and run details are dropped.
    /// </summary>
    public static string GetTaskStatus() => Inspect().Description;

    /// <summary>Открывает обычным пользователям просмотр задания; параметры задачи не меняет.</summary>
    public static async Task RepairReadAccessAsync()
    {
        // A per-user folder, because ProgramDirectory is limited to SYSTEM and Administrators
        // after install and this unelevated process writes the script first.
        string setupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaDor", "TaskSetup");
        Directory.CreateDirectory(setupDir);
        string script = Path.Combine(setupDir, "Repair-Task-ReadAccess.ps1");
        // Written with a byte order mark so powershell.exe decodes the file as UTF-8.
        File.WriteAllText(script, RepairScript, new UTF8Encoding(true));
        // The runas verb, which asks for elevation, needs UseShellExecute.
        var startInfo = new ProcessStartInfo("powershell.exe") { UseShellExecute = true, Verb = "runas" };
        // ArgumentList quotes each item, so a script path with spaces stays one argument.
        foreach (string arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script }) startInfo.ArgumentList.Add(arg);
        using var proc = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить исправление прав");
        await proc.WaitForExitAsync();
        if (proc.ExitCode != 0)
            throw new InvalidOperationException("Windows не удалось изменить права чтения задачи. Код " + proc.ExitCode);
        // A zero exit code alone is not trusted; re-inspecting confirms the current user can now
        // read the task.
        var status = Inspect();
        if (status.Presence != TaskPresence.Installed)
            throw new InvalidOperationException("Задача по-прежнему недоступна: " + status.Description);
    }

    /// <summary>
    /// Every validation runs before anything is written or elevated; the result is the task
    /// description read after install.
    /// </summary>
    public static async Task<string> InstallAsync(BackupSettings cfg, string runningExe)
    {
        if (!File.Exists(runningExe)) throw new FileNotFoundException("Не найден исполняемый файл приложения", runningExe);
        if (!File.Exists(cfg.RcloneConfig)) throw new FileNotFoundException("Не найден файл авторизации rclone", cfg.RcloneConfig);
        if (!File.Exists(cfg.RcloneExe)) throw new FileNotFoundException("Не найден rclone.exe", cfg.RcloneExe);
        // The same string goes to schtasks /ST; e.g. "02:00" passes, while "25:00" fails because
        // hours must be 0–23.
        if (!TimeSpan.TryParseExact(cfg.Schedule, @"hh\:mm", null, out _)) throw new InvalidOperationException("Время должно быть в формате ЧЧ:ММ, например 02:00");
        if (cfg.Bases.Count(b => b.Enabled) == 0) throw new InvalidOperationException("Выберите хотя бы одну базу для резервирования");
        // The check ignores case, so "Backup/ClientA" also passes.
        if (!cfg.CloudFolder.StartsWith("backup/", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Папка в облаке должна начинаться с backup/");
        string setupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaDor", "TaskSetup");
        Directory.CreateDirectory(setupDir);
        // The rclone paths are rewritten to the copies Script places in ProgramDirectory, while
        // cfg's originals still go to the script as copy sources; properties not listed take
        // BackupSettings' defaults.
        var taskSettings = new BackupSettings
        {
            Client = cfg.Client, CloudFolder = cfg.CloudFolder, TempFolder = cfg.TempFolder, Schedule = cfg.Schedule,
            Frequency = cfg.Frequency, RetentionVersions = cfg.RetentionVersions,
            RcloneExe = Path.Combine(ProgramDirectory, "rclone.exe"), RcloneConfig = Path.Combine(ProgramDirectory, "rclone.conf"), Bases = cfg.Bases
        };
        string settingsPath = Path.Combine(setupDir, "task-settings.json");
        // Passed as -Manifest and copied by Script to settings.json in ProgramDirectory.
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(taskSettings, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        string scriptPath = Path.Combine(setupDir, "Install-ScheduledTask.ps1");
        File.WriteAllText(scriptPath, Script, new UTF8Encoding(true));
        var startInfo = new ProcessStartInfo("powershell.exe") { UseShellExecute = true, Verb = "runas" };
        foreach (string arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", scriptPath,
            "-AppExe", runningExe, "-RcloneExe", cfg.RcloneExe, "-RcloneConfig", cfg.RcloneConfig,
            "-Manifest", settingsPath, "-Frequency", cfg.Frequency, "-TimeOfDay", cfg.Schedule })
            startInfo.ArgumentList.Add(arg);
        using var proc = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить настройку");
        await proc.WaitForExitAsync();
        // Output of the elevated window isn't captured here, so the message points to Setup.log,
        // where Script's transcript is appended.
        if (proc.ExitCode != 0) throw new InvalidOperationException("Установка задания завершилась с кодом " + proc.ExitCode + ". Проверьте журнал в " + Path.Combine(ProgramDirectory, "Setup.log"));
        // May still report a problem, for example when the task exists but isn't readable.
        return GetTaskStatus();
    }
}

/// <summary>
/// What can be told about the scheduled task when the Task Scheduler itself can't be read: its
/// last run from the status report that the task's worker writes.
/// </summary>
public static class TaskTelemetry
{
    /// <summary>
    /// A null report from ReadLatest is taken to mean the task hasn't run automatically yet.
    /// </summary>
    public static string Describe()
    {
        var last = BackupReport.ReadLatest(TaskSetup.ProgramDirectory);
        return last is null ? "Отчёт задания не найден: автоматических запусков ещё не было." : "Последний запуск задания: " + Describe(last);
    }

    public static string Describe(BackupRunSummary run)
    {
        // Known result codes are translated; any other code is shown as-is.
        string result = run.Result switch
        {
            "SUCCESS" => "успешно",
            "PARTIAL_FAILURE" => "с ошибками",
            "FATAL" => "сбой",
            "RUNNING" => "выполняется",
            _ => run.Result
        };
        // E.g. SUCCESS with 3 uploaded, 5 unchanged and no error gives "<StartedAt> · успешно ·
        // загружено 3, без изменений 5, занято 0, ошибок 0"; LastError and its separator are added
        // only when the error text is not empty.
        return $"{run.StartedAt} · {result} · загружено {run.UploadedCount}, без изменений {run.UnchangedCount}, " +
               $"занято {run.BusyCount}, ошибок {run.FailedCount}" + (run.LastError.Length > 0 ? " · " + run.LastError : "");
    }
}
