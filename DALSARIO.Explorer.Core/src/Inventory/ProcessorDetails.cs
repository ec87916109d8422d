/*
 * Immutable processor details; every field is nullable, so any may be unknown.
 */
namespace DALSARIO.Explorer.Core.Inventory;

public sealed record ProcessorDetails(
	string? Manufacturer,
	string? Architecture,
	int? L2CacheKb,
	int? L3CacheKb,
	bool? Virtualization,
	string? ProcessorId);
