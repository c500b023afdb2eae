/*
 * Holds the main form's state: group names, members, status and message. Assigning Groups, Members
 * or Status, or updating a member's status, pushes the whole model to its subscribers. Members
 * with Checked set drive both the SIP address list and the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALRALIA.Tools.IMSender.Models
{
    [AutoLoad]
    public class MainFormModel : Observable<MainFormModel>
    {
        private List<string> groups = new List<string>();
        private List<Member> members = new List<Member>();

        private string status;
        private bool started;

        public string Message { get; set; }

        public MainFormModel()
        {
            ModelName = ModelNameConstants.MAIN_FORM_MODEL;
        }

        /// <summary>
        /// Only assigning a new list notifies observers; adding to or removing from the returned
        /// list does not.
        /// </summary>
        public List<string> Groups { get { return groups; } set { groups = value; Notify(this); } }

        public List<Member> Members { get { return members; } set { members = value; Notify(this); } }

        public string Status { get { return status; } set { status = value; Notify(this); } }

        /// <summary>
        /// Unlike Status, setting Started notifies no one.
        /// </summary>
        public bool Started { get { return started; } set { started = value; } }

        public List<string> GetSelectedMembersSips()
        {
            return Members.Where(m => m.Checked).Select(s => s.SIPAddress).ToList();
        }

        public int MemberCount
        {
            get { return Members.Where(m => m.Checked).Count(); }
        }

        public void UpdateMemberStatus(string sip, string status)
        {
            // If two members share the SIP address, SingleOrDefault throws; an unknown address
            // changes nothing and sends no notification.
            Member member = Members.SingleOrDefault(m => m.SIPAddress == sip);
            if (member != null)
            {
                member.Status = status;
                Notify(this);
            }
        }
    }

    public class Member
    {
        public String Name { get; set; }
        public String SIPAddress { get; set; }
        public bool Checked { get; set; }
        public bool Online { get; set; }
        public String Status { get; set; }
    }
}
