/*
 * Immutable record of one memory module; capacity is in bytes, speeds in MHz.
 */
namespace DALSARIO.Explorer.Core.Inventory;

public sealed record MemoryModule(
	string Slot,
	long Bytes,
	string Manufacturer,
	string PartNumber,
	int? SpeedMhz,
	string? FormFactor = null,
	string? SerialNumber = null,
	int? MaxSpeedMhz = null);
