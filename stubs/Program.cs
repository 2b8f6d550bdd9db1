// The device stand-in: no device is on these machines, so this small console program plays it on a
// pseudo-terminal. It prints the terminal's path and answers the device protocol (I, R, N, L, C).
// Every value comes from a load in watts (first argument, default 300; a number typed on standard
// input changes it) and a cable rating (second argument, default 600). It shares no code with the
// program.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

double[] shares = [1.04, 0.97, 1.02, 0.99, 1.03, 0.95];
var load = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 300;
var rating = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)600;
var clock = Stopwatch.StartNew();
var log = new List<byte[]>();
byte faults = 0;
var gate = new object();

if (openpty(out var master, out var slave, 0, 0, 0) != 0)
{
    throw new InvalidOperationException($"openpty failed: {Marshal.GetLastPInvokeError()}");
}

// Raw mode, so that the terminal neither echoes nor changes a byte.
var termios = new byte[256];
tcgetattr(slave, termios);
cfmakeraw(termios);
tcsetattr(slave, 0, termios);
var path = Marshal.PtrToStringAnsi(ttyname(slave));
Console.WriteLine($"Device stand-in on {path}, load {load} W, cable rating {rating} W.");
Console.WriteLine($"Start the program with: WIREVIEW2_PORT={path} dotnet run --project src");
Console.WriteLine("Type a load in watts to change it.");

var port = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
new Thread(Serve) { IsBackground = true }.Start();
new Thread(() =>
{
    while (true)
    {
        Thread.Sleep(1000);
        lock (gate)
        {
            log.Add(Record());
        }
    }
}) { IsBackground = true }.Start();

while (Console.ReadLine() is { } line)
{
    if (double.TryParse(line, CultureInfo.InvariantCulture, out var watts))
    {
        lock (gate)
        {
            load = watts;
        }

        Console.WriteLine($"Load: {watts} W");
    }
}

Thread.Sleep(Timeout.Infinite);

// One 36-byte record of the present state; it latches the fault flags that the values call for.
byte[] Record()
{
    var record = new byte[36];
    BinaryPrimitives.WriteUInt32LittleEndian(record, (uint)clock.Elapsed.TotalSeconds);
    double total = 0;
    for (var i = 0; i < 6; i++)
    {
        var amps = load / 6 * shares[i] / 12.1;
        var volts = 12.1 - 0.025 * amps;
        total += volts * amps;
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(4 + 2 * i), (ushort)Math.Round(volts * 1000));
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(16 + 2 * i), (ushort)Math.Round(amps * 1000));
        faults |= (byte)(amps > 9.5 ? 1 : 0);
    }

    double[] temperatures = [25 + load * 0.06, 23 + load * 0.045];
    for (var i = 0; i < 2; i++)
    {
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(28 + 2 * i), (short)Math.Round(temperatures[i] * 10));
        faults |= (byte)(temperatures[i] > 80 ? 4 : 0);
    }

    faults |= (byte)(total > rating ? 2 : 0);
    BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(32), rating);
    record[34] = faults;
    return record;
}

void Serve()
{
    var arguments = new byte[6];
    while (true)
    {
        var command = port.ReadByte();
        if (command == 'L')
        {
            port.ReadExactly(arguments);
        }

        byte[] answer;
        lock (gate)
        {
            var first = BinaryPrimitives.ReadInt32LittleEndian(arguments);
            var count = BinaryPrimitives.ReadUInt16LittleEndian(arguments.AsSpan(4));
            switch (command)
            {
                case 'I':
                    answer = [.. Field("12V-MON"), .. Field("1.0-standin"), .. Field($"SIM{Environment.ProcessId:D8}")];
                    break;
                case 'R':
                    answer = Record();
                    break;
                case 'N':
                    answer = BitConverter.GetBytes((uint)log.Count);
                    break;
                case 'L' when count is > 0 and <= 64 && first >= 0 && first + count <= log.Count:
                    answer = log.Skip(first).Take(count).SelectMany(r => r).ToArray();
                    break;
                case 'C':
                    faults = 0;
                    answer = [0];
                    break;
                default:
                    continue;
            }
        }

        port.Write(answer);
    }
}

static byte[] Field(string text)
{
    var field = new byte[16];
    Encoding.ASCII.GetBytes(text, field);
    return field;
}

[DllImport("libc", SetLastError = true)]
static extern int openpty(out int master, out int slave, nint name, nint termp, nint winp);

[DllImport("libc")]
static extern int tcgetattr(int fd, byte[] termios);

[DllImport("libc")]
static extern void cfmakeraw(byte[] termios);

[DllImport("libc")]
static extern int tcsetattr(int fd, int actions, byte[] termios);

[DllImport("libc")]
static extern nint ttyname(int fd);
