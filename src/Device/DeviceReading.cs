/*
 * Decodes the device's fixed 36-byte little-endian records into readings. Each holds six wires,
 * two temperatures, a cable rating and fault flags, plus totals and a flat channel array for the
 * charts and CSV.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace WireView2.Device;

/// <summary>
/// Bits can combine: a byte of 5 reads as WireOverCurrent together with OverTemperature.
/// </summary>
[Flags]
public enum DeviceFaults : byte
{
    None = 0,
    WireOverCurrent = 1,
    OverPower = 2,
    OverTemperature = 4
}

public sealed record Wire(int Number, double Volts, double Amps)
{
    public double Watts => Volts * Amps;
}

/// <summary>One 36-byte record of the device protocol, decoded into volts, amps, watts and °C.</summary>
public sealed class DeviceReading
{
    public const int Size = 36;

    /// <summary>
    /// Set when the object is built, that is when the record is parsed here, unlike TimeStamp,
    /// which comes from the record.
    /// </summary>
    public DateTime Time { get; init; } = DateTime.Now;
    public uint TimeStamp { get; init; }
    public Wire[] Wires { get; init; } = [];
    public double[] Temperatures { get; init; } = [];
    public int ExpectedCableRatingWatts { get; init; }
    public DeviceFaults Faults { get; init; }

    public double AmpsActual => Wires.Sum(w => w.Amps);
    public double WattsActual => Wires.Sum(w => w.Watts);
    public double VavgActual => Wires.Average(w => w.Volts);

    /// <summary>The channel values in the order of the telemetry items: 6 V, 6 A, total W, 2 °C.</summary>
    public double[] Channels =>
        [.. Wires.Select(w => w.Volts), .. Wires.Select(w => w.Amps), WattsActual, .. Temperatures];

    /// <summary>
    /// Offsets: 0 holds the timestamp. Bytes 4–15 hold six voltages and 16–27 six currents in
    /// thousandths (12100 → 12.1 V). Bytes 28 and 30 hold signed tenths of °C (253 → 25.3), 32 the
    /// rating and 34 the faults.
    /// </summary>
    public static DeviceReading Parse(byte[] record)
    {
        int U16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(offset));
        double Celsius(int offset) => BinaryPrimitives.ReadInt16LittleEndian(record.AsSpan(offset)) / 10.0;
        return new DeviceReading
        {
            TimeStamp = BinaryPrimitives.ReadUInt32LittleEndian(record),
            Wires = Enumerable.Range(0, 6)
                .Select(i => new Wire(i + 1, U16(4 + 2 * i) / 1000.0, U16(16 + 2 * i) / 1000.0)).ToArray(),
            Temperatures = [Celsius(28), Celsius(30)],
            ExpectedCableRatingWatts = U16(32),
            Faults = (DeviceFaults)record[34]
        };
    }

    public static IEnumerable<DeviceReading> ParseAll(byte[] log) => log.Chunk(Size).Select(Parse);
}
