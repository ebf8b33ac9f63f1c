/*
 * The address an update record is checked against: LicenseRecord.Parse accepts a record only when
 * its URL has this address's scheme, host and port.
 */
using System;

namespace Engine;

/// <summary>The base address of the update server.</summary>
public struct Endpoint
{
    /// <summary>The base URI; a record's URL must share its scheme, host and port.</summary>
    public Uri Url;
}
