using System;

namespace JalveVel.Edge.Scripting.DataProvider
{
    /// <summary>Hands out a symbol's data; in replay mode no bar after ReplayModeDate is served.</summary>
    public interface IDataManager
    {
        IDataProvider this[string Code] { get; }
        bool IsUsingReplayMode();
        DateTime ReplayModeDate { get; }
    }
}
