/*
 * Request sent for license validation: serial key, install GUID, machine SID, CPU name, app
 * version and a list of typed identifier hashes.
 */
using System;
using System.Collections.Generic;

namespace JalveVel.Licensing;

internal class ClientIdentifierDto
{
    public string Type { get; set; }
    public string Hash { get; set; }
}

internal class LicenseValidateRequest
{
    public string SerialKey { get; set; }

    public Guid? InstallGuid { get; set; }

    public string MachineSid { get; set; }

    public string CpuName { get; set; }

    public string AppVersion { get; set; }

    public List<ClientIdentifierDto> Identifiers { get; set; }
}
