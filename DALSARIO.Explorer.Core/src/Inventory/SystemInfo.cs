/*
 * Groups board, firmware and Windows details as immutable records; every field is nullable.
 */
namespace DALSARIO.Explorer.Core.Inventory;

public sealed record BoardInfo(
	string? Manufacturer,
	string? Product,
	string? Version,
	string? SerialNumber);

public sealed record FirmwareInfo(
	string? Vendor,
	string? Version,
	string? Date,
	string? Mode);

/// <summary>
/// Install and boot times carry offsets, unlike FirmwareInfo.Date's plain string.
/// </summary>
public sealed record WindowsInfo(
	string? Edition,
	string? DisplayVersion,
	string? Build,
	string? Architecture,
	string? Language,
	DateTimeOffset? Installed,
	DateTimeOffset? LastBoot,
	bool? Activated,
	string? FirmwareKey);
