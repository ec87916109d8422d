namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>Health of a disk from what the OS reports.</summary>
public enum DiskState { Unknown, Ok, Warning, Critical }

/// <summary>Something about the machine worth a note in a report.</summary>
public enum InventoryFinding { None, DiskCritical, DiskWarning, BatteryWeak }
