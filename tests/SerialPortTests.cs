/*
 * Runs MineSerialPort against the device program over a socat pty pair whose links sit in a temp
 * directory. DeviceFixture starts device.dll on the dev end once per test class and waits for its
 * start line. Each SerialPortTests instance opens its own MineSerialPort on the app end, and
 * Exchange sends one request and waits for RFin. SerialPortCrcTests answers on a separate pair
 * itself so that it can send a bad CRC.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using BririNor;
using Xunit;

// A virtual serial pair (socat): the program's port is "app", the far end is "dev".
public sealed class SerialPair : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    readonly Process socat;

    public SerialPair()
    {
        // raw and echo=0 pass bytes unchanged; ignoreeof makes socat ignore end of file on either
        // side instead of exiting.
        socat = Process.Start("socat", $"pty,raw,echo=0,ignoreeof,link={Dir}/dev pty,raw,echo=0,ignoreeof,link={Dir}/app");
        // Waits about 5 s at most (100 tries of 50 ms), and goes on even if a link is still
        // missing.
        for (int i = 0; i < 100 && !(File.Exists(Dir + "/dev") && File.Exists(Dir + "/app")); i++)
        {
            Thread.Sleep(50);
        }
    }

    public string App => Dir + "/app";
    public string Dev => Dir + "/dev";

    public void Dispose()
    {
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

// The device stand-in of stubs/device, a 1921-0-0 at address 1, on the far end of a pair.
public sealed class DeviceFixture : IDisposable
{
    public readonly SerialPair Pair = new SerialPair();
    readonly Process device;

    public DeviceFixture()
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"{AppContext.BaseDirectory}device.dll {Pair.Dev} 1 1921-0-0");
        start.RedirectStandardOutput = true;
        device = Process.Start(start);
        // Blocks until the device prints its start line, which follows port.Open, so its port is
        // already listening.
        device.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        device.Kill();
        device.WaitForExit();
        Pair.Dispose();
    }
}

public class SerialPortTests : IClassFixture<DeviceFixture>, IDisposable
{
    readonly MineSerialPort sp = new MineSerialPort();
    readonly ManualResetEventSlim finished = new ManualResetEventSlim();

    public SerialPortTests(DeviceFixture device)
    {
        sp.RFin += () => finished.Set();
        Assert.True(sp.OpenSimple(device.Pair.App, 115200, 0, 1, 1));
        sp.TmT = 0;
    }

    public void Dispose()
    {
        sp.Close();
    }

    byte[] Exchange(byte address, Func<bool> send)
    {
        // Reset before sending, so a set left over from an earlier exchange cannot satisfy the
        // wait.
        finished.Reset();
        Assert.True(send());
        Assert.True(finished.Wait(5000), "RFin was not raised");
        Assert.True(sp.RecFinish);
        return sp.ResultFin(address);
    }

    [Fact]
    public void Search_reads_the_device_id()
    {
        byte[] rx = Exchange(1, () => sp.WriteMessage(1, 0x04, 0x0000, 0x0003));

        Assert.False(sp.TO_error);
        // The id parts sit in input registers 0 to 2, two bytes each after the address, function
        // and byte count.
        string device_id = Convert.ToString(rx[3] * 256 + rx[4]) + "-" + Convert.ToString(rx[5] * 256 + rx[6]) + "-" + Convert.ToString(rx[7] * 256 + rx[8]);
        Assert.Equal("1921-0-0", device_id);
    }

    [Fact]
    public void Written_holding_registers_are_read_back()
    {
        // start hi, start lo, count hi, count lo, byte count, data: as MainWindow.ASetValue builds it
        byte[] body = { 0, 10, 0, 2, 4, 0x12, 0x34, 0xAB, 0xCD };
        byte[] rx = Exchange(1, () => sp.WriteMessage(1, body));
        Assert.False(sp.TO_error);
        Assert.Equal(new byte[] { 1, 0x10, 0, 10, 0, 2 }, rx[..6]);

        rx = Exchange(1, () => sp.WriteMessage(1, 0x03, 10, 2));
        Assert.False(sp.TO_error);
        Assert.Equal(new byte[] { 1, 0x03, 4, 0x12, 0x34, 0xAB, 0xCD }, rx[..7]);
    }

    [Fact]
    public void Timeout_exception_reply_and_busy_port_are_reported()
    {
        // No device answers address 2, so after wait_ms (101 ms at this rate with TmT 0) the
        // timeout marker comes back.
        byte[] rx = Exchange(2, () => sp.WriteMessage(2, 0x04, 0, 3));
        Assert.True(sp.TO_error);
        Assert.Equal(new byte[] { 100, 0 }, rx);

        // 250 + 10 exceeds the 256 registers, so the device replies with exception code 2 in a
        // 5-byte frame.
        rx = Exchange(1, () => sp.WriteMessage(1, 0x03, 250, 10));
        Assert.True(sp.TO_error);
        Assert.Equal(5, rx.Length);
        Assert.Equal(new byte[] { 1, 0x83, 2 }, rx[..3]);

        // The second send, made while the first is still waiting, must fail with bgw busy; && with
        // ! makes the lambda true only then.
        rx = Exchange(2, () => sp.WriteMessage(2, 0x04, 0, 3) && !sp.WriteMessage(1, 0x04, 0, 3));
        Assert.Equal("bgw busy", sp.NeededMessage);
        Assert.Equal(new byte[] { 100, 0 }, rx);
    }
}

public class SerialPortCrcTests
{
    [Fact]
    public void Reply_with_a_wrong_crc_is_reported()
    {
        using SerialPair pair = new SerialPair();
        using SerialPort far = new SerialPort(pair.Dev, 115200, Parity.None, 8, StopBits.One);
        far.Open();
        MineSerialPort sp = new MineSerialPort();
        ManualResetEventSlim finished = new ManualResetEventSlim();
        sp.RFin += () => finished.Set();
        Assert.True(sp.OpenSimple(pair.App, 115200, 0, 1, 1));
        // The long extra wait leaves time for the reply written below.
        sp.TmT = 1000;

        Assert.True(sp.WriteMessage(1, 0x04, 0, 1));
        byte[] request = new byte[8];
        for (int n = 0; n < 8; n += far.Read(request, n, 8 - n)) ;
        // 7 bytes is the expected length for one register, but the last two are not the frame's
        // CRC, so the answer is the CRC marker.
        far.Write(new byte[] { 1, 0x04, 2, 0x07, 0x81, 0x00, 0x00 }, 0, 7);

        Assert.True(finished.Wait(5000));
        Assert.True(sp.TO_error);
        Assert.Equal(new byte[] { 101, 0 }, sp.ResultFin(1));
        sp.Close();
    }
}
