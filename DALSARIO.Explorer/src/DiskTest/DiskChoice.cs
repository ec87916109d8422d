using DALSARIO.Explorer.Core.Smart;
using DALSARIO.Explorer.Core.Storage;
using Dalsario.Design;

namespace DALSARIO.Explorer.DiskTest;

/// <summary>Ein Datenträger in der Auswahlliste des Plattentests.</summary>
public sealed record DiskChoice(DiskInfo Disk, AtaIdentity? Identity, SmartReport? Smart)
{
	/// <summary>Das aus dem Gerät gelesene Modell oder, wenn es fehlt, das von Windows.</summary>
	public string Model => string.IsNullOrEmpty(Identity?.Model) ? Disk.FriendlyName : Identity.Model;

	/// <summary>SSD oder HDD: zuerst aus der Rotationsrate, sonst aus der Angabe von Windows.</summary>
	public string Media =>
		Identity?.RotationRate == 1 ? "SSD"
		: Identity?.RotationRate > 1 ? "HDD"
		: Disk.Media switch
		{
			MediaKind.Ssd => "SSD",
			MediaKind.Hdd => "HDD",
			_ => "",
		};

	/// <summary>Zeile der Auswahl.</summary>
	public string Title => DalsarioTexts.Instance.Format("Plattentest.Zeile",
		Disk.Number,
		Model,
		Core.FileSystem.ByteSize.Format(Disk.Size, System.Globalization.CultureInfo.CurrentCulture),
		string.Join(" · ", new[] { Disk.BusType, Media }.Where(s => s.Length > 0)));
}
