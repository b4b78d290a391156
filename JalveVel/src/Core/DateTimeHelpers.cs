using System;

namespace JalveVel.Core
{
    internal static class DateTimeHelpers
    {
        /// <summary>US Eastern time: the Windows id, else the IANA id that Mono and Linux know.</summary>
        internal static readonly TimeZoneInfo EasternTimeZone = FindZone("Eastern Standard Time") ?? FindZone("America/New_York");

        private static TimeZoneInfo FindZone(string id)
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { return null; }
            catch (InvalidTimeZoneException) { return null; }
        }
    }
}
