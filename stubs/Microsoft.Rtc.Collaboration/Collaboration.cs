// Stand-in for Microsoft's UCMA (Microsoft.Rtc.Collaboration): its server is the folder named by
// the environment variable UCMA_STANDIN_SERVER, with presence.txt and received.txt in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Rtc.Collaboration.Presence;

namespace Microsoft.Rtc.Collaboration
{
    /// <summary>
    /// The stand-in's server: a folder that must exist, and the availabilities its presence.txt lists.
    /// </summary>
    internal static class StandInServer
    {
        internal static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("UCMA_STANDIN_SERVER");
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    throw new InvalidOperationException("The server can't be reached: UCMA_STANDIN_SERVER names no folder");
                }
                return folder;
            }
        }

        /// <summary>
        /// The availability listed for the address in presence.txt, or null when it is not listed.
        /// </summary>
        internal static PresenceAvailability? FindAvailability(string uri)
        {
            return File.ReadLines(Path.Combine(Folder, "presence.txt"))
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 2 && string.Equals(fields[0], uri, StringComparison.OrdinalIgnoreCase))
                .Select(fields => (PresenceAvailability?)Enum.Parse<PresenceAvailability>(fields[1]))
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Runs the work before Begin returns and keeps its failure for End.
    /// </summary>
    internal sealed class CompletedResult : IAsyncResult
    {
        private Exception failure;

        private CompletedResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; }
        public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }

        /// <summary>
        /// Runs the work and the callback on the calling thread before returning. In UCMA, Begin
        /// methods start the operation and can return before it completes.
        /// </summary>
        internal static IAsyncResult Run(Action work, AsyncCallback callback, object state)
        {
            var result = new CompletedResult(state);
            try
            {
                work();
            }
            catch (Exception ex)
            {
                result.failure = ex;
            }
            callback?.Invoke(result);
            return result;
        }

        internal static void End(IAsyncResult result)
        {
            var failure = ((CompletedResult)result).failure;
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
    }

    public class ClientPlatformSettings
    {
        public ClientPlatformSettings(string applicationName)
        {
        }
    }

    public class CollaborationPlatform
    {
        public CollaborationPlatform(ClientPlatformSettings settings)
        {
        }

        internal bool Started { get; private set; }

        public IAsyncResult BeginStartup(AsyncCallback callback, object state)
        {
            // Startup only checks that UCMA_STANDIN_SERVER names an existing folder, throwing
            // otherwise, whereas UCMA starts a SIP platform.
            return CompletedResult.Run(() => Started = StandInServer.Folder != null, callback, state);
        }

        public void EndStartup(IAsyncResult result)
        {
            CompletedResult.End(result);
        }

        public IAsyncResult BeginShutdown(AsyncCallback callback, object state)
        {
            return CompletedResult.Run(() => Started = false, callback, state);
        }

        public void EndShutdown(IAsyncResult result)
        {
            CompletedResult.End(result);
        }
    }

    public class UserEndpointSettings
    {
        public UserEndpointSettings(string ownerUri, string serverFqdn)
        {
        }

        public NetworkCredential Credential { get; set; }
    }

    public class UserEndpoint
    {
        private readonly CollaborationPlatform platform;

        public UserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
        {
            this.platform = platform;
        }

        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            // Establishing succeeds whenever the platform is started, and the owner URI, server
            // and credential are ignored; UCMA registers the endpoint with the server.
            return CompletedResult.Run(() =>
            {
                if (!platform.Started)
                {
                    throw new InvalidOperationException("The platform is not started");
                }
            }, callback, state);
        }

        public void EndEstablish(IAsyncResult result)
        {
            CompletedResult.End(result);
        }
    }

    public class ConversationSettings
    {
        public string Priority { get; set; }
    }

    public class Conversation
    {
        public Conversation(UserEndpoint endpoint, ConversationSettings settings)
        {
        }
    }

    public class ToastMessage
    {
        public ToastMessage(string message)
        {
            Message = message;
        }

        internal string Message { get; }
    }

    public class InstantMessagingCall
    {
        public InstantMessagingCall(Conversation conversation)
        {
        }

        public event EventHandler<InstantMessagingFlowConfigurationRequestedEventArgs> InstantMessagingFlowConfigurationRequested;

        public string OriginalDestinationUri { get; private set; }

        internal ToastMessage Toast { get; private set; }

        /// <summary>
        /// Reaches only an address that presence.txt lists with an availability other than Offline.
        /// </summary>
        public IAsyncResult BeginEstablish(string destinationUri, ToastMessage toast, object options, AsyncCallback callback, object state)
        {
            OriginalDestinationUri = destinationUri;
            Toast = toast;
            return CompletedResult.Run(() =>
            {
                var flow = new InstantMessagingFlow(this);
                InstantMessagingFlowConfigurationRequested?.Invoke(this, new InstantMessagingFlowConfigurationRequestedEventArgs(flow));
                var availability = StandInServer.FindAvailability(destinationUri);
                if (availability == null || availability == PresenceAvailability.Offline)
                {
                    throw new InvalidOperationException(destinationUri + " can't be reached");
                }
                flow.ChangeState(MediaFlowState.Active);
            }, callback, state);
        }

        public void EndEstablish(IAsyncResult result)
        {
            CompletedResult.End(result);
        }
    }

    public class InstantMessagingFlowConfigurationRequestedEventArgs : EventArgs
    {
        internal InstantMessagingFlowConfigurationRequestedEventArgs(InstantMessagingFlow flow)
        {
            Flow = flow;
        }

        public InstantMessagingFlow Flow { get; }
    }

    public enum MediaFlowState
    {
        Idle,
        Active
    }

    public enum ComposingState
    {
        Idle
    }

    public class MediaFlowStateChangedEventArgs : EventArgs
    {
        internal MediaFlowStateChangedEventArgs(MediaFlowState state)
        {
            State = state;
        }

        public MediaFlowState State { get; }
    }

    public class InstantMessagingFlow
    {
        private MediaFlowState state = MediaFlowState.Idle;

        internal InstantMessagingFlow(InstantMessagingCall call)
        {
            Call = call;
        }

        public event EventHandler<MediaFlowStateChangedEventArgs> StateChanged;

        public InstantMessagingCall Call { get; }

        public ComposingState LocalComposingState { get; set; }

        internal void ChangeState(MediaFlowState newState)
        {
            state = newState;
            StateChanged?.Invoke(this, new MediaFlowStateChangedEventArgs(newState));
        }

        /// <summary>
        /// Delivers the message by appending "address, toast, message" as one tab-separated line
        /// to received.txt.
        /// </summary>
        public IAsyncResult BeginSendInstantMessage(string message, AsyncCallback callback, object state)
        {
            return CompletedResult.Run(() =>
            {
                if (this.state != MediaFlowState.Active)
                {
                    throw new InvalidOperationException("The flow is not active");
                }
                // Delivery is a line appended to received.txt rather than a message sent over a
                // SIP session as in UCMA.
                File.AppendAllText(Path.Combine(StandInServer.Folder, "received.txt"),
                    Call.OriginalDestinationUri + "\t" + Call.Toast?.Message + "\t" + message + "\n");
            }, callback, state);
        }

        public void EndSendInstantMessage(IAsyncResult result)
        {
            CompletedResult.End(result);
        }
    }
}
