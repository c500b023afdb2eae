namespace DALRALIA.Tools.IMSender.Core.Events
{
    /// <summary>
    /// Asks for the message to be sent to an address whose presence allows it.
    /// </summary>
    public class EnqueueEvent
    {
        public string SIPAddress { get; set; }
    }

    public class UpdateMemberStatusEvent
    {
        public string SIP { get; set; }
        public string Status { get; set; }
    }
}
