/*
 * Signs a user in to a UCMA endpoint, checks the presence of a set of SIP addresses and sends
 * instant messages to them. Start creates the endpoint and a presence view that
 * SubscribeToPresence and Send depend on, so Start must run first. Each presence notification
 * either queues the address through an EnqueueEvent or reports why it was skipped through an
 * UpdateMemberStatusEvent. After that first answer the address is unsubscribed. Send opens an IM
 * call with a toast and posts the text once the media flow becomes active, reporting the outcome
 * through the same status event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Castle.Core.Logging;
using System.Net;
using DALRALIA.Tools.IMSender.Core.Events;
using DALRALIA.Tools.IMSender.Models;
using System.Net.NetworkInformation;

namespace DALRALIA.Tools.IMSender.Core.Services
{
    [AutoLoad]
    public class MessageService : IMessageService
    {
        /// <summary>
        /// Created in Start and shared by Send, the presence view and Stop; null until Start
        /// succeeds.
        /// </summary>
        private UserEndpoint userEndpoint;
        private RemotePresenceView remotePresenceView;
        private AutoResetEvent sampleCompletedEvent = new AutoResetEvent(false);
        private MessageHelper helper;

        /// <summary>
        /// Assigned from outside after construction; Start logs through it at once, so it must be
        /// set before Start is called.
        /// </summary>
        public ILogger Logger
        {
            get;
            set;
        }

        public IEventDispatcher EventDispatcher
        {
            get;
            set;
        }

        public MessageService() {}

        /// <summary>
        /// Sets up the UCMA core and creates the endpoint that will be used for sending and receiving messages.
        /// </summary>
        public void Start()
        {
            // Failures are logged and rethrown, so the caller learns that signing in failed.
            try
            {
                Logger.Debug("Start MessageService");
                helper = new MessageHelper(Logger);
                // Server, user URI and credentials all come from application settings; the helper
                // returns an endpoint that is already established.
                userEndpoint = helper.CreateEstablishedUserEndpoint(Properties.Settings.Default.Server, GetCredentials(), Properties.Settings.Default.UserUri);
                remotePresenceView = new RemotePresenceView(userEndpoint);
                // The handler is attached before any subscription exists, so no notification is
                // missed once SubscribeToPresence runs.
                remotePresenceView.PresenceNotificationReceived += RemotePresence_PresenceNotificationReceived;
            }
            catch (Exception ex)
            {
                Logger.Error("Start: " + GetFullException(ex), ex);
                throw;
            }
        }

        /// <summary>
        /// Stop the UCMA core platform.
        /// </summary>
        /// <remarks>
        /// Platform cleanup can be omitted, but is performed here to be consistent with UCMA samples.
        /// </remarks>
        public void Stop()
        {
            // Uses the helper created in Start.
            helper.ShutdownPlatform();
        }

        public void SubscribeToPresence(List<string> sipAddresses)
        {
            var targets = new List<RemotePresentitySubscriptionTarget>();
            foreach (var sip in sipAddresses)
            {
                targets.Add(new RemotePresentitySubscriptionTarget(sip));                
            }
            // An empty list, or one whose entries all yield no target, starts no subscription.
            if (targets.Count > 0)
            {
                remotePresenceView.StartSubscribingToPresentities(targets);
            }
        }

        private void RemotePresence_PresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e)
        {
            try
            {
                List<string> unSubscribeList = new List<string>();
                foreach (var notification in e.Notifications)
                {
                    // Notifications with no aggregated state are ignored and stay subscribed, so
                    // the address waits for a later notification.
                    if (notification.AggregatedPresenceState != null)
                    {
                        // Any address with a known state is unsubscribed after this one reading,
                        // making each presence check one-shot.
                        unSubscribeList.Add(notification.PresentityUri);
                        // Every state other than Offline, DoNotDisturb and None counts as
                        // reachable, so states such as Busy or Away still queue a message.
                        if ((notification.AggregatedPresenceState.Availability != PresenceAvailability.Offline) &&
                            (notification.AggregatedPresenceState.Availability != PresenceAvailability.DoNotDisturb) &&
                            (notification.AggregatedPresenceState.Availability != PresenceAvailability.None))
                        {
                            var queueEvent = new EnqueueEvent();
                            queueEvent.SIPAddress = notification.PresentityUri;
                            EventDispatcher.DispatchEvent(queueEvent);                            
                        }
                        else
                        {
                            var updateEvent = new UpdateMemberStatusEvent();
                            updateEvent.SIP = notification.PresentityUri;
                            switch (notification.AggregatedPresenceState.Availability)
                            {
                                case PresenceAvailability.DoNotDisturb:
                                    updateEvent.Status = "User set to do not disturb";
                                    break;
                                case PresenceAvailability.Offline:
                                    updateEvent.Status = "User offline";
                                    break;
                                default:
                                    updateEvent.Status = "Could not determine user presence";
                                    break;
                            }
                            EventDispatcher.DispatchEvent(updateEvent);
                                
                            Logger.Debug("Not queuing message to " + notification.PresentityUri + ". Presence is " + notification.AggregatedPresenceState.Availability.ToString());
                        }
                    }
                }
                // Unsubscribing happens once for the whole batch, after every notification has
                // been handled.
                if (unSubscribeList.Count > 0)
                {
                    remotePresenceView.StartUnsubscribingToPresentities(unSubscribeList);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here, because this runs as an event handler and
                // nothing is set up to catch a rethrow.
                Logger.Error("PresenceNotificationReceived: " + GetFullException(ex), ex);
            }
        }

        public void Send(string sipAddress, string message, string toastMessage)
        {
            try
            {
                // An address given without a scheme, such as "user@host", becomes "sip:user@host".
                if (!sipAddress.StartsWith("sip:"))
                {
                    sipAddress = "sip:" + sipAddress;
                }
                ConversationSettings conversationSettings = new ConversationSettings();
                conversationSettings.Priority = "Normal";
                Conversation conversation = new Conversation(userEndpoint, conversationSettings);

                //Create the call by using the conversation as a parameter
                InstantMessagingCall imCall = new InstantMessagingCall(conversation);

                //Attach Flow Connfiguration handler with delegate for the message
                imCall.InstantMessagingFlowConfigurationRequested += 
                    new FlowConfigurationRequested(Logger, EventDispatcher, message).InstantMessagingCall_FlowConfigurationRequested;

                //Establish the call with toast
                IAsyncResult asyncResult = imCall.BeginEstablish(sipAddress, new ToastMessage(toastMessage), null, null, imCall);
                // Blocks until the call is established; a refused or failed call throws into the
                // catch below.
                imCall.EndEstablish(asyncResult);
                // This status follows establishment, while the text itself is sent later when the
                // flow turns active; a failure there dispatches a second status from
                // SendMessageCompleted.
                var statusEvent = new UpdateMemberStatusEvent();
                statusEvent.SIP = sipAddress;
                statusEvent.Status = "Message Sent";
                EventDispatcher.DispatchEvent(statusEvent);
            }
            catch (Exception ex)
            {
                Logger.Error("SendMessage: " + GetFullException(ex), ex);
                // The error text becomes the member's status, so the failure reaches listeners
                // instead of propagating to the caller.
                var updateEvent = new UpdateMemberStatusEvent();
                updateEvent.SIP = sipAddress;
                updateEvent.Status = ex.Message;
                EventDispatcher.DispatchEvent(updateEvent);
            }
        }

        private NetworkCredential GetCredentials()
        {
            var credentials = new NetworkCredential(Properties.Settings.Default.Username, Properties.Settings.Default.Password);
            // The domain is the DNS domain of the local machine, not a setting.
            credentials.Domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            return credentials;
        }

        private string GetHtmlReply(string message)
        {
            // Wraps the text in a span with a fixed font; the text is inserted as is, without
            // escaping.
            return ("<span style='font-family:Arial;font-size:13px;'>" + message + "</span>");
        }

        private string GetPlainTextReply(string message)
        {
            // Undoes a fixed set of markup: "a<br>b" becomes "a", a newline and "b", and "&#45;"
            // becomes "-". Only the two exact span openings listed are removed.
            message = message.Replace("<br>", Environment.NewLine);
            message = message.Replace("&#45;", "-");
            message = message.Replace("<span style='color:blue'>", "");
            message = message.Replace("<span style='color:green;'>", "");
            message = message.Replace("</span>", "");
            return message;
        }

        private string GetFullException(Exception ex)
        {
            // Joins the messages of the whole inner-exception chain, one per line, e.g. an outer
            // error wrapping one inner error yields "outer\ninner\n".
            var message = ex.Message + Environment.NewLine;
            var inner = ex.InnerException;
            while (inner != null)
            {
                message += inner.Message + Environment.NewLine;
                inner = inner.InnerException;
            }
            return message;
        }

        /// <summary>
        /// One instance per Send call, so each call's flow sends the message captured for that
        /// call.
        /// </summary>
        private class FlowConfigurationRequested
        {
            ILogger logger;
            string message;
            IEventDispatcher eventDispatcher;

            public FlowConfigurationRequested(ILogger logger, IEventDispatcher eventDispatcher, string message)
            {
                this.logger = logger;
                this.message = message;
                this.eventDispatcher = eventDispatcher;
            }

            /// <summary>
            /// 1. Event handler for InstantMessagingFlowConfigurationRequested.
            /// 2. Subscribe to MediaFlow.StateChanged, find new state and act accordingly.
            /// </summary>            
            public void InstantMessagingCall_FlowConfigurationRequested(object sender, InstantMessagingFlowConfigurationRequestedEventArgs e)
            {
                // The flow is not ready yet at this point, so sending is deferred to the state
                // change.
                e.Flow.StateChanged += new EventHandler<MediaFlowStateChangedEventArgs>(InstantMessagingFlow_StateChanged);
            }

            private void InstantMessagingFlow_StateChanged(object sender, MediaFlowStateChangedEventArgs e)
            {
                InstantMessagingFlow imFlow = (InstantMessagingFlow)sender;

                // Only the transition to Active sends; any other state change is ignored.
                if (e.State == MediaFlowState.Active)
                {
                    imFlow.BeginSendInstantMessage(message, 
                                new AsyncCallback(SendMessageCompleted), imFlow);
                }
            }

            private void SendMessageCompleted(IAsyncResult result)
            {
                // The flow comes back through AsyncState, as passed to BeginSendInstantMessage.
                InstantMessagingFlow imFlow = result.AsyncState as InstantMessagingFlow;
                try
                {
                    imFlow.EndSendInstantMessage(result);
                }
                catch (Exception ex)
                {
                    logger.Error("SendMessageCompleted: " + ex.Message, ex);
                    var updateEvent = new UpdateMemberStatusEvent();
                    // The status is keyed by the call's original destination, which is the
                    // "sip:"-prefixed address Send used.
                    updateEvent.SIP = imFlow.Call.OriginalDestinationUri;
                    updateEvent.Status = ex.Message;
                    eventDispatcher.DispatchEvent(updateEvent);
                }
                finally
                {
                    // Runs whether or not the send failed, clearing the local composing indicator.
                    imFlow.LocalComposingState = ComposingState.Idle;
                }
            }
        }
    }
}
