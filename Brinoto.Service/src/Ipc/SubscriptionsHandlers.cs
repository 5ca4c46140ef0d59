/*
 * Serves the four subscriptions methods over one shared SubscriptionService. List maps every
 * stored record to a masked summary. Add and refresh pass the current active profile id to the
 * service, then turn its RefreshResult into either a failure carrying the protocol error and an
 * optional HTTP status, or a refresh response; both share the static helpers on the add handler.
 * Remove reports whether a record was deleted. A PlatformQueryException from storage becomes a
 * failure result, and only add and refresh are marked expensive.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles.Parsing;
using Brinoto.Core.Subscriptions;
using Brinoto.Platform;
using Brinoto.Service.Profiles;
using Brinoto.Service.Subscriptions;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Builds the wire summary, masking the address and sanitizing the provider
    /// name so neither can carry a credential or inject a control sequence into a
    /// rendered row.
    /// </summary>
    internal static class SubscriptionSummaryMapper
    {
        /// <summary>
        /// LastErrorCode always carries the numeric code, while LastErrorCodeName is filled only
        /// when the record holds an error. ErrorCode.None therefore arrives as its number with a
        /// null name.
        /// </summary>
        internal static SubscriptionSummary ToContract(SubscriptionRecord record, int profileCount)
        {
            return new SubscriptionSummary
            {
                Id = record.Id,
                DisplayName = InputGuard.SanitizeDisplayName(record.DisplayName),
                MaskedUrl = record.MaskedAddress,
                LastRefreshedUtc = record.LastRefreshedUtc,
                ProfileCount = profileCount,
                LastRejectedCount = record.LastRejectedCount,
                LastErrorCode = (int)record.LastError,
                LastErrorCodeName = record.LastError == ErrorCode.None ? null : record.LastError.ToString()
            };
        }
    }

    /// <summary>
    /// Lists every stored subscription. ProfileCount is asked once per record, so a list of n
    /// subscriptions makes n count lookups on the service.
    /// </summary>
    public sealed class SubscriptionsListHandler : IRequestHandler
    {
        private readonly SubscriptionService _subscriptions;

        public SubscriptionsListHandler(SubscriptionService subscriptions)
        {
            if (subscriptions == null) throw new ArgumentNullException("subscriptions");
            _subscriptions = subscriptions;
        }

        public string Method { get { return "subscriptions.list"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            SubscriptionListResponse response = new SubscriptionListResponse();
            foreach (SubscriptionRecord record in _subscriptions.All())
            {
                response.Subscriptions.Add(SubscriptionSummaryMapper.ToContract(record, _subscriptions.ProfileCount(record.Id)));
            }
            return RequestResult.Success(response);
        }
    }

    public sealed class SubscriptionsAddHandler : IRequestHandler
    {
        private readonly SubscriptionService _subscriptions;
        /// <summary>
        /// Read when each request runs rather than at construction, so every add sees whichever
        /// profile is active at that moment.
        /// </summary>
        private readonly Func<string> _activeProfileId;

        public SubscriptionsAddHandler(SubscriptionService subscriptions, Func<string> activeProfileId)
        {
            if (subscriptions == null) throw new ArgumentNullException("subscriptions");
            if (activeProfileId == null) throw new ArgumentNullException("activeProfileId");
            _subscriptions = subscriptions;
            _activeProfileId = activeProfileId;
        }

        public string Method { get { return "subscriptions.add"; } }

        /// <summary>Resolution and a full download are wire-bound.</summary>
        public bool IsExpensive { get { return true; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            SubscriptionAddRequest request = IpcJson.TryDeserialize<SubscriptionAddRequest>(payloadJson);
            // A null request and an empty Url both fail with InvalidRequest. The length cap is
            // checked afterwards: an address of exactly 2048 characters passes and one of 2049
            // fails.
            if (request == null || string.IsNullOrEmpty(request.Url))
            {
                return RequestResult.Failure(ErrorCode.InvalidRequest, "The request carries no subscription address.");
            }
            if (request.Url.Length > 2048)
            {
                return RequestResult.Failure(ErrorCode.SubscriptionInvalid, "The subscription address is too long.");
            }

            RefreshResult result;
            try
            {
                result = _subscriptions.Add(request.Url, request.DisplayName, _activeProfileId());
            }
            catch (PlatformQueryException ex)
            {
                return RequestResult.Failure(ErrorCode.ServerNotFound, "The stored subscriptions could not be written: " + ex.Message);
            }

            if (!result.Succeeded)
            {
                // A failed add still carries the protocol error, so the shell can
                // show "too large" or "not a subscription" rather than one opaque failure.
                return RequestResult.Failure(WithStatus(result, "The subscription could not be added."));
            }
            return RequestResult.Success(ToContract(result, _subscriptions));
        }

        /// <summary>
        /// Shared by add and refresh. When the result carries an HTTP status, it is attached as a
        /// named "status" argument beside the protocol error code; with a null or empty status only
        /// the code and detail are kept.
        /// </summary>
        internal static BrinotoError WithStatus(RefreshResult result, string detail)
        {
            // The HTTP status (a number) is safe to surface; it says nothing about
            // the address or the body that was discarded.
            if (!string.IsNullOrEmpty(result.HttpStatus))
            {
                return BrinotoError.WithArgument(result.Failure, detail, "status", result.HttpStatus);
            }
            return new BrinotoError(result.Failure, detail);
        }

        internal static SubscriptionRefreshResponse ToContract(RefreshResult result, SubscriptionService subscriptions)
        {
            SubscriptionRefreshResponse response = new SubscriptionRefreshResponse();
            response.Imported = result.Imported;
            response.Rejected = result.Rejected;
            response.Removed = result.Removed;
            response.ActiveProfileRetained = result.ActiveProfileRetained;
            if (result.Record != null)
            {
                response.Subscription = SubscriptionSummaryMapper.ToContract(result.Record, subscriptions.ProfileCount(result.Record.Id));
            }
            foreach (ImportOutcome outcome in result.Rejections)
            {
                response.Rejections.Add(new ImportRejection
                {
                    LineNumber = outcome.LineNumber,
                    Code = (int)outcome.Code,
                    CodeName = outcome.Code.ToString()
                });
            }
            return response;
        }
    }

    /// <summary>
    /// Refreshes one stored subscription by identifier. It reuses the add handler's error and
    /// response mapping, so add and refresh answer in the same shape.
    /// </summary>
    public sealed class SubscriptionsRefreshHandler : IRequestHandler
    {
        private readonly SubscriptionService _subscriptions;
        private readonly Func<string> _activeProfileId;

        public SubscriptionsRefreshHandler(SubscriptionService subscriptions, Func<string> activeProfileId)
        {
            if (subscriptions == null) throw new ArgumentNullException("subscriptions");
            if (activeProfileId == null) throw new ArgumentNullException("activeProfileId");
            _subscriptions = subscriptions;
            _activeProfileId = activeProfileId;
        }

        public string Method { get { return "subscriptions.refresh"; } }

        public bool IsExpensive { get { return true; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            SubscriptionIdRequest request = IpcJson.TryDeserialize<SubscriptionIdRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.SubscriptionId))
            {
                return RequestResult.Failure(ErrorCode.InvalidRequest, "The request carries no subscription identifier.");
            }
            // Identifiers over 256 characters are refused before any lookup; one of exactly 256
            // passes.
            if (request.SubscriptionId.Length > 256)
            {
                return RequestResult.Failure(ErrorCode.ProfileNotFound, "The subscription identifier is too long.");
            }
            // Refreshing a subscription has no meaning until subscriptions.add has
            // succeeded, so an unknown identifier is reported rather than refreshed.
            if (_subscriptions.Find(request.SubscriptionId) == null)
            {
                return RequestResult.Failure(ErrorCode.SubscriptionInvalid, "No stored subscription has that identifier.");
            }

            RefreshResult result;
            try
            {
                // Find has already confirmed the record exists. A failure inside the refresh
                // itself is still reported through RefreshResult rather than as an exception.
                result = _subscriptions.Refresh(request.SubscriptionId, _activeProfileId());
            }
            catch (PlatformQueryException ex)
            {
                return RequestResult.Failure(ErrorCode.ServerNotFound, "The stored servers could not be written: " + ex.Message);
            }
            if (!result.Succeeded)
            {
                return RequestResult.Failure(SubscriptionsAddHandler.WithStatus(result, "The subscription could not be refreshed."));
            }
            return RequestResult.Success(SubscriptionsAddHandler.ToContract(result, _subscriptions));
        }
    }

    /// <summary>
    /// Deletes a stored subscription, passing the current active profile id to the service along
    /// with the identifier. Unlike refresh, it does no lookup first: a false return from Remove is
    /// what reports an unknown identifier.
    /// </summary>
    public sealed class SubscriptionsRemoveHandler : IRequestHandler
    {
        private readonly SubscriptionService _subscriptions;
        private readonly Func<string> _activeProfileId;

        public SubscriptionsRemoveHandler(SubscriptionService subscriptions, Func<string> activeProfileId)
        {
            if (subscriptions == null) throw new ArgumentNullException("subscriptions");
            if (activeProfileId == null) throw new ArgumentNullException("activeProfileId");
            _subscriptions = subscriptions;
            _activeProfileId = activeProfileId;
        }

        public string Method { get { return "subscriptions.remove"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            SubscriptionIdRequest request = IpcJson.TryDeserialize<SubscriptionIdRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.SubscriptionId))
            {
                return RequestResult.Failure(ErrorCode.InvalidRequest, "The request carries no subscription identifier.");
            }
            if (request.SubscriptionId.Length > 256)
            {
                return RequestResult.Failure(ErrorCode.ProfileNotFound, "The subscription identifier is too long.");
            }

            bool removed;
            try
            {
                removed = _subscriptions.Remove(request.SubscriptionId, _activeProfileId());
            }
            catch (PlatformQueryException ex)
            {
                return RequestResult.Failure(ErrorCode.ServerNotFound, "The stored subscriptions could not be written: " + ex.Message);
            }
            if (!removed)
            {
                return RequestResult.Failure(ErrorCode.SubscriptionInvalid, "No stored subscription has that identifier.");
            }
            // The success payload reuses SubscriptionIdRequest to echo the removed identifier back
            // to the caller.
            return RequestResult.Success(new SubscriptionIdRequest { SubscriptionId = request.SubscriptionId });
        }
    }
}
