using System.Threading;

namespace JalveVel.Core
{
    /// <summary>
    /// Shared runtime host state for the engine library.
    /// </summary>
    internal static class EngineHost
    {
        public static bool IsNorgateAPIAvailable { get; set; }

        public static Func<bool>? IsUiThreadCheck { get; set; }

        /// <summary>
        /// With no check registered, every caller counts as being on the UI thread.
        /// </summary>
        public static bool IsUiThread => IsUiThreadCheck?.Invoke() ?? true;

        public static SynchronizationContext? UIContext { get; set; }
    }
}
