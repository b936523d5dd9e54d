/*
 * Tests for the backup worker, each run against a fresh TestHome that is disposed after the test.
 * A test adds bases, saves settings and runs the worker with command-line flags. It then checks
 * the exit code, the JSON files the worker leaves in the home folder and the zips and catalogue on
 * the backup disk. Exit codes the tests expect: 0 for success, 1 for partial failure or a busy
 * base, 2 for fatal, cancelled or cloud errors, and 3 when another worker holds the lock.
 */
namespace TorvaDor.Tests;

public sealed class WorkerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so no two tests share this home; Dispose
    /// releases it at the end of each test.
    /// </summary>
    private readonly TestHome home = new();

    public void Dispose() => home.Dispose();

    /// <summary>
    /// Lists the zips in the base's backup folder, whose name uses the base directory's last
    /// segment twice; a base at ".../Trade" maps to "База Trade [Trade]". This throws if the folder
    /// does not exist, so callers use it only after an upload.
    /// </summary>
    private string[] Zips(string baseDir) =>
        Directory.GetFiles(Path.Combine(home.Disk, "backup", "Test", "База " + Path.GetFileName(baseDir) + " [" + Path.GetFileName(baseDir) + "]"), "*.zip");

    [Fact]
    public void FirstRunUploadsVerifiedZipAndCatalogueThenSecondRunIsUnchanged()
    {
        var trade = home.AddBase("Trade");
        home.Save(home.Settings(trade));

        Assert.Equal(0, TestHome.Worker("--run", "--confirm-offline"));
        var zip = Assert.Single(Zips(trade));
        Assert.True(File.Exists(Path.Combine(home.Disk, "backup", "Test", "Каталог_баз.xlsx")));
        // The archive must hold exactly one entry, the 1Cv8.1CD file itself.
        using (var archive = System.IO.Compression.ZipFile.OpenRead(zip)) Assert.Equal("1Cv8.1CD", Assert.Single(archive.Entries).Name);
        Assert.Equal("SUCCESS", home.Json("status.json").GetProperty("Result").GetString());
        Assert.Equal(1, home.Json("status.json").GetProperty("UploadedCount").GetInt32());
        // state.json keeps one property per backed-up base, so one base gives one entry.
        Assert.Single(home.Json("state.json").EnumerateObject());

        // With nothing changed, the second run still exits 0, marks the base UNCHANGED and adds no
        // second zip.
        Assert.Equal(0, TestHome.Worker("--run", "--confirm-offline"));
        Assert.Equal("UNCHANGED", home.Json("status.json").GetProperty("Bases")[0].GetProperty("Status").GetString());
        Assert.Single(Zips(trade));
    }

    [Fact]
    public void UnchangedBaseWhoseCloudZipIsGoneIsUploadedAgain()
    {
        var trade = home.AddBase("Trade");
        home.Save(home.Settings(trade));
        Assert.Equal(0, TestHome.Worker("--run", "--confirm-offline"));
        // The cloud copy is removed while state.json still records the base. The next run must
        // notice the missing zip instead of trusting the saved state.
        File.Delete(Assert.Single(Zips(trade)));

        Assert.Equal(0, TestHome.Worker("--run", "--confirm-offline"));
        Assert.Equal("UPLOADED", home.Json("status.json").GetProperty("Bases")[0].GetProperty("Status").GetString());
        Assert.Single(Zips(trade));
    }

    [Fact]
    public void ForcedRunOfOneBaseWithRetentionOneRotatesTheOlderZipAndReportsProgress()
    {
        var trade = home.AddBase("Trade");
        var other = home.AddBase("Other");
        var settings = home.Settings(trade, other);
        settings.RetentionVersions = 1;
        home.Save(settings);
        Assert.Equal(0, TestHome.Worker("--run", "--confirm-offline"));
        var first = Assert.Single(Zips(trade));
        // Keeps the two runs more than a second apart, so the NotEqual check below can see that a
        // new zip replaced the old one.
        Thread.Sleep(1100);

        // --force reuploads the unchanged base, and --only limits the run to it. Other is absent
        // from Bases, and RetentionVersions 1 leaves a single zip.
        Assert.Equal(0, TestHome.Worker("--run", "--confirm-offline", "--force", "--only", trade));
        var second = Assert.Single(Zips(trade));
        Assert.NotEqual(first, second);
        var status = home.Json("status.json");
        Assert.Equal(1, status.GetProperty("UploadedCount").GetInt32());
        Assert.Equal(trade, Assert.Single(status.GetProperty("Bases").EnumerateArray()).GetProperty("Directory").GetString());
        // Forced runs write manual-progress.json, which must end at the final stage with Percent
        // 100.
        var progress = home.Json("manual-progress.json");
        Assert.Equal("Готово", progress.GetProperty("Stage").GetString());
        Assert.Equal(100, progress.GetProperty("Percent").GetInt32());
    }

    [Fact]
    public void MissingBaseIsReportedAndExitsOne()
    {
        var trade = home.AddBase("Trade");
        // The second path is never created. Bases keeps settings order, so the results read
        // UPLOADED then MISSING.
        home.Save(home.Settings(trade, Path.Combine(home.Root, "bases", "Gone")));

        Assert.Equal(1, TestHome.Worker("--run", "--confirm-offline"));
        var status = home.Json("status.json");
        Assert.Equal("PARTIAL_FAILURE", status.GetProperty("Result").GetString());
        Assert.Equal(["UPLOADED", "MISSING"], status.GetProperty("Bases").EnumerateArray().Select(b => b.GetProperty("Status").GetString()));
    }

    [Fact]
    public void BaseHeldOpenIsBusyAndNotArchived()
    {
        var trade = home.AddBase("Trade");
        home.Save(home.Settings(trade));

        // Holding the database file open with ReadWrite sharing makes the base busy. The worker
        // exits 1 and never creates its backup folder.
        using (new FileStream(Path.Combine(trade, "1Cv8.1CD"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            Assert.Equal(1, TestHome.Worker("--run", "--confirm-offline"));
        Assert.Equal(1, home.Json("status.json").GetProperty("BusyCount").GetInt32());
        Assert.False(Directory.Exists(Path.Combine(home.Disk, "backup", "Test", "База Trade [Trade]")));
    }

    [Fact]
    public void RunWithoutOfflineConfirmationIsFatal()
    {
        home.Save(home.Settings(home.AddBase("Trade")));

        // Without --confirm-offline the run is fatal before anything reaches the disk.
        Assert.Equal(2, TestHome.Worker("--run"));
        Assert.Equal("FATAL", home.Json("status.json").GetProperty("Result").GetString());
        Assert.Empty(Directory.GetFileSystemEntries(home.Disk));
    }

    [Fact]
    public void CancelRequestStopsTheForcedRunAndALeftoverOneDoesNotStopTheNextScheduledRun()
    {
        var trade = home.AddBase("Trade");
        home.Save(home.Settings(trade));
        // Main runs in-process on a task so the test can drop cancel.request mid-run. The loop
        // waits until progress exists or the run has already ended.
        var run = Task.Run(() => Program.Main(["--run", "--confirm-offline", "--force", "--only", trade]));
        while (!run.IsCompleted && !File.Exists(Path.Combine(home.Home, "manual-progress.json"))) Thread.Sleep(10);
        File.WriteAllText(Path.Combine(home.Home, "cancel.request"), "");
        ((IAsyncResult)run).AsyncWaitHandle.WaitOne();

        Assert.Equal(2, run.Result);
        Assert.Equal("User cancelled the backup operation", home.Json("status.json").GetProperty("LastError").GetString());
        // cancel.request is left in place, yet a run without --force ignores it and uploads.
        Assert.Equal(0, TestHome.Worker("--run", "--confirm-offline"));
        Assert.Equal("UPLOADED", home.Json("status.json").GetProperty("Bases")[0].GetProperty("Status").GetString());
    }

    [Fact]
    public void ForcedRunWhoseCloudIsUnavailableEndsItsProgressInError()
    {
        var trade = home.AddBase("Trade");
        home.Save(home.Settings(trade));
        // Points the remote's variable at a path under Root that is never created, so the upload
        // cannot reach the cloud.
        Environment.SetEnvironmentVariable("RCLONE_CONFIG_YANDEX_REMOTE", Path.Combine(home.Root, "no-disk"));

        Assert.Equal(2, TestHome.Worker("--run", "--confirm-offline", "--force", "--only", trade));
        Assert.Equal("Ошибка", home.Json("manual-progress.json").GetProperty("Stage").GetString());
    }

    [Fact]
    public void SecondWorkerWhileOneRunsExitsThree()
    {
        home.Save(home.Settings(home.AddBase("Trade")));

        // A FileShare.None handle on worker.lock stands in for a running worker.
        using (new FileStream(Path.Combine(home.Home, "worker.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(3, TestHome.Worker("--run", "--confirm-offline"));
    }

    [Fact]
    public void DryRunNeedsNoToolsAndUploadsNothing()
    {
        var settings = home.Settings(home.AddBase("Trade"));
        // The rclone and 7-Zip paths do not exist. --dry-run must still exit 0, report the new
        // base as CHANGED and write nothing to the disk.
        settings.RcloneExe = Path.Combine(home.Root, "no-rclone");
        home.Save(settings);
        Environment.SetEnvironmentVariable("PELRERIA_7ZIP_EXE", Path.Combine(home.Root, "no-7z"));

        Assert.Equal(0, TestHome.Worker("--run", "--dry-run"));
        Assert.Equal("CHANGED", home.Json("status.json").GetProperty("Bases")[0].GetProperty("Status").GetString());
        Assert.Empty(Directory.GetFileSystemEntries(home.Disk));
    }
}
