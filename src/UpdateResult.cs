/*
 * Outcome of a full update run, which Program prints and maps to an exit code.
 */
namespace SBUpdater
{
    public sealed class UpdateResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public bool UpdateAvailable { get; set; }
        public bool Staged { get; set; }
    }
}
