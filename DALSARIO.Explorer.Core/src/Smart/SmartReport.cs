using System;
using System.Collections.Generic;
using System.Linq;

namespace DALSARIO.Explorer.Core.Smart;

/// <summary>A single SMART attribute.</summary>
/// <param name="Id">The SMART attribute number (5 = reallocated sectors, 194 = temperature, ...).</param>
/// <param name="Current">The normalised current value (1..253).</param>
/// <param name="Worst">The worst value observed so far.</param>
/// <param name="Raw">The raw counter — the value a human actually reads.</param>
/// <param name="Threshold">The manufacturer's failure threshold; <see langword="null"/> when unknown.</param>
public sealed record SmartAttribute(int Id, int Current, int Worst, long Raw, int? Threshold = null)
{
    /// <summary>Whether the current value has crossed the failure threshold.</summary>
    /// <remarks>
    /// <para>Only meaningful when the drive actually reports a threshold. A
    /// threshold of 0 or 0xFF is the drive saying it has no limit.</para>
    /// </remarks>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool BelowThreshold => Threshold is > 0 and < byte.MaxValue && Current > 0 && Current <= Threshold;
}

/// <summary>The whole health story for one drive, plus the verdict drawn from it.</summary>
public sealed record SmartReport(
    int DiskNumber,
    int? Temperature,
    int? TemperatureMax,
    long? PowerOnHours,
    long? StartStopCycles,
    int? WearPercent,
    long? ReadErrorsUncorrected,
    long? WriteErrorsUncorrected,
    bool? PredictFailure,
    IReadOnlyList<SmartAttribute> Attributes)
{
    /// <summary>Whether nothing at all was actually reported.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty =>
        Temperature is null && PowerOnHours is null && WearPercent is null
        && PredictFailure is null && Attributes.Count == 0;

    /// <summary>Every problem found, in no particular order.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<SmartIssue> Issues => SmartRules.Evaluate(this);

    /// <summary>The headline verdict: <see cref="SmartAssessment.Unknown"/> when nothing was read, otherwise the worst finding.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public SmartAssessment Assessment =>
        IsEmpty ? SmartAssessment.Unknown : Issues.Count == 0 ? SmartAssessment.Good : Issues.Max(i => i.Level);
}

/// <summary>One finding with the value that triggered it.</summary>
/// <param name="Finding">What was found.</param>
/// <param name="Value">The value behind it — a temperature, a count, a percentage.</param>
/// <param name="Level">How serious it is.</param>
public sealed record SmartIssue(SmartFinding Finding, long Value, SmartAssessment Level);

/// <summary>
/// The thresholds and attribute numbers the verdict comes from.
/// </summary>
/// <remarks>
/// <para>Attribute numbers are from the ATA SMART specification, not any one
/// vendor's table: 5 reallocated, 194 temperature, 197 pending, 198
/// uncorrectable, 199 CRC, 190 airflow temperature, 9 power-on hours, 12
/// power cycles. A drive that does not report an attribute simply yields no
/// finding for it.</para>
/// </remarks>
public static class SmartRules
{
    // --- ATA attribute ids --------------------------------------------------

    /// <summary>Reallocated sectors — the count of sectors the firmware has already moved off a bad spot.</summary>
    public const int AttributeReallocated = 5;

    /// <summary>Power-on hours — how long the drive has been running.</summary>
    public const int AttributePowerOnHours = 9;

    /// <summary>Power cycles — how many times the drive has been switched on.</summary>
    public const int AttributePowerCycles = 12;

    /// <summary>Reported uncorrectable errors — reads the drive could not recover.</summary>
    public const int AttributeReportedUncorrectable = 187;

    /// <summary>Temperature, as reported by drives that use the airflow variant of the attribute.</summary>
    public const int AttributeTemperatureAirflow = 190;

    /// <summary>Temperature, the standard attribute 194.</summary>
    public const int AttributeTemperature = 194;

    /// <summary>Current pending sectors — unreadable now, awaiting reallocation on the next write.</summary>
    public const int AttributePending = 197;

    /// <summary>Offline uncorrectable sectors — unreadable even at rest.</summary>
    public const int AttributeUncorrectable = 198;

    /// <summary>CRC errors over the cable; a high count points at the link, not the platters.</summary>
    public const int AttributeCrc = 199;

    /// <summary>Temperature in °C at which a warning is raised.</summary>
    public const int TemperatureWarning = 60;

    /// <summary>Wear level at which the warning lands.</summary>
    public const int WearWarning = 80;
    /// <summary>
    /// Wear level at or above which the finding is Bad instead of a warning.
    /// </summary>
    public const int WearCritical = 95;

    // --- rating -------------------------------------------------------------

    /// <summary>Evaluates a report and returns only what is actually wrong.</summary>
    public static IReadOnlyList<SmartIssue> Evaluate(SmartReport report)
    {
        var issues = new List<SmartIssue>();

        // An attribute whose raw counter is above zero is a finding.
        void Raw(int id, SmartFinding finding, SmartAssessment level)
        {
            // Only the first attribute with the id is used, and later duplicates are ignored. A
            // raw value of 0, or a missing attribute, adds nothing.
            SmartAttribute? a = null;
            foreach (var x in report.Attributes)
            {
                if (x.Id == id)
                {
                    a = x;
                    break;
                }
            }
            if (a is not null && a.Raw > 0)
            {
                issues.Add(new SmartIssue(finding, a.Raw, level));
            }
        }

        // A null value means the drive gave no prediction, and it yields no finding.
        if (report.PredictFailure == true)
        {
            // Value 1 only flags the prediction; it is not a count.
            issues.Add(new SmartIssue(SmartFinding.PredictFailure, 1, SmartAssessment.Bad));
        }

        foreach (var a in report.Attributes)
        {
            if (a.BelowThreshold)
            {
                // Here Value carries the attribute id, not a count.
                issues.Add(new SmartIssue(SmartFinding.ThresholdExceeded, a.Id, SmartAssessment.Bad));
            }
        }

        Raw(AttributeReallocated, SmartFinding.ReallocatedSectors, SmartAssessment.Warning);
        Raw(AttributePending, SmartFinding.PendingSectors, SmartAssessment.Warning);
        Raw(AttributeUncorrectable, SmartFinding.UncorrectableSectors, SmartAssessment.Bad);
        Raw(AttributeReportedUncorrectable, SmartFinding.ReportedUncorrectable, SmartAssessment.Warning);
        Raw(AttributeCrc, SmartFinding.CrcErrors, SmartAssessment.Warning);

        // The critical level is checked first so that wear at 95 or more yields one Bad finding
        // and no extra warning. For example, 97 gives WearCritical, while 85 gives WearHigh.
        if (report.WearPercent is int wear and >= WearCritical)
        {
            issues.Add(new SmartIssue(SmartFinding.WearCritical, wear, SmartAssessment.Bad));
        }
        else if (report.WearPercent is int w and >= WearWarning)
        {
            issues.Add(new SmartIssue(SmartFinding.WearHigh, w, SmartAssessment.Warning));
        }

        // A counter the drive does not report counts as 0. Read and write errors are summed into
        // one finding.
        var uncorrected = (report.ReadErrorsUncorrected ?? 0) + (report.WriteErrorsUncorrected ?? 0);
        if (uncorrected > 0)
        {
            issues.Add(new SmartIssue(SmartFinding.UncorrectedErrors, uncorrected, SmartAssessment.Warning));
        }

        // The limit is inclusive, so exactly 60 °C warns. The check uses the report's Temperature
        // field, not attribute 194 directly.
        if (report.Temperature is int t && t >= TemperatureWarning)
        {
            issues.Add(new SmartIssue(SmartFinding.TemperatureHigh, t, SmartAssessment.Warning));
        }

        return issues;
    }

    /// <summary>Parses the vendor-data block of SMART attribute data.</summary>
    /// <remarks>
    /// ATA SMART vendor data is a list of 12-byte entries after a 2-byte
    /// revision header: attribute id, flags, normalised current and worst
    /// values, then a 48-bit little-endian raw counter. An id of 0 marks an
    /// unused slot and is skipped. At most 30 attributes are read.
    /// </remarks>
    public static IReadOnlyList<SmartAttribute> ParseAttributes(ReadOnlySpan<byte> vendorData)
    {
        var result = new List<SmartAttribute>();
        Span<byte> raw = stackalloc byte[8];

        // Starting at 2 skips the revision header. A trailing partial entry is never read. The cap
        // of 30 counts only kept attributes, so skipped empty slots do not use it up.
        for (var offset = 2; offset + 12 <= vendorData.Length && result.Count < 30; offset += 12)
        {
            var id = vendorData[offset];
            // Empty slots are skipped and do not count toward the cap of 30.
            if (id == 0)
            {
                continue;
            }

            // The buffer is reused for every entry. Clearing it guarantees that the two bytes
            // beyond the copied six are zero.
            raw.Clear();
            // The 48-bit raw counter fills only the low six bytes of the eight-byte buffer, so the
            // two high bytes stay zero and the result is never negative. For example, bytes 01 02
            // 00 00 00 00 read as 513.
            vendorData.Slice(offset + 5, 6).CopyTo(raw);

            // Current and worst are single bytes, so they range 0..255. Byte 11 of each entry is
            // not read.
            result.Add(new SmartAttribute(
                id,
                vendorData[offset + 3],
                vendorData[offset + 4],
                System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(raw)));
        }

        return result;
    }

    /// <summary>Temperature from SMART, taking the raw low byte as drives do.</summary>
    public static int? TemperatureOf(IReadOnlyList<SmartAttribute> attributes)
    {
        SmartAttribute? a = null;
        foreach (var x in attributes)
        {
            if (x.Id == AttributeTemperature)
            {
                a = x;
                break;
            }
        }
        // Attribute 194 wins when both are present. Attribute 190 is used only as a fallback.
        a ??= SmartRules.AirflowTemperature(attributes);
        // Only the low byte is the temperature. A raw value ending in 0x2D gives 45 °C.
        return a is null ? null : (int)(a.Raw & 0xFF);
    }

    private static SmartAttribute? AirflowTemperature(IReadOnlyList<SmartAttribute> attributes)
    {
        SmartAttribute? found = null;
        foreach (var x in attributes)
        {
            if (x.Id == AttributeTemperatureAirflow)
            {
                found = x;
                break;
            }
        }
        return found;
    }

    /// <summary>The raw counter behind an attribute the drive reports, <see langword="null"/> when it does not.</summary>
    public static long? CounterOf(IReadOnlyList<SmartAttribute> attributes, int id)
    {
        SmartAttribute? a = null;
        foreach (var x in attributes)
        {
            if (x.Id == id)
            {
                a = x;
                break;
            }
        }
        // Only the low 32 bits are kept. A raw value of 0x0001_0000_0005 gives 5.
        return a is null ? null : a.Raw & 0xFFFFFFFF;
    }
}
