/*
 * Drives the serial port service through a socat pty pair. The test writes raw frames on the meter
 * end and collects the service's frame, state and error events in blocking queues. Every wait on
 * those queues gives up after five seconds. The constructor starts socat and subscribes to the
 * events, and Dispose stops the service, ends socat and removes the temporary folder. One test
 * uses the simulation port path in place of a device.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using DC100WinUI3.Models;
using DC100WinUI3.Services;

namespace DC100WinUI3.Tests;

/// <summary>The test acts as the meter on one end of a socat pty pair; the service opens the other.</summary>
public sealed class SerialPortServiceTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    private readonly string _dir = Directory.CreateTempSubdirectory("dc100-pty-").FullName;
    private readonly Process _socat;
    private readonly SerialPortService _service = new();
    private readonly BlockingCollection<AcquisitionFrame> _frames = [];
    private readonly BlockingCollection<AcquisitionState> _states = [];
    private readonly BlockingCollection<string> _errors = [];

    public SerialPortServiceTests()
    {
        // socat links two raw ptys with echo off and exposes each one as a symlink in the
        // temporary folder.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={MeterPath} pty,raw,echo=0,link={AppPath}");
        var deadline = DateTime.UtcNow + Wait;
        // Polls until both links exist or the wait runs out. The constructor does not fail if they
        // never appear.
        while (!(File.Exists(MeterPath) && File.Exists(AppPath)) && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        _service.AcquisitionDataReceived += (_, frame) => _frames.Add(frame);
        _service.AcquisitionStateChanged += (_, state) => _states.Add(state);
        _service.ErrorOccurred += (_, message) => _errors.Add(message);
    }

    private string MeterPath => Path.Combine(_dir, "ttyMeter");
    private string AppPath => Path.Combine(_dir, "ttyApp");

    /// <summary>
    /// Layout: 0xAA 0x55, a sensor byte, a 4-byte timestamp, a 2-byte interval, a count byte, then
    /// 4-byte floats, all in host byte order. The checksum is the byte-wrapped sum of everything
    /// after the two header bytes, plus 1 when badChecksum is set. A frame with one value is
    /// 2+1+4+2+1+4+1 = 15 bytes.
    /// </summary>
    private static byte[] Frame(byte sensor, uint timestamp, ushort intervalMs, float[] values, bool badChecksum = false)
    {
        var frame = new List<byte> { 0xAA, 0x55, sensor };
        frame.AddRange(BitConverter.GetBytes(timestamp));
        frame.AddRange(BitConverter.GetBytes(intervalMs));
        frame.Add((byte)values.Length);
        foreach (var v in values) frame.AddRange(BitConverter.GetBytes(v));
        byte sum = 0;
        foreach (var b in frame.Skip(2)) sum += b;
        frame.Add(badChecksum ? (byte)(sum + 1) : sum);
        return [.. frame];
    }

    private AcquisitionFrame NextFrame() => _frames.TryTake(out var frame, Wait) ? frame : throw new TimeoutException("no frame");

    /// <summary>
    /// Skips Starting and Running and returns the first other phase. It throws if no state arrives
    /// in time.
    /// </summary>
    private AcquisitionPhase NextPhaseAfterRunning()
    {
        while (_states.TryTake(out var state, Wait))
            if (state.Phase is not (AcquisitionPhase.Starting or AcquisitionPhase.Running)) return state.Phase;
        throw new TimeoutException("no state");
    }

    [Fact]
    public async Task SerialFramesArriveWholeAndBadOnesAreDropped()
    {
        using var meter = new SerialPort(MeterPath, 115200) { ReadTimeout = 5000 };
        meter.Open();
        await _service.StartAcquisitionAsync(new PortOption { Path = AppPath }, 100, DownsamplingMode.Rms, new TriggerConfig());
        // On start the service sends a newline-terminated START command, which the meter end reads
        // as a line.
        Assert.Equal("START 100 2", meter.ReadLine());

        var first = Frame(1, 123456, 10, [1.5f, -2.25f]);
        // Split right after the 0xAA, which must be kept as the start of the next header.
        meter.Write(first, 0, 1);
        // The pause makes the lone 0xAA arrive as its own read, apart from the rest of the frame.
        Thread.Sleep(150);
        meter.Write(first, 1, first.Length - 1);
        // These 15 bytes are a whole one-value frame with a wrong checksum. It must be dropped
        // without losing the good frame that follows.
        meter.Write(Frame(0, 7, 1, [9f], badChecksum: true), 0, 15);
        var last = Frame(0, 123476, 1, [0.125f]);
        meter.Write(last, 0, last.Length);

        var frame = NextFrame();
        Assert.Equal((1, 123456u, 10), (frame.CurrentSensor, frame.DeviceTimestamp, frame.SampleIntervalMs));
        Assert.Equal([1.5, -2.25], frame.Values);
        frame = NextFrame();
        Assert.Equal((0, 123476u, 1), (frame.CurrentSensor, frame.DeviceTimestamp, frame.SampleIntervalMs));
        Assert.Equal([0.125], frame.Values);
        // Nothing more arrives within 200 ms, so the bad frame produced no event.
        Assert.False(_frames.TryTake(out _, 200));

        await _service.StopAcquisitionAsync();
        Assert.Equal("STOP", meter.ReadLine());
        Assert.Equal(AcquisitionPhase.Stopping, NextPhaseAfterRunning());
        Assert.Equal(AcquisitionPhase.Idle, NextPhaseAfterRunning());
    }

    [Fact]
    public async Task AnUnpluggedMeterReportsAnError()
    {
        await _service.StartAcquisitionAsync(new PortOption { Path = AppPath }, 10, DownsamplingMode.Decimation, new TriggerConfig());
        // Killing socat closes the pty under the service, so its next read fails. This should move
        // the phase to Error and raise a non-empty message.
        _socat.Kill();
        Assert.Equal(AcquisitionPhase.Error, NextPhaseAfterRunning());
        Assert.True(_errors.TryTake(out var message, Wait));
        Assert.False(string.IsNullOrEmpty(message));
    }

    [Fact]
    public async Task TheSimulationSwingsAcrossTheThreshold()
    {
        var trigger = new TriggerConfig { Mode = TriggerMode.Threshold, Threshold = 2 };
        await _service.StartAcquisitionAsync(new PortOption { Path = "__simulation__" }, 1000, DownsamplingMode.Decimation, trigger);
        bool above = false, below = false;
        // Loops until simulated values have fallen on both sides of 2. NextFrame's timeout is the
        // only thing that stops it early.
        while (!(above && below))
        {
            var frame = NextFrame();
            Assert.Equal((0, 1), (frame.CurrentSensor, frame.SampleIntervalMs));
            above |= frame.Values.Any(v => v > 2);
            below |= frame.Values.Any(v => v < 2);
        }
        await _service.StopAcquisitionAsync();
        Assert.Equal(AcquisitionPhase.Stopping, NextPhaseAfterRunning());
        Assert.Equal(AcquisitionPhase.Idle, NextPhaseAfterRunning());
    }

    public void Dispose()
    {
        _service.Dispose();
        // The unplug test has already killed socat. Waiting for it to exit comes before the
        // temporary folder and its links are deleted.
        if (!_socat.HasExited) _socat.Kill();
        _socat.WaitForExit();
        Directory.Delete(_dir, true);
    }
}
