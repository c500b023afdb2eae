/*
 * Contract the program uses to start and stop messaging, subscribe to addresses' presence and send
 * one message.
 */
using System.Collections.Generic;

namespace DALRALIA.Tools.IMSender.Core.Services
{
    public interface IMessageService
    {
        void Start();

        void Stop();

        void SubscribeToPresence(List<string> sipAddresses);

        void Send(string sipAddress, string message, string toastMessage);
    }
}
