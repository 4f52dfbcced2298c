// Stand-in for the current meter, a device that can't be had here. It opens the serial port named
// on its command line, waits for "START <readRateHz> <mode>", and streams frames in the protocol
// that SerialPortService describes until "STOP": each value is reduced from the stand-in's own
// 1 kHz signal (a 1.5 mA level with a 2 s swing of ±1.2 mA) by the asked mode, 0 decimation,
// 1 moving average, 2 RMS.
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Ports;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: MeterSimulator <serial port>");
    return 1;
}

using var port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One) { NewLine = "\n" };
port.Open();
var clock = Stopwatch.StartNew();
CancellationTokenSource? streaming = null;
Console.WriteLine($"meter on {args[0]}, waiting for START");
while (true)
{
    var words = port.ReadLine().Trim().Split(' ');
    streaming?.Cancel();
    streaming = null;
    if (words is ["START", var rate, var mode])
    {
        streaming = new CancellationTokenSource();
        var token = streaming.Token;
        _ = Task.Run(() => Stream(int.Parse(rate), int.Parse(mode), token));
        Console.WriteLine($"streaming at {rate} Hz, mode {mode}");
    }
    else
    {
        Console.WriteLine(string.Join(' ', words));
    }
}

async Task Stream(int readRateHz, int mode, CancellationToken token)
{
    int intervalMs = Math.Max(1, 1000 / readRateHz);
    int perFrame = Math.Max(1, 50 / intervalMs);
    uint startMs = (uint)clock.ElapsedMilliseconds;
    long rawIndex = 0;
    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(perFrame * intervalMs));
    while (await timer.WaitForNextTickAsync(token))
    {
        var frame = new byte[11 + perFrame * 4];
        frame[0] = 0xAA;
        frame[1] = 0x55;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(3), startMs + (uint)rawIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(7), (ushort)intervalMs);
        frame[9] = (byte)perFrame;
        for (int i = 0; i < perFrame; i++)
        {
            var raw = new double[intervalMs];
            for (int k = 0; k < intervalMs; k++, rawIndex++)
                raw[k] = 1.5 + 1.2 * Math.Sin(Math.PI * rawIndex / 1000.0) + 0.02 * (Random.Shared.NextDouble() - 0.5);
            double value = mode switch
            {
                1 => raw.Average(),
                2 => Math.Sqrt(raw.Average(v => v * v)),
                _ => raw[0],
            };
            BinaryPrimitives.WriteSingleLittleEndian(frame.AsSpan(10 + i * 4), (float)value);
        }
        byte sum = 0;
        foreach (var b in frame.AsSpan(2, frame.Length - 3)) sum += b;
        frame[^1] = sum;
        port.Write(frame, 0, frame.Length);
    }
}
