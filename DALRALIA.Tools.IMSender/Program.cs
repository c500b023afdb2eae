/*
 * Command-line sender that registers the AutoLoad-marked classes of the service and model
 * assemblies in a Windsor container and fills the model from the arguments. It wires EnqueueEvent
 * to sending the message and UpdateMemberStatusEvent to recording a member's status. It then
 * starts the service, subscribes to the recipients' presence, waits for every status or 30
 * seconds, prints each status and stops.
 */
using System;
using System.Linq;
using System.Threading;
using Castle.Core.Logging;
using Castle.Facilities.Logging;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using DALRALIA.Tools.IMSender.Core.Events;
using DALRALIA.Tools.IMSender.Core.Services;
using DALRALIA.Tools.IMSender.Models;

namespace DALRALIA.Tools.IMSender
{
    /// <summary>
    /// Sends one message to the given recipients and prints each recipient's status.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The message plus at least one address is required; a lone "Hi" prints the usage text
            // and returns 1.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: DALRALIA.Tools.IMSender \"<message>\" <sip address> [<sip address> ...]");
                return 1;
            }

            var container = new WindsorContainer();
            container.AddFacility<LoggingFacility>(f => f.LogUsing<ConsoleFactory>().WithLevel(LoggerLevel.Warn));
            foreach (var assembly in new[] { typeof(MessageService).Assembly, typeof(MainFormModel).Assembly })
            {
                // WithServiceAllInterfaces lets IMessageService and IEventDispatcher resolve to
                // their classes. Under Windsor's default singleton lifestyle, each resolve returns
                // one shared instance.
                container.Register(Classes.FromAssembly(assembly)
                    .Where(type => type.IsDefined(typeof(AutoLoad), false))
                    .WithServiceSelf()
                    .WithServiceAllInterfaces());
            }

            var model = container.Resolve<MainFormModel>();
            var messageService = container.Resolve<IMessageService>();
            var eventDispatcher = container.Resolve<IEventDispatcher>();
            model.Members = args.Skip(1).Select(sip => new Member { SIPAddress = sip, Checked = true }).ToList();
            model.Message = args[0];
            // The message text doubles as the toast text.
            eventDispatcher.AddListener<EnqueueEvent>(e => messageService.Send(e.SIPAddress, model.Message, model.Message));
            eventDispatcher.AddListener<UpdateMemberStatusEvent>(e => model.UpdateMemberStatus(e.SIP, e.Status));

            var observer = new StatusObserver();
            using (model.Subscribe(observer))
            {
                messageService.Start();
                messageService.SubscribeToPresence(model.GetSelectedMembersSips());
                // The result of Wait is ignored. After 30 seconds the statuses print anyway, and a
                // member still without one prints an empty status.
                observer.AllHaveStatus.Wait(TimeSpan.FromSeconds(30));
            }
            foreach (var member in model.Members)
            {
                Console.WriteLine(member.SIPAddress + ": " + member.Status);
            }
            messageService.Stop();
            return 0;
        }

        /// <summary>
        /// Signals once every selected member has a status.
        /// </summary>
        private class StatusObserver : IObserver<MainFormModel>
        {
            public ManualResetEventSlim AllHaveStatus = new ManualResetEventSlim();

            public void OnNext(MainFormModel model)
            {
                // A null Status means not yet reported. With no checked members, All is true and
                // the first notification sets the event.
                if (model.Members.Where(m => m.Checked).All(m => m.Status != null))
                {
                    AllHaveStatus.Set();
                }
            }

            public void OnError(Exception error) { }

            public void OnCompleted() { }
        }
    }
}
