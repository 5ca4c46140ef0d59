/*
 * Exposes the update coordinator through three handler types. The status handler returns the
 * coordinator's Status snapshot, the check handler passes an optional force flag, and one action
 * handler instance per action covers download, cancel and install. Each handler resolves the
 * coordinator through a delegate on every request, and a null coordinator yields UpdateCheckFailed
 * instead of an exception. Check and the actions return whether the coordinator accepted the call,
 * together with its Stage read right after.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Service.Updates;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Hands every update request to the coordinator once, then answers immediately.
    /// </summary>
    /// <remarks>
    /// The download and the checks can run for minutes, so handling them inline would
    /// hold the pipe loop for the whole transfer. Kicking them off and reporting what
    /// was accepted keeps the loop free; the client polls update.status to follow the
    /// result.
    /// </remarks>
    public sealed class UpdateStatusHandler : IRequestHandler
    {
        /// <summary>
        /// A delegate rather than an instance, so a coordinator that is absent for this run is seen
        /// as null on every call.
        /// </summary>
        private readonly Func<UpdateCoordinator> _updates;

        public UpdateStatusHandler(Func<UpdateCoordinator> updates)
        {
            if (updates == null) throw new ArgumentNullException("updates");
            _updates = updates;
        }

        public string Method { get { return "update.status"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            UpdateCoordinator coordinator = _updates();
            if (coordinator == null)
            {
                return RequestResult.Failure(ErrorCode.UpdateCheckFailed, "This service run has no update subsystem.");
            }
            return RequestResult.Success(coordinator.Status());
        }
    }

    public sealed class UpdateCheckHandler : IRequestHandler
    {
        private readonly Func<UpdateCoordinator> _updates;

        public UpdateCheckHandler(Func<UpdateCoordinator> updates)
        {
            if (updates == null) throw new ArgumentNullException("updates");
            _updates = updates;
        }

        public string Method { get { return "update.check"; } }

        public bool IsExpensive { get { return true; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            UpdateCoordinator coordinator = _updates();
            if (coordinator == null)
            {
                return RequestResult.Failure(ErrorCode.UpdateCheckFailed, "This service run has no update subsystem.");
            }
            UpdateCheckRequest request = IpcJson.TryDeserialize<UpdateCheckRequest>(payloadJson);
            // A missing or unreadable payload deserializes to null and counts as a non-forced
            // check, so an empty request is still passed to Check with force false.
            bool force = request != null && request.Force;
            // A false from Check still produces a Success result. The client tells refusal apart
            // by the Accepted field, not by an error.
            bool accepted = coordinator.Check(force);
            return RequestResult.Success(new UpdateAcceptedPayload
            {
                Accepted = accepted,
                Stage = coordinator.Stage
            });
        }
    }

    public sealed class UpdateActionHandler : IRequestHandler
    {
        private readonly Func<UpdateCoordinator> _updates;
        /// <summary>
        /// The action chosen at construction fixes both the method name and the coordinator call
        /// Handle makes, so one class serves three registrations.
        /// </summary>
        private readonly UpdateAction _action;

        public UpdateActionHandler(Func<UpdateCoordinator> updates, UpdateAction action)
        {
            if (updates == null) throw new ArgumentNullException("updates");
            _updates = updates;
            _action = action;
        }

        public enum UpdateAction { Download, Cancel, Install }

        public string Method
        {
            get
            {
                // Any value other than Download or Cancel maps to update.install, matching the
                // default branch in Handle. The two switches must change together, or a name would
                // route to the wrong call.
                switch (_action)
                {
                    case UpdateAction.Download: return "update.download";
                    case UpdateAction.Cancel: return "update.cancel";
                    default: return "update.install";
                }
            }
        }

        /// <summary>Cancelling must still get through while a download holds the budget.</summary>
        public bool IsExpensive { get { return _action != UpdateAction.Cancel; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            UpdateCoordinator coordinator = _updates();
            if (coordinator == null)
            {
                return RequestResult.Failure(ErrorCode.UpdateCheckFailed, "This service run has no update subsystem.");
            }
            bool accepted;
            switch (_action)
            {
                case UpdateAction.Download:
                    accepted = coordinator.Download();
                    break;
                case UpdateAction.Cancel:
                    accepted = coordinator.Cancel();
                    break;
                default:
                    accepted = coordinator.Install();
                    break;
            }
            // Stage is read after the call returns, so it reflects whatever stage the coordinator
            // reports once the call has been made.
            return RequestResult.Success(new UpdateAcceptedPayload
            {
                Accepted = accepted,
                Stage = coordinator.Stage
            });
        }
    }
}
