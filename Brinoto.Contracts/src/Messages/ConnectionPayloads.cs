/*
 * Carries the request and reply bodies for connecting, connection status, and saved profiles:
 * listing, importing from a link or an image, previewing, renaming, measuring latency, and reading
 * or updating editable fields. The types hold data only and call nothing else in this document.
 * Each list-valued property gets its list when the object is built and has a private setter, so on
 * a new object it is empty rather than null and is filled by adding to it, not by assigning
 * another list.
 */
using System.Collections.Generic;

namespace Brinoto.Contracts.Messages;

/// <summary>
/// Requests a connection to a saved profile.
/// </summary>
public sealed class ConnectRequest
{
    public string ProfileId { get; set; }
}

/// <summary>
/// A point-in-time view of the connection.
/// </summary>
public sealed class ConnectionStatusResponse
{
    public ConnectionStatusResponse()
    {
        Announcements = new List<string>();
    }

    /// <summary>
    /// A plain int rather than an enum type, so any integer, defined in an enum or not, passes
    /// through unchecked; StateName travels beside it as a separate string.
    /// </summary>
    public int State { get; set; }

    public string StateName { get; set; }

    public string ProfileId { get; set; }

    public int FailureCode { get; set; }

    public bool TrafficVerified { get; set; }

    public int Ipv6Outcome { get; set; }

    public bool ExternalChangeDetected { get; set; }

    public IList<string> Announcements { get; private set; }
}

/// <summary>A saved profile.</summary>
public sealed class ProfileSummary
{
    public string Id { get; set; }

    public string DisplayName { get; set; }

    public string Protocol { get; set; }

    public string Transport { get; set; }

    public string Security { get; set; }

    public string ServerLabel { get; set; }

    public string Origin { get; set; }

    public string SubscriptionId { get; set; }

    public ProfileCompatibility Compatibility { get; set; }

    public string CompatibilityReason { get; set; }

    /// <summary>
    /// Nullable, so a profile with no latency figure is distinct from one measured at zero
    /// milliseconds.
    /// </summary>
    public double? LatencyMilliseconds { get; set; }
}

public sealed class ProfileListResponse
{
    public ProfileListResponse()
    {
        Profiles = new List<ProfileSummary>();
    }

    public IList<ProfileSummary> Profiles { get; private set; }

    /// <summary>Profiles that were present but could not be read this time.</summary>
    public int UnreadableProfiles { get; set; }
}

/// <summary>Imports profiles from a link or pasted text.</summary>
public sealed class ProfileLinkRequest
{
    public string Link { get; set; }
}

/// <summary>
/// Counts reported by scanning an image for profiles.
/// </summary>
public sealed class ProfileScanResponse
{
    public ProfileScanResponse()
    {
        SubscriptionAddresses = new List<string>();
    }

    public int Configurations { get; set; }

    public int SubscriptionCandidates { get; set; }

    public IList<string> SubscriptionAddresses { get; private set; }
}

public sealed class ProfileIdRequest
{
    public string ProfileId { get; set; }
}

public sealed class ProfileRenameRequest
{
    public string ProfileId { get; set; }

    public string DisplayName { get; set; }
}

public sealed class ProfilePreview
{
    public ProfilePreview()
    {
        WarningNames = new List<string>();
    }

    public bool Accepted { get; set; }

    public string Protocol { get; set; }

    public string Transport { get; set; }

    public string Security { get; set; }

    public string Server { get; set; }

    /// <summary>
    /// An int with no range check here; zero is also what an unset preview carries.
    /// </summary>
    public int Port { get; set; }

    public string SuggestedDisplayName { get; set; }

    public ProfileCompatibility Compatibility { get; set; }

    public string CompatibilityReason { get; set; }

    public IList<string> WarningNames { get; private set; }

    public int RejectionCode { get; set; }

    public string RejectionCodeName { get; set; }
}

/// <summary>
/// One entry of a Rejections list, shared by the profile import reply and the subscription refresh
/// reply.
/// </summary>
public sealed class ImportRejection
{
    public int LineNumber { get; set; }

    public int Code { get; set; }

    public string CodeName { get; set; }
}

public sealed class ProfileImportResponse
{
    public ProfileImportResponse()
    {
        Added = new List<ProfileSummary>();
        Rejections = new List<ImportRejection>();
    }

    /// <summary>
    /// These counts are members of their own, apart from the Added and Rejections lists, so a
    /// reader should not assume a count equals the Count of the matching list.
    /// </summary>
    public int Imported { get; set; }

    public int Rejected { get; set; }

    public int Duplicates { get; set; }

    public IList<ProfileSummary> Added { get; private set; }

    public IList<ImportRejection> Rejections { get; private set; }
}

public sealed class LatencyResponse
{
    public string ProfileId { get; set; }

    /// <summary>
    /// Null when no figure is held; Reachable is a separate flag, so a caller checks both rather
    /// than inferring one from the other.
    /// </summary>
    public double? Milliseconds { get; set; }

    public bool Reachable { get; set; }

    /// <summary>
    /// As with other Utc-suffixed members, the DateTime type itself does not guarantee the UTC
    /// kind.
    /// </summary>
    public System.DateTime MeasuredAtUtc { get; set; }
}

public sealed class MeasureAllResponse
{
    public MeasureAllResponse()
    {
        Results = new List<LatencyResponse>();
    }

    /// <summary>
    /// Holds LatencyResponse entries; Considered and Unmeasured are counts kept beside the list,
    /// not derived from it.
    /// </summary>
    public IList<LatencyResponse> Results { get; private set; }

    public int Considered { get; set; }

    public int Unmeasured { get; set; }
}

/// <summary>
/// The editable parts of one profile. A secret is never returned; instead a flag records whether
/// the stored record holds one.
/// </summary>
public sealed class ProfileEditable
{
    /// <summary>
    /// These three lists come from property initialisers rather than a constructor, with the same
    /// effect: never null on a new object, and filled by adding rather than assigning.
    /// </summary>
    public IList<string> AvailableTransports { get; private set; } = new List<string>();

    public IList<string> AvailableSecurity { get; private set; } = new List<string>();

    public IList<string> AvailableCiphers { get; private set; } = new List<string>();

    public string ProfileId { get; set; }

    public string DisplayName { get; set; }

    public string Host { get; set; }

    public int Port { get; set; }

    public string Protocol { get; set; }

    public string Transport { get; set; }

    public string Security { get; set; }

    public string ServerName { get; set; }

    public string TransportHost { get; set; }

    public string Path { get; set; }

    public string ServiceName { get; set; }

    public string Fingerprint { get; set; }

    public string RealityPublicKey { get; set; }

    public string RealityShortId { get; set; }

    public string EncryptionMethod { get; set; }

    public string Flow { get; set; }

    /// <summary>
    /// HasPassword and HasUserId are the only trace of the two secrets in this type; no member here
    /// can carry either secret value.
    /// </summary>
    public bool HasPassword { get; set; }

    public bool HasUserId { get; set; }

    public string Origin { get; set; }

    public string SubscriptionId { get; set; }

    public bool CipherApplies { get; set; }

    public bool CipherKeyingIsDerived { get; set; }
}

/// <summary>
/// Mirrors the editable strings of ProfileEditable but has no Protocol and no Available lists, so
/// an update cannot carry a protocol change; each secret travels as a SecretAction plus a value.
/// </summary>
public sealed class ProfileUpdateRequest
{
    public string ProfileId { get; set; }

    public string DisplayName { get; set; }

    public string Host { get; set; }

    public int Port { get; set; }

    public string Transport { get; set; }

    public string Security { get; set; }

    public string ServerName { get; set; }

    public string TransportHost { get; set; }

    public string Path { get; set; }

    public string ServiceName { get; set; }

    public string Fingerprint { get; set; }

    public string RealityPublicKey { get; set; }

    public string RealityShortId { get; set; }

    public string EncryptionMethod { get; set; }

    public string Flow { get; set; }

    /// <summary>
    /// Defaults to Keep, the zero value, so a request built without setting it leaves the stored
    /// password untouched.
    /// </summary>
    public SecretAction PasswordAction { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// Same default as PasswordAction: a UserIdAction never set is Keep.
    /// </summary>
    public SecretAction UserIdAction { get; set; }

    public string UserId { get; set; }
}
