/*
 * Talks to the monitor over a serial port with one-letter commands, each followed by a
 * fixed-length answer. A background thread probes ports until one identifies as the expected
 * model, then polls a 36-byte reading at the update interval and raises it as an event. The log
 * and clear-faults methods run on other threads and reach the same port through Exchange. Any
 * failed transfer drops the port, which sends the loop back to searching.
 */
using System;
using System.Buffers.Binary;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace WireView2.Device;

public sealed record DeviceInfo(string Model, string FirmwareVersion, string SerialNumber, string Port);

/// <summary>
/// Owns the serial port: looks for the device while none answers, then reads a value at the
/// update interval. One lock keeps the reads, the log copy and clear-faults apart on the port.
/// </summary>
public sealed class DeviceConnection : IDisposable
{
    public const string ExpectedModel = "12V-MON";
    public const string PortVariable = "WIREVIEW2_PORT";
    public const int MaxLogBlock = 64;

    private readonly object _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private SerialPort? _port;

    /// <summary>Raised on the worker thread for each reading.</summary>
    public event Action<DeviceReading>? ReadingReceived;

    /// <summary>Raised on the worker thread when the device is found or lost.</summary>
    public event Action? ConnectionChanged;

    public DeviceInfo? Info { get; private set; }
    public bool IsConnected => Info != null;
    public int UpdateIntervalMs { get; set; } = 500;

    /// <summary>
    /// The worker is a background thread, so it does not keep the process alive. Events raised
    /// before handlers subscribe are missed.
    /// </summary>
    public void Start() => new Thread(Run) { IsBackground = true, Name = "Device" }.Start();

    public void Dispose()
    {
        // Cancelling first wakes the loop from its wait and ends it; Drop then closes the port and
        // raises ConnectionChanged.
        _stop.Cancel();
        Drop();
    }

    public uint ReadLogLength() => BinaryPrimitives.ReadUInt32LittleEndian(Exchange([(byte)'N'], 4));

    public byte[] ReadLogRecords(uint first, ushort count)
    {
        // The request is 'L', then the first index as a little-endian uint32 at byte 1, then the
        // count as a uint16 at byte 5. For first 64 and count 22, the answer is 22 × 36 = 792
        // bytes.
        var command = new byte[7];
        command[0] = (byte)'L';
        BinaryPrimitives.WriteUInt32LittleEndian(command.AsSpan(1), first);
        BinaryPrimitives.WriteUInt16LittleEndian(command.AsSpan(5), count);
        return Exchange(command, count * DeviceReading.Size);
    }

    /// <summary>
    /// The one-byte answer is read and discarded, so the call returns only after the device
    /// replies.
    /// </summary>
    public void ClearFaults() => Exchange([(byte)'C'], 1);

    private void Run()
    {
        while (!_stop.IsCancellationRequested)
        {
            if (!IsConnected && !TryConnect())
            {
                // Waiting on the token's handle lets Dispose end the 2-second pause between
                // searches at once.
                _stop.Token.WaitHandle.WaitOne(2000);
                continue;
            }

            try
            {
                ReadingReceived?.Invoke(DeviceReading.Parse(Exchange([(byte)'R'], DeviceReading.Size)));
            }
            catch (Exception)
            {
                // Exchange has dropped the connection; the search starts again.
            }

            _stop.Token.WaitHandle.WaitOne(UpdateIntervalMs);
        }
    }

    private bool TryConnect()
    {
        // The port named in the environment variable is tried first. An unset variable becomes
        // empty and is filtered out, and Distinct keeps that port from being probed twice.
        var names = SerialPort.GetPortNames().Prepend(Environment.GetEnvironmentVariable(PortVariable) ?? "");
        foreach (var name in names.Where(n => n != "").Distinct())
        {
            var port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = 1000,
                WriteTimeout = 1000
            };
            try
            {
                port.Open();
                // The identity answer is three 16-byte ASCII fields: model, firmware and serial.
                // Text trims their NUL padding.
                var answer = Transfer(port, [(byte)'I'], 48);
                string Text(int offset) => Encoding.ASCII.GetString(answer, offset, 16).TrimEnd('\0');
                if (Text(0) == ExpectedModel)
                {
                    lock (_lock)
                    {
                        _port = port;
                        Info = new DeviceInfo(Text(0), Text(16), Text(32), name);
                    }

                    ConnectionChanged?.Invoke();
                    return true;
                }
            }
            catch (Exception)
            {
                // Not our device, or not a usable port: try the next one.
            }

            port.Dispose();
        }

        return false;
    }

    private byte[] Exchange(byte[] command, int answerLength)
    {
        // Holding the lock across both request and answer keeps polls and log reads from
        // interleaving bytes. Drop takes the same lock again, which a Monitor allows on the owning
        // thread.
        lock (_lock)
        {
            var port = _port ?? throw new InvalidOperationException("No device connected.");
            try
            {
                return Transfer(port, command, answerLength);
            }
            catch (Exception)
            {
                Drop();
                throw;
            }
        }
    }

    private static byte[] Transfer(SerialPort port, byte[] command, int answerLength)
    {
        port.DiscardInBuffer();
        port.Write(command, 0, command.Length);
        var answer = new byte[answerLength];
        // Read may return fewer bytes than asked, so it loops until the answer is full.
        // DiscardInBuffer above drops leftovers from an earlier timed-out answer, and a silent
        // device makes Read throw after the 1-second ReadTimeout.
        for (var read = 0; read < answerLength;)
        {
            read += port.Read(answer, read, answerLength - read);
        }

        return answer;
    }

    private void Drop()
    {
        lock (_lock)
        {
            // Returns early when already dropped, so a later Dispose raises no second
            // ConnectionChanged.
            if (_port == null)
            {
                return;
            }

            _port.Dispose();
            _port = null;
            Info = null;
        }

        ConnectionChanged?.Invoke();
    }
}
