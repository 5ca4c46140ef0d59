/*
 * Carries the request and reply bodies for subscriptions and for self-update: listing, adding and
 * refreshing subscriptions, plus update status, check requests and acceptance. The types hold data
 * only. The two list properties are built in constructors and have private setters, so they start
 * empty rather than null. Refresh replies reuse ImportRejection from the profile import reply.
 */
using System;
using System.Collections.Generic;

namespace Brinoto.Contracts.Messages;

public sealed class SubscriptionSummary
{
    public string Id { get; set; }

    public string DisplayName { get; set; }

    public string MaskedUrl { get; set; }

    /// <summary>
    /// Nullable, so a missing refresh time is sent as null rather than as a placeholder date.
    /// </summary>
    public DateTime? LastRefreshedUtc { get; set; }

    public int ProfileCount { get; set; }

    public int LastRejectedCount { get; set; }

    public int LastErrorCode { get; set; }

    public string LastErrorCodeName { get; set; }
}

public sealed class SubscriptionListResponse
{
    public SubscriptionListResponse()
    {
        Subscriptions = new List<SubscriptionSummary>();
    }

    public IList<SubscriptionSummary> Subscriptions { get; private set; }
}

public sealed class SubscriptionAddRequest
{
    public string Url { get; set; }

    public string DisplayName { get; set; }
}

public sealed class SubscriptionIdRequest
{
    public string SubscriptionId { get; set; }
}

public sealed class SubscriptionRefreshResponse
{
    public SubscriptionRefreshResponse()
    {
        Rejections = new List<ImportRejection>();
    }

    public SubscriptionSummary Subscription { get; set; }

    public int Imported { get; set; }

    public int Rejected { get; set; }

    public int Removed { get; set; }

    public bool ActiveProfileRetained { get; set; }

    public IList<ImportRejection> Rejections { get; private set; }
}

public sealed class UpdateStatusPayload
{
    public UpdateStage Stage { get; set; }

    /// <summary>The running client release. Carried in every state, since the interface states it regardless of update stage.</summary>
    public string InstalledVersion { get; set; } = string.Empty;

    public string AvailableVersion { get; set; }

    public string ReleaseNotes { get; set; }

    /// <summary>
    /// ReleasedAt and LastCheckedAt are strings, unlike LastRefreshedUtc, so any date parsing or
    /// format checking falls to whoever reads them.
    /// </summary>
    public string ReleasedAt { get; set; }

    /// <summary>
    /// Both nullable, so a progress figure such as 512 of 2048 bytes (25%) can only be computed
    /// when both are present and BytesTotal is not zero.
    /// </summary>
    public long? BytesReceived { get; set; }

    public long? BytesTotal { get; set; }

    public string LastCheckedAt { get; set; }

    public int? ErrorCode { get; set; }

    public string ErrorCodeName { get; set; }

    public bool JustUpdated { get; set; }
}

/// <summary>
/// Asks the service to check for an update; <see cref="Force"/> requests a fresh check.
/// </summary>
public sealed class UpdateCheckRequest
{
    public bool Force { get; set; }
}

public sealed class UpdateAcceptedPayload
{
    public bool Accepted { get; set; }

    public UpdateStage Stage { get; set; }
}
