/*
 * License data that LicensingCache.Initialize copies into its cached fields. UsageCount and
 * ViolationLimit become InstallCount and MaxInstalls. A null Features list leaves the cache's set
 * as it was, and a null UpdateChannel becomes empty.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.Licensing;

internal class LicenseDocument
{
    public Guid InstallGuid { get; set; }

    public string CustomerName { get; set; }

    public bool IsTrial { get; set; }

    public DateTime TrialExpires { get; set; }

    public int UsageCount { get; set; }

    public int ViolationLimit { get; set; }

    public int MinMatches { get; set; }

    public List<ClientIdentifierDto> Identifiers { get; set; }

    public DateTime ValidatedUtc { get; set; }

    public DateTime? TemplateSubscriptionEndDate { get; set; }

    public string LicensedTemplateSetVersion { get; set; }

    public List<string> Features { get; set; }

    public string UpdateChannel { get; set; }
}
