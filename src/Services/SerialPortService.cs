using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DC100WinUI3.Models;

namespace DC100WinUI3.Services
{
    /// <summary>
    /// Collects from the meter over a serial port (115200 baud, 8N1), or from the built-in
    /// simulation. Events are raised from the service's own background task.
    ///
    /// The protocol:
    /// - Host to meter, ASCII lines ending in "\n": "START &lt;readRateHz&gt; &lt;mode&gt;" (mode: the
    ///   DownsamplingMode number, 0 decimation, 1 moving average, 2 RMS) and "STOP".
    /// - Meter to host, binary frames: 0xAA 0x55; sensor (1 byte, 0 = mA); timestamp (uint32 LE, the
    ///   meter's ms clock at the frame's first sample, 0 where it has none); interval (uint16 LE, ms
    ///   between samples); count (1 byte); count × float32 LE values; checksum (1 byte, the sum of
    ///   every byte from sensor to the last value, modulo 256).
    /// - A frame may arrive split over several reads. A frame whose checksum fails is dropped and
    ///   the reader looks for the next 0xAA 0x55.
    /// </summary>
    public sealed class SerialPortService : IDisposable
    {
        private const string SimulationPath = "__simulation__";
        private const int HeaderLength = 10;
        private const int SimulationFrameMs = 50;

        private SerialPort? _port;
        private CancellationTokenSource? _cts;
        private Task? _worker;

        public event EventHandler<AcquisitionFrame>? AcquisitionDataReceived;
        public event EventHandler<AcquisitionState>? AcquisitionStateChanged;
        public event EventHandler<string>? ErrorOccurred;

        public Task<List<PortOption>> ListPortsAsync() =>
            Task.Run(() => SerialPort.GetPortNames().Select(name => new PortOption { Path = name }).ToList());

        public async Task StartAcquisitionAsync(PortOption port, int readRateHz, DownsamplingMode mode, TriggerConfig trigger)
        {
            SetState(AcquisitionPhase.Starting);
            var cts = new CancellationTokenSource();
            _cts = cts;
            if (port.Path == SimulationPath)
            {
                _worker = Task.Run(() => SimulateAsync(readRateHz, trigger, cts.Token));
            }
            else
            {
                var serial = new SerialPort(port.Path, 115200, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
                await Task.Run(serial.Open).ConfigureAwait(false);
                _port = serial;
                serial.Write($"START {readRateHz} {(int)mode}\n");
                _worker = Task.Run(() => ReadLoop(serial, cts.Token));
            }
            SetState(AcquisitionPhase.Running);
        }

        public async Task StopAcquisitionAsync()
        {
            var cts = _cts;
            if (cts is null) return;
            _cts = null;
            SetState(AcquisitionPhase.Stopping);
            try
            {
                if (_port is { IsOpen: true } port) port.Write("STOP\n");
            }
            finally
            {
                cts.Cancel();
                if (_worker is not null) await _worker.ConfigureAwait(false);
                _port?.Dispose();
                _port = null;
                _worker = null;
                SetState(AcquisitionPhase.Idle);
            }
        }

        private void ReadLoop(SerialPort serial, CancellationToken token)
        {
            var buffer = new byte[4096];
            int length = 0;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    int read;
                    try
                    {
                        read = serial.BaseStream.Read(buffer, length, buffer.Length - length);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    if (read == 0) throw new System.IO.IOException("串口已断开");
                    length += read;
                    int consumed = ParseFrames(buffer.AsSpan(0, length), frame => AcquisitionDataReceived?.Invoke(this, frame));
                    buffer.AsSpan(consumed, length - consumed).CopyTo(buffer);
                    length -= consumed;
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // The meter went away (unplugged, read error): the port is closed and the view model
                // finalizes the session on the Error state.
                serial.Dispose();
                ErrorOccurred?.Invoke(this, ex.Message);
                SetState(AcquisitionPhase.Error, ex.Message);
            }
            catch (Exception)
            {
                // A read that fails because Stop closed the port is the normal end.
            }
        }

        /// <summary>Raises each good frame in data and returns how many bytes were used up.</summary>
        private static int ParseFrames(ReadOnlySpan<byte> data, Action<AcquisitionFrame> onFrame)
        {
            int pos = 0;
            while (true)
            {
                int start = data[pos..].IndexOf((ReadOnlySpan<byte>)[0xAA, 0x55]);
                if (start < 0)
                {
                    // A trailing 0xAA may be the first half of the next header.
                    return data.Length > pos && data[^1] == 0xAA ? data.Length - 1 : data.Length;
                }
                pos += start;
                if (data.Length - pos < HeaderLength) return pos;
                int count = data[pos + 9];
                int frameLength = HeaderLength + count * 4 + 1;
                if (data.Length - pos < frameLength) return pos;

                var frame = data.Slice(pos, frameLength);
                byte sum = 0;
                foreach (var b in frame[2..^1]) sum += b;
                if (sum != frame[^1])
                {
                    pos += 2;
                    continue;
                }

                var values = new double[count];
                for (int i = 0; i < count; i++)
                    values[i] = BinaryPrimitives.ReadSingleLittleEndian(frame.Slice(HeaderLength + i * 4, 4));
                onFrame(new AcquisitionFrame
                {
                    CurrentSensor = frame[2],
                    DeviceTimestamp = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(3, 4)),
                    SampleIntervalMs = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(7, 2)),
                    Values = values,
                });
                pos += frameLength;
            }
        }

        /// <summary>
        /// Frames in mA with no device clock, one every 50 ms (or one sample each when the rate is
        /// slower), whose values swing across the trigger lines every 2 s.
        /// </summary>
        private async Task SimulateAsync(int readRateHz, TriggerConfig trigger, CancellationToken token)
        {
            int intervalMs = Math.Max(1, 1000 / readRateHz);
            int perFrame = Math.Max(1, SimulationFrameMs / intervalMs);
            double center = trigger.Mode == TriggerMode.Threshold
                ? trigger.Threshold
                : (trigger.LowerLimitLine + trigger.UpperLimitLine) / 2;
            double amplitude = trigger.Mode == TriggerMode.Threshold
                ? Math.Max(Math.Abs(trigger.Threshold) * 0.5, 0.01)
                : (trigger.UpperLimitLine - trigger.LowerLimitLine) * 0.6;
            long sample = 0;
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(perFrame * intervalMs));
            try
            {
                while (await timer.WaitForNextTickAsync(token))
                {
                    var values = new double[perFrame];
                    for (int i = 0; i < perFrame; i++, sample++)
                        values[i] = center + amplitude * Math.Sin(Math.PI * sample * intervalMs / 1000.0);
                    AcquisitionDataReceived?.Invoke(this, new AcquisitionFrame { CurrentSensor = 0, SampleIntervalMs = intervalMs, Values = values });
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void SetState(AcquisitionPhase phase, string? error = null) =>
            AcquisitionStateChanged?.Invoke(this, new AcquisitionState { Phase = phase, LastError = error });

        public void Dispose() => StopAcquisitionAsync().GetAwaiter().GetResult();
    }
}
