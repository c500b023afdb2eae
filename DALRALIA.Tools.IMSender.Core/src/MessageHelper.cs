/*
 * Starts a UCMA client platform and signs a user endpoint in on it, blocking on each Begin/End
 * pair. The platform is kept in a field so that ShutdownPlatform can end it, so
 * CreateEstablishedUserEndpoint has to run first.
 */
using System.Net;
using Castle.Core.Logging;
using Microsoft.Rtc.Collaboration;

namespace DALRALIA.Tools.IMSender.Core.Services
{
    public class MessageHelper
    {
        private ILogger logger;
        private CollaborationPlatform platform;

        public MessageHelper(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Starts a client platform and signs userUri in on server; a failure of either step throws.
        /// </summary>
        public UserEndpoint CreateEstablishedUserEndpoint(string server, NetworkCredential credential, string userUri)
        {
            platform = new CollaborationPlatform(new ClientPlatformSettings("DALRALIA.Tools.IMSender"));
            logger.Debug("Starting the platform");
            // Passing the Begin result straight to End blocks until startup finishes.
            platform.EndStartup(platform.BeginStartup(null, null));

            var settings = new UserEndpointSettings(userUri, server);
            settings.Credential = credential;
            var endpoint = new UserEndpoint(platform, settings);
            logger.Debug("Establishing the endpoint for " + userUri + " on " + server);
            endpoint.EndEstablish(endpoint.BeginEstablish(null, null));
            logger.Debug("Endpoint established");
            return endpoint;
        }

        public void ShutdownPlatform()
        {
            logger.Debug("Shutting the platform down");
            // Each CreateEstablishedUserEndpoint call replaces the platform field, so only the
            // last platform created is shut down. Before any such call the field is null and this
            // throws NullReferenceException.
            platform.EndShutdown(platform.BeginShutdown(null, null));
        }
    }
}
