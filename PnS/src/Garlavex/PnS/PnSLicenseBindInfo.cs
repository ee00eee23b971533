/*
 * Holds signing flags, hashes, versions, file paths and a release id for the library, core, driver
 * and service components. Every string property starts as an empty string rather than null, so a
 * value that was never set reads as empty.
 */
namespace Garlavex.PnS;

internal sealed class PnSLicenseBindInfo
{
    public bool DriverSigned { get; set; }

    public bool CoreSigned { get; set; }

    public bool LibrarySigned { get; set; }

    public string LibraryHash { get; set; } = "";

    public string CoreHash { get; set; } = "";

    public string DriverHash { get; set; } = "";

    public string LibraryVersion { get; set; } = "";

    public string CoreVersion { get; set; } = "";

    public string DriverVersion { get; set; } = "";

    public string ReleaseId { get; set; } = "";

    public string DriverPath { get; set; } = "";

    public string NativePath { get; set; } = "";

    public string LibraryPath { get; set; } = "";

    public bool ServiceSigned { get; set; }

    public string ServiceHash { get; set; } = "";
}
