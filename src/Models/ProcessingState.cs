/*
 * Enumeration of an item's processing states: waiting, processing, done or failed.
 */
namespace OfflineAnalyzer.App.Models;

public enum ProcessingState
{
    Waiting,
    Processing,
    Done,
    Failed
}
