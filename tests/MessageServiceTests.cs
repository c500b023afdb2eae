/*
 * Runs MessageService against a fresh temporary server folder whose presence.txt lists five
 * addresses. The dispatched events are recorded in two lists and the log in a memory stream. The
 * tests check which addresses are queued, which statuses are reported, what reaches received.txt
 * and what Program prints. Dispose clears the variable and deletes the folder, since xUnit builds
 * a new instance per test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Castle.Core.Logging;
using DALRALIA.Tools.IMSender.Core.Events;
using DALRALIA.Tools.IMSender.Core.Services;
using Xunit;

namespace DALRALIA.Tools.IMSender.Tests
{
    /// <summary>
    /// Every test that sets the process-wide UCMA_STANDIN_SERVER lives in this class, so none runs
    /// in parallel with another.
    /// </summary>
    public class MessageServiceTests : IDisposable
    {
        private string server = Directory.CreateTempSubdirectory().FullName;
        private List<string> enqueued = new List<string>();
        private List<string> statuses = new List<string>();
        private MemoryStream log = new MemoryStream();
        private MessageService service;

        public MessageServiceTests()
        {
            File.WriteAllLines(Path.Combine(server, "presence.txt"), new[]
            {
                "sip:on@example.test Online",
                "sip:away@example.test Away",
                "sip:busy@example.test Busy",
                "sip:dnd@example.test DoNotDisturb",
                "sip:off@example.test Offline"
            });
            // Set before any Start, so the stub finds its server; the unreachable-server test
            // clears it again.
            Environment.SetEnvironmentVariable("UCMA_STANDIN_SERVER", server);
            var dispatcher = new EventDispatcher();
            dispatcher.AddListener<EnqueueEvent>(e => enqueued.Add(e.SIPAddress));
            dispatcher.AddListener<UpdateMemberStatusEvent>(e => statuses.Add(e.SIP + ": " + e.Status));
            // The dispatcher holds only the two recording listeners, so an EnqueueEvent here sends
            // nothing.
            service = new MessageService { Logger = new StreamLogger("test", log), EventDispatcher = dispatcher };
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("UCMA_STANDIN_SERVER", null);
            Directory.Delete(server, true);
        }

        private string Received()
        {
            var path = Path.Combine(server, "received.txt");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void PresenceQueuesAvailableAddressesAndReportsTheOthers()
        {
            service.Start();
            service.SubscribeToPresence(new List<string>
            {
                "sip:on@example.test", "sip:away@example.test", "sip:dnd@example.test", "sip:off@example.test", "sip:who@example.test"
            });

            // Online and Away are queued. DoNotDisturb, Offline and the unlisted address, which
            // the stub notifies as None, are reported instead, in subscription order.
            Assert.Equal(new[] { "sip:on@example.test", "sip:away@example.test" }, enqueued);
            Assert.Equal(new[]
            {
                "sip:dnd@example.test: User set to do not disturb",
                "sip:off@example.test: User offline",
                "sip:who@example.test: Could not determine user presence"
            }, statuses);
        }

        [Fact]
        public void SendDeliversToAReachableAddressAndReportsAnUnreachableOne()
        {
            service.Start();
            // The address lacks the sip: prefix, yet the test expects it reported and written with
            // the prefix.
            service.Send("on@example.test", "Hello", "Toast");
            Assert.Equal(new[] { "sip:on@example.test: Message Sent" }, statuses);
            Assert.Equal("sip:on@example.test\tToast\tHello\n", Received());

            service.Send("sip:off@example.test", "Hello", "Toast");
            // The address is listed Offline, so the stub's BeginEstablish throws, and its message
            // is expected as the status; received.txt keeps only the first line.
            Assert.Equal("sip:off@example.test: sip:off@example.test can't be reached", statuses[1]);
            Assert.Equal("sip:on@example.test\tToast\tHello\n", Received());
        }

        [Fact]
        public void StartLogsAndThrowsWhenTheServerCannotBeReached()
        {
            // With the variable cleared, the stub's Folder getter throws during startup, and Start
            // is expected to log that at Error level and rethrow.
            Environment.SetEnvironmentVariable("UCMA_STANDIN_SERVER", null);
            Assert.Throws<InvalidOperationException>(() => service.Start());

            var logged = System.Text.Encoding.UTF8.GetString(log.ToArray());
            Assert.Contains("[Error] 'test' Start: ", logged);
        }

        [Fact]
        public void ProgramSendsTheMessageToEachReachableRecipientAndPrintsEveryStatus()
        {
            var stdout = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Program builds its own container and dispatcher, so here enqueued addresses are
                // really sent. Busy is messaged, while Offline and the unlisted address only get
                // statuses, printed in argument order.
                Assert.Equal(0, Program.Main(new[]
                {
                    "Lunch", "sip:on@example.test", "sip:busy@example.test", "sip:off@example.test", "sip:who@example.test"
                }));
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.Equal("sip:on@example.test\tLunch\tLunch\nsip:busy@example.test\tLunch\tLunch\n", Received());
            Assert.Equal(new[]
            {
                "sip:on@example.test: Message Sent",
                "sip:busy@example.test: Message Sent",
                "sip:off@example.test: User offline",
                "sip:who@example.test: Could not determine user presence"
            }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
