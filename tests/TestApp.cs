/*
 * Shared test helpers: the headless Avalonia application that the assembly attribute registers for
 * the Avalonia tests, fresh temporary folders, and raw device records built byte by byte.
 */
using System.Buffers.Binary;
using Avalonia;
using Avalonia.Headless;
using WireView2.Device;

[assembly: AvaloniaTestApplication(typeof(WireView2.Tests.TestApp))]

namespace WireView2.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Each call creates a new, uniquely named directory under the system temp path, and nothing
    /// here deletes it.
    /// </summary>
    public static string TempFolder() => Directory.CreateTempSubdirectory("wireview2-").FullName;

    /// <summary>One record as the device sends it; wire n (0 to 5) gets n mV and 100 n mA more.</summary>
    public static byte[] Record(uint time, ushort millivolts, ushort milliamps, short decidegrees = 400,
        ushort rating = 600, byte faults = 0)
    {
        // Little-endian layout: bytes 0-3 hold the timestamp, 4-15 six voltages in mV, 16-27 six
        // currents in mA, 28-31 two temperatures in tenths of a degree, 32-33 the cable rating and
        // 34 the fault flags; any later bytes stay zero.
        var record = new byte[DeviceReading.Size];
        BinaryPrimitives.WriteUInt32LittleEndian(record, time);
        for (var i = 0; i < 6; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(4 + 2 * i), (ushort)(millivolts + i));
            BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(16 + 2 * i), (ushort)(milliamps + 100 * i));
        }

        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(28), decidegrees);
        // The second temperature is always the negative of the first, which the decoding test
        // depends on.
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(30), (short)-decidegrees);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(32), rating);
        record[34] = faults;
        return record;
    }
}
