namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>
/// Der feste Wortschatz einer Inventur und die Warnungen, die sich aus ihr leiten.
/// </summary>
public static class InventoryStatus
{
	public const string Ok = "ok";

	public const string Warning = "warnung";

	/// <summary>
	/// Akku unter diesem Wert der Auslegungskapazität fällt als schwach auf. Der Wert
	/// liegt in der Datei, damit er sich ändern lässt,
	/// ohne dass eine Stelle im Programm ihn vergisst.
	/// </summary>
	public const int BatteryWeakPercent = 50;

	/// <summary>
	/// Was zu einer Inventur zu warnen ist, in fester Reihenfolge: die Platten zuerst,
	/// dann der Akku, und die schwersten Warnungen vor den leichten. Die Absicht einer
	/// Warnung steckt im Wert, damit eine andere Stelle sie nicht noch einmal deuten muss.
	/// </summary>
	public static IReadOnlyList<InventoryFinding> Findings(InventoryReport report)
	{
		var findings = new List<InventoryFinding>();
		// A critical disk hides any disk warning, so the list holds at most one disk finding.
		// Removable disks never count here.
		if (report.FixedDisks.Any(d => d.Health is DiskState.Critical))
		{
			findings.Add(InventoryFinding.DiskCritical);
		}
		else if (report.FixedDisks.Any(d => d.Health is DiskState.Warning))
		{
			findings.Add(InventoryFinding.DiskWarning);
		}

		// Der Akku zählt erst unter der Schonlinie; eine Inventur von Hand, die keinen nennt,
		// lässt auch nichts als schwach erscheinen: was nicht gemessen ist, wird nicht beanstandet.
		var battery = report.Hardware?.Battery?.HealthPercent;
		// The limit is strict: exactly 50 percent is not weak.
		if (battery is { } percent && percent < BatteryWeakPercent)
		{
			findings.Add(InventoryFinding.BatteryWeak);
		}
		return findings;
	}

	public static string Of(InventoryReport report)
	{
		// Any single finding turns the status to the warning value, and only an empty list gives
		// ok.
		return Findings(report) is { Count: 0 } ? Ok : Warning;
	}
}
