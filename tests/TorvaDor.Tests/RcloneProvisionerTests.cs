using System.IO.Compression;
using System.Text.Json;

namespace TorvaDor.Tests;

public sealed class RcloneProvisionerTests : IDisposable
{
    private readonly TestHome home = new();

    public void Dispose() => home.Dispose();

    private string Archive(string entryName)
    {
        var archive = Path.Combine(home.Root, "rclone.zip");
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        var entry = zip.CreateEntry(entryName);
        // -rwxr-xr-x, so the extracted program keeps its run bit here.
        entry.ExternalAttributes = unchecked((int)0x81ED0000);
        using var writer = new StreamWriter(entry.Open());
        writer.Write("#!/bin/sh\necho rclone v1.68.0\n");
        return archive;
    }

    [Fact]
    public async Task InstallFromLocalArchivePutsWorkingRcloneIntoUserTools()
    {
        var installed = await RcloneProvisioner.InstallAsync(Archive("rclone-v1.68.0-windows-amd64/rclone.exe"));

        Assert.Equal(Path.Combine(home.Root, "data", "TorvaDor", "Tools", "rclone", "rclone.exe"), installed);
        Assert.True(File.Exists(installed));
    }

    [Fact]
    public async Task InstallFailsWhenArchiveHoldsNoRclone()
    {
        var error = await Assert.ThrowsAsync<IOException>(() => RcloneProvisioner.InstallAsync(Archive("readme.txt")));
        Assert.StartsWith("Не удалось установить rclone.", error.Message);
    }

    [Fact]
    public void ValidConfigIsAcceptedWithoutItsByteOrderMark()
    {
        const string config = "[yandex]\ntype = yandex\ntoken = {\"access_token\":\"x\"}\n";
        Assert.Equal(config, RcloneProvisioner.ValidateConfig("\uFEFF" + config));
    }

    [Theory]
    [InlineData("")]
    [InlineData("RCLONE_ENCRYPT_V0:\nGOl6Rm5hY2U=")]
    [InlineData("[yandex]\ntype = yandex\ntoken = x\n[gdrive]\ntype = drive\ntoken = y\n")]
    [InlineData("[disk]\ntype = yandex\ntoken = x\n")]
    [InlineData("[yandex]\ntype = drive\ntoken = x\n")]
    [InlineData("[yandex]\ntype = yandex\n")]
    public void ConfigOtherThanOneYandexRemoteWithTokenIsRefused(string config)
    {
        Assert.Throws<InvalidDataException>(() => RcloneProvisioner.ValidateConfig(config));
    }

    [Fact]
    public async Task CheckReachesStandInAndFailsForMissingFile()
    {
        Assert.True(await RcloneProvisioner.CheckAsync("/usr/bin/rclone", home.Config));
        Assert.False(await RcloneProvisioner.CheckAsync("/usr/bin/rclone", Path.Combine(home.Root, "missing.conf")));
    }
}

public sealed class TaskSetupTests : IDisposable
{
    private readonly TestHome home = new();

    public void Dispose() => home.Dispose();

    private BackupSettings Valid()
    {
        var settings = home.Settings(home.AddBase("Trade"));
        settings.Schedule = "02:00";
        return settings;
    }

    [Fact]
    public async Task InstallStagesTaskSettingsAndEndsInScriptErrorWithoutWindows()
    {
        var exe = typeof(MainForm).Assembly.Location;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => TaskSetup.InstallAsync(Valid(), exe));

        Assert.StartsWith("Установка задания завершилась с кодом 1", error.Message);
        var staged = JsonDocument.Parse(File.ReadAllText(Path.Combine(home.Root, "data", "TorvaDor", "TaskSetup", "task-settings.json"))).RootElement;
        Assert.Equal(Path.Combine(TaskSetup.ProgramDirectory, "rclone.conf"), staged.GetProperty("RcloneConfig").GetString());
        Assert.Equal("backup/Test", staged.GetProperty("CloudFolder").GetString());
    }

    [Theory]
    [InlineData("2:00", true, "backup/Test")]
    [InlineData("02:00", false, "backup/Test")]
    [InlineData("02:00", true, "clients/Test")]
    public async Task InstallRefusesBadTimeNoEnabledBaseOrFolderOutsideBackup(string time, bool enabled, string folder)
    {
        var settings = Valid();
        settings.Schedule = time;
        settings.Bases[0].Enabled = enabled;
        settings.CloudFolder = folder;

        await Assert.ThrowsAsync<InvalidOperationException>(() => TaskSetup.InstallAsync(settings, typeof(MainForm).Assembly.Location));
        Assert.False(Directory.Exists(Path.Combine(home.Root, "data", "TorvaDor", "TaskSetup")));
    }
}
