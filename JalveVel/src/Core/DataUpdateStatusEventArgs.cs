using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using JalveVel.Wire;
using Newtonsoft.Json;
using Serilog;
using Velopack;
using Velopack.Sources;

namespace JalveVel.Core;

/// <summary>
/// Carries the result of an update status check; each flag marks new data for one source.
/// </summary>
public class DataUpdateStatusEventArgs : EventArgs
{
    public bool IsNewTemplateDataAvailable = false;
    public bool IsNewEodDataAvailable = false;
    public bool IsNewPkgADataAvailable = false;
    public bool IsNewPkgBDataAvailable = false;
    public bool IsNewPkgGEDataAvailable = false;

    /// <summary>
    /// True when the data-endpoint status probe could not be completed (endpoint down/timeout),
    /// so the update state is unknown rather than "no updates". UIs should show a degraded
    /// "can't check for updates" indicator and avoid wiping any prior available-update state.
    /// </summary>
    public bool IsUpdateCheckDegraded = false;

    /// <summary>
    /// Which checks failed when <see cref="IsUpdateCheckDegraded"/> is true
    /// ("templates", "eod", "pkg_a", "pkg_b", "pkg_ge"). Diagnostics only.
    /// </summary>
    public IReadOnlyList<string> FailedChecks = Array.Empty<string>();
}
