// Data transfer objects of the data server's JSON answers.
using System;

namespace JalveVel.Wire
{
    /// <summary>One downloadable data update: Type is "base", "partial" or "full".</summary>
    public class DataUpdateInfo
    {
        public string Type { get; set; }
        public Version Version { get; set; }
        public string DownloadUrl { get; set; }
    }

    public class TradingTemplateSet
    {
        public Version Version { get; set; }
        public string DownloadUrl { get; set; }
    }
}
