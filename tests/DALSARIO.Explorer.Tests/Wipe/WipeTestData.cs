/*
 * Builds a fully filled wipe record for tests: it starts at the given time and ends forty minutes
 * later, with a fixed customer, disk and SMART values. The serial and result can be overridden so
 * tests can tell records apart.
 */
using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Wipe;

namespace DALSARIO.Explorer.Tests.Wipe;

internal static class WipeTestData
{
    public static WipeRecord Record(DateTimeOffset started, WipeResult result = WipeResult.Erased, string serial = "WD-1") => new(
        Guid.NewGuid(), started, started.AddMinutes(40), "Muster KG", "", "Max", "WS01", "DALSARIO.Explorer",
        new WipeDisk("WDC WD800JD", serial, "06.01D06", "SATA", "HDD", 80_026_361_856L, 512),
        new WipeSmart(SmartAssessment.Good, 41234, 1204, 31, null, 0, 0, 0, []),
        "Datenträger", "Nullen", true, result, 80_026_361_856L, 0, "");
}
