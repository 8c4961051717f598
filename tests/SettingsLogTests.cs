/*
 * Tests AppSet and LogTo inside a fresh temporary directory. Each test points TMPDIR at that
 * directory and restores the old value in Dispose. The assembly attribute turns off parallel runs
 * because the variable is process-wide, so the serial port tests also run one at a time.
 */
using System;
using System.IO;
using ApplicationBasicSettings;
using BririNor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SettingsLogTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName + "/";
    readonly string tmpdir = Environment.GetEnvironmentVariable("TMPDIR");

    public SettingsLogTests()
    {
        Environment.SetEnvironmentVariable("TMPDIR", dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Settings_start_from_defaults_and_keep_what_is_saved()
    {
        AppSet fresh = new AppSet();
        // A fresh AppSet is expected to write AppDef.config with the defaults COM1, 115200,
        // address 1 and parity 1 into the TMPDIR directory.
        Assert.True(File.Exists(dir + "AppDef.config"));
        Assert.Equal(("COM1", 115200, (byte)1, 1), (fresh.Com, fresh.Baudrate, fresh.Address, fresh.Parity));

        fresh.Com = "COM7";
        fresh.Baudrate = 9600;
        fresh.Address = 17;
        fresh.Parity = 0;
        // A second AppSet sees the new values, so each setter saves them.
        AppSet read = new AppSet();
        Assert.Equal(("COM7", 9600, (byte)17, 0), (read.Com, read.Baudrate, read.Address, read.Parity));
    }

    [Fact]
    public void LogData_appends_lines_and_starts_anew_past_64_KiB()
    {
        LogTo log = new LogTo();
        string path = dir + "log.txt";
        log.LogData("first", path);
        log.LogData("second", path);
        Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(path));

        // This line pushes the file past 64 KiB, so the next call starts a new file.
        log.LogData(new string('x', 64 * 1024), path);
        log.LogData("after", path);
        Assert.Equal(new[] { "after" }, File.ReadAllLines(path));
    }

    [Fact]
    public void LogData_of_bytes_replaces_a_longer_file()
    {
        LogTo log = new LogTo();
        string path = dir + "data.bin";
        log.LogData(new byte[] { 1, 2, 3, 4, 5, 6 }, path);
        log.LogData(new byte[] { 7, 8, 9 }, path);
        Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(path));
    }

    [Fact]
    public void LogValue_writes_name_value_lines_only_for_arrays_of_one_length()
    {
        LogTo log = new LogTo();
        string path = dir + "values.txt";
        Assert.True(log.LogValue(new[] { "k0", "k1" }, new[] { "0.5", "1.25" }, path));
        // Name and value are joined by three spaces.
        Assert.Equal(new[] { "k0   0.5", "k1   1.25" }, File.ReadAllLines(path));

        Assert.False(log.LogValue(new[] { "k0" }, new[] { "0.5", "1.25" }, path));
    }
}
