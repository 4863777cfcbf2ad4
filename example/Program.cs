/*
 * Runs the data processing module outside its host from the command line. Main takes an experiment
 * folder, one or more raw file names and an optional --exhaust type as the last two arguments. It
 * builds an Autofac container holding the module and a Host that acts as the host service, then
 * makes one Injection per raw file. Without --exhaust, RunExperiment drives the shared action
 * queue as an experiment would: it raises start and acquisition events and holds each acquisition
 * until the previous injection's processing completes. With --exhaust, each injection is processed
 * directly by a separately resolved manager, and whether its reduction is exhausted is printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Autofac;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;

namespace Brimerel.Xcalibur.Service.Module.DataProcess.Example
{
    /// <summary>
    /// Does the host service's part for the module: registers it with the host's services, raises
    /// the experiment events and prints what the workflow run controller is given.
    /// </summary>
    public class Host : IExperimentRunMonitor, IGlobalLogger, IWorkflowRunController
    {
        /// <summary>
        /// Both the status reports and RunExperiment publish here, and the module observes it as
        /// ExperimentEvents. The status events are what release the queue's dependency waits.
        /// </summary>
        private readonly Subject<ExperimentEventArgsBase> _events = new Subject<ExperimentEventArgsBase>();
        /// <summary>
        /// Maps each injection id to its raw file name for console output. It is filled in Main
        /// before any job is queued; looking up any other id throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Guid, string> _names = new Dictionary<Guid, string>();
        /// <summary>
        /// Only warnings and worse reach the console. Main also registers this same factory in the
        /// container.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory =
            LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Warning));

        public IObservable<ExperimentEventArgsBase> ExperimentEvents => _events;

        public ILogger GetLogger()
        {
            return _loggerFactory.CreateLogger("DataProcess");
        }

        public void UpdateInjectionStatus(Guid injectionId, InjectionStatus status, bool isPostAction)
        {
            Console.WriteLine($"{_names[injectionId]}: {status}");
            // The host's run monitor reports each status change as an experiment event.
            _events.OnNext(new InjectionStatusChangedEventArgs { InjectionId = injectionId, Status = status });
        }

        public void ErrorPostProcessing(Guid injectionId, WorkflowTiming timing, string title, string message)
        {
            Console.WriteLine($"{_names[injectionId]}: {timing} {title}: {message.Trim()}");
        }

        public static int Main(string[] args)
        {
            var exhaustIndex = Array.IndexOf(args, "--exhaust");
            // The type counts only when --exhaust is second to last, so its value is the last
            // argument.
            var exhaustType = exhaustIndex >= 0 && exhaustIndex == args.Length - 2 ? args[exhaustIndex + 1] : null;
            // Skips the folder and takes everything before --exhaust. For EXP a.raw b.raw
            // --exhaust ByFragment, exhaustIndex is 3 and Take(2) yields a.raw and b.raw. With
            // only --exhaust X, Take(-1) yields nothing.
            var rawFiles = args.Skip(1).Take(exhaustType == null ? args.Length - 1 : exhaustIndex - 1).ToList();
            // Also rejects --exhaust placed anywhere but second to last, which would otherwise be
            // read as a raw file name.
            if (rawFiles.Count == 0 || (exhaustIndex >= 0 && exhaustType == null))
            {
                Console.Error.WriteLine("usage: EXPERIMENT_FOLDER RAW_FILE... [--exhaust ByFragment|ByInclusion]");
                return 2;
            }

            var host = new Host();
            var builder = new ContainerBuilder();
            builder.RegisterModule<Module>();
            // The host is not registered as IWorkflowRunController; each ActionJob carries it
            // instead.
            builder.RegisterInstance(host).As<IExperimentRunMonitor>().As<IGlobalLogger>();
            builder.RegisterInstance(host._loggerFactory);

            var folder = Path.GetFullPath(args[0]);
            // Mass list names derive from the raw file name, so a.raw gives a.xml and a_next.xml.
            var injections = rawFiles.Select(rawFile => new Injection
            {
                Id = Guid.NewGuid(), InjectionName = rawFile, Type = "Sample", ExperimentName = Path.GetFileName(folder),
                ExperimentPath = folder, RawFileNameWithExtension = rawFile, IsPostActionSynchronous = true,
                MassListName = Path.GetFileNameWithoutExtension(rawFile) + ".xml",
                MassListNextName = Path.GetFileNameWithoutExtension(rawFile) + "_next.xml"
            }).ToList();
            injections.ForEach(injection => host._names[injection.Id] = injection.InjectionName);

            using (var container = builder.Build())
            {
                if (exhaustType == null)
                {
                    host.RunExperiment(container.Resolve<IActionQueueManager>(), injections);
                }
                else
                {
                    foreach (var injection in injections)
                    {
                        // Resolved per injection; each resolve yields a separate manager.
                        var manager = container.Resolve<IDataProcessManager>();
                        try
                        {
                            // No workflow context is passed. The run is synchronous here, so
                            // DoProcess throws the engine's error, which is printed instead of
                            // ending the loop.
                            manager.DoProcess(injection, null, exhaustType);
                            Console.WriteLine($"{injection.InjectionName}: {exhaustType} reduction exhausted: {manager.IsExhausted(injection, exhaustType)}");
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine($"{injection.InjectionName}: {exhaustType} reduction failed: {exception.Message.Trim()}");
                        }
                    }
                }
            }

            // Failed runs still exit with 0; only a usage error returns 2.
            return 0;
        }

        /// <summary>
        /// Acquires the injections one after another, each after the one before it is processed,
        /// and queues the processing of each.
        /// </summary>
        private void RunExperiment(IActionQueueManager queue, List<Injection> injections)
        {
            // ExperimentStart empties the queue and stops a running engine, so it is raised before
            // the first job is queued.
            _events.OnNext(new ExperimentStartEventArgs());
            ActionJob previous = null;
            for (var index = 0; index < injections.Count; index++)
            {
                var injection = injections[index];
                if (previous != null)
                {
                    try
                    {
                        // Blocks until the previous injection reaches PostAcquisitionCompleted, so
                        // injections are acquired strictly one after another. It throws once that
                        // job's failure has stopped the queue.
                        queue.WaitPreActionDependency(new List<Guid> { previous.Injection.Id }, new CancellationTokenSource());
                    }
                    catch (Exception exception)
                    {
                        // The queue is cleared once the failed job is done; resume after that.
                        Console.WriteLine($"{previous.Injection.InjectionName}: processing failed ({exception.Message}), resuming");
                        previous.DoneSemaphore.Wait();
                        queue.ResumeExperiment();
                    }
                }

                _events.OnNext(new InjectionAcquireStartEventArgs { Index = index, InjectionId = injection.Id });
                // DoneSemaphore starts at zero and is released when the job ends; the catch block
                // above waits on it.
                previous = new ActionJob { Injection = injection, WorkflowRunController = this, DoneSemaphore = new SemaphoreSlim(0) };
                // The job is queued before its acquisition-end event, because that event is what
                // lets the queue start it.
                queue.QueueActionJob(previous);
                _events.OnNext(new InjectionAcquireEndEventArgs { Index = index, InjectionId = injection.Id });
            }

            var allDone = new SemaphoreSlim(0);
            // Released at once if nothing is queued, otherwise when the queue drains or the
            // experiment is aborted.
            queue.WaitAllQueuedProcessingDone(allDone);
            allDone.Wait();
            Console.WriteLine("All queued processing done");
        }
    }
}
