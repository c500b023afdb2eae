/*
 * Checks MainFormModel's selection, status updates and observer notifications against three
 * members, of which a and c are checked. CountingObserver counts notifications and, once given its
 * subscription, disposes it on the first one.
 */
using System;
using System.Collections.Generic;
using DALRALIA.Tools.IMSender.Models;
using Xunit;

namespace DALRALIA.Tools.IMSender.Tests
{
    public class ModelTests
    {
        private class CountingObserver : IObserver<MainFormModel>
        {
            public int Count;
            public IDisposable Subscription;
            public void OnNext(MainFormModel value) { Count++; Subscription?.Dispose(); }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        private MainFormModel model = new MainFormModel
        {
            Members = new List<Member>
            {
                new Member { SIPAddress = "sip:a@example.test", Checked = true },
                new Member { SIPAddress = "sip:b@example.test" },
                new Member { SIPAddress = "sip:c@example.test", Checked = true }
            }
        };

        [Fact]
        public void UpdateMemberStatusNotifiesOnlyForAKnownAddress()
        {
            var observer = new CountingObserver();
            model.Subscribe(observer);

            model.UpdateMemberStatus("sip:a@example.test", "Message Sent");
            Assert.Equal("Message Sent", model.Members[0].Status);
            Assert.Equal(1, observer.Count);

            // No member has this address, so the count is expected to stay at 1.
            model.UpdateMemberStatus("sip:z@example.test", "Message Sent");
            Assert.Equal(1, observer.Count);
        }

        [Fact]
        public void SelectedMembersAreTheCheckedOnes()
        {
            // MemberCount is expected to count only the checked members: 2 of 3.
            Assert.Equal(new[] { "sip:a@example.test", "sip:c@example.test" }, model.GetSelectedMembersSips());
            Assert.Equal(2, model.MemberCount);
        }

        [Fact]
        public void ObserverSubscribedTwiceIsNotifiedOnceUntilDisposed()
        {
            var observer = new CountingObserver();
            model.Subscribe(observer);
            // A second subscription of the same observer is expected to add no second
            // notification, and disposing its handle removes the observer altogether.
            var handle = model.Subscribe(observer);

            model.Status = "Started";
            Assert.Equal(1, observer.Count);

            handle.Dispose();
            model.Status = "Stopped";
            Assert.Equal(1, observer.Count);
        }

        [Fact]
        public void ObserverThatUnsubscribesWhileNotifiedLeavesTheOthersNotified()
        {
            var leaving = new CountingObserver();
            var staying = new CountingObserver();
            leaving.Subscription = model.Subscribe(leaving);
            model.Subscribe(staying);

            // leaving disposes its subscription inside its first OnNext. staying must still be
            // notified both times, so a removal during notification must not skip the others.
            model.Status = "Started";
            model.Status = "Stopped";
            Assert.Equal(1, leaving.Count);
            Assert.Equal(2, staying.Count);
        }
    }
}
