// Stand-in for Microsoft's UCMA (Microsoft.Rtc.Collaboration.Presence): presence comes from
// presence.txt in the folder named by the environment variable UCMA_STANDIN_SERVER.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Rtc.Collaboration.Presence
{
    public enum PresenceAvailability
    {
        None,
        Online,
        IdleOnline,
        Busy,
        IdleBusy,
        DoNotDisturb,
        BeRightBack,
        Away,
        Offline
    }

    public class RemotePresentitySubscriptionTarget
    {
        public RemotePresentitySubscriptionTarget(string presentityUri)
        {
            PresentityUri = presentityUri;
        }

        internal string PresentityUri { get; }
    }

    public class AggregatedPresenceState
    {
        internal AggregatedPresenceState(PresenceAvailability availability)
        {
            Availability = availability;
        }

        public PresenceAvailability Availability { get; }
    }

    public class RemotePresentityNotification
    {
        internal RemotePresentityNotification(string presentityUri, AggregatedPresenceState state)
        {
            PresentityUri = presentityUri;
            AggregatedPresenceState = state;
        }

        public string PresentityUri { get; }

        public AggregatedPresenceState AggregatedPresenceState { get; }
    }

    public class RemotePresentitiesNotificationEventArgs : EventArgs
    {
        internal RemotePresentitiesNotificationEventArgs(List<RemotePresentityNotification> notifications)
        {
            Notifications = notifications;
        }

        public IEnumerable<RemotePresentityNotification> Notifications { get; }
    }

    public class RemotePresenceView
    {
        private readonly HashSet<string> subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public RemotePresenceView(UserEndpoint endpoint)
        {
        }

        public event EventHandler<RemotePresentitiesNotificationEventArgs> PresenceNotificationReceived;

        /// <summary>
        /// Notifies each target's availability from presence.txt, None for an address it does not list.
        /// </summary>
        public void StartSubscribingToPresentities(IEnumerable<RemotePresentitySubscriptionTarget> targets)
        {
            // Notifications are raised once, synchronously, before this returns, and an already
            // subscribed address gets none. In UCMA they arrive later and again on each presence
            // change.
            var notifications = targets
                .Where(target => subscribed.Add(target.PresentityUri))
                .Select(target => new RemotePresentityNotification(target.PresentityUri,
                    new AggregatedPresenceState(StandInServer.FindAvailability(target.PresentityUri) ?? PresenceAvailability.None)))
                .ToList();
            PresenceNotificationReceived?.Invoke(this, new RemotePresentitiesNotificationEventArgs(notifications));
        }

        public void StartUnsubscribingToPresentities(IEnumerable<string> presentityUris)
        {
            subscribed.ExceptWith(presentityUris);
        }
    }
}
