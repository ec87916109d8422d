/*
 * Names the areas a cleanup can cover, from temp folders to the component store.
 */
namespace DALSARIO.Explorer.Core.Cleanup;

public enum CleanupArea
{
    UserTemp,
    WindowsTemp,
    Thumbnails,
    CrashDumps,
    RecycleBin,
    UpdateDownloads,
    DeliveryOptimization,
    BrowserCache,
    Logs,
    ComponentStore
}
