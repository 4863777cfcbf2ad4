/*
 * Gives each test a host for the module: a container holding the module and this object as run
 * monitor and logger, a Subject for experiment events, a record of controller calls, and a
 * temporary folder. RunningEngineTree and IsRunning read process states from /proc, so tests can
 * see the engine and its children start and end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;

// RunningEngineTree finds every engine that this test process started, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.Xcalibur.Service.Module.DataProcess.Tests
{
    /// <summary>
    /// Does the host service's part for a test: a container with the module, the experiment events,
    /// a workflow run controller that records what it is given, and an experiment folder.
    /// </summary>
    internal sealed class TestHost : IExperimentRunMonitor, IGlobalLogger, IWorkflowRunController, IDisposable
    {
        /// <summary>
        /// Public so that tests can publish aborts, starts and status events directly.
        /// </summary>
        public readonly Subject<ExperimentEventArgsBase> Events = new Subject<ExperimentEventArgsBase>();
        /// <summary>
        /// Thread-safe and blocking, so NextCall can wait for calls made from processing threads.
        /// </summary>
        public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly IContainer Container;

        public TestHost()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<Module>();
            // ExternallyOwned keeps the container from disposing this object, whose own Dispose
            // disposes the container. NewJob, not the container, supplies it as
            // IWorkflowRunController.
            builder.RegisterInstance(this).As<IExperimentRunMonitor>().As<IGlobalLogger>().ExternallyOwned();
            builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
            Container = builder.Build();
        }

        public IObservable<ExperimentEventArgsBase> ExperimentEvents => Events;

        public ILogger GetLogger() => NullLogger.Instance;

        public void UpdateInjectionStatus(Guid injectionId, InjectionStatus status, bool isPostAction)
        {
            Calls.Add(status.ToString());
            // Echoing the status as an event is what lets WaitPreActionDependency see a job
            // complete.
            Events.OnNext(new InjectionStatusChangedEventArgs { InjectionId = injectionId, Status = status });
        }

        public void ErrorPostProcessing(Guid injectionId, WorkflowTiming timing, string title, string message)
        {
            // Recorded as title, colon and message, the form the failure test matches.
            Calls.Add(title + ": " + message);
        }

        /// <summary>
        /// With writeRawFile false the raw file is absent, which makes the engine fail. All
        /// injections share the same mass list names.
        /// </summary>
        public Injection NewInjection(string rawFile, bool writeRawFile = true, bool synchronous = true)
        {
            if (writeRawFile)
            {
                File.WriteAllText(Path.Combine(Folder, rawFile), "raw");
            }

            return new Injection
            {
                Id = Guid.NewGuid(), InjectionName = rawFile, ExperimentName = "Experiment", ExperimentPath = Folder,
                RawFileNameWithExtension = rawFile, MassListName = "list.xml", MassListNextName = "list_next.xml",
                IsPostActionSynchronous = synchronous
            };
        }

        public ActionJob NewJob(Injection injection)
        {
            return new ActionJob { Injection = injection, WorkflowRunController = this, DoneSemaphore = new SemaphoreSlim(0) };
        }

        public void AcquireEnd(Injection injection)
        {
            Events.OnNext(new InjectionAcquireEndEventArgs { InjectionId = injection.Id });
        }

        public string NextCall()
        {
            // Waits up to ten seconds for the next call and fails the test if none arrives.
            Assert.True(Calls.TryTake(out var call, 10000), "no call to the workflow run controller");
            return call;
        }

        /// <summary>
        /// The ids of the engine that this test process started and of its children, once both
        /// run; read from /proc, as no process API lists children.
        /// </summary>
        public static List<int> RunningEngineTree()
        {
            // Polls up to 250 times, 20 ms apart, which is about five seconds.
            for (var tries = 0; tries < 250; tries++)
            {
                // Zombie processes, with state Z, have exited and are left out.
                var running = Processes().Where(p => p.State != "Z").ToList();
                var engines = running.Where(p => p.ParentId == Environment.ProcessId && p.Name.StartsWith("Brimerel"))
                    .Select(p => p.Id).ToList();
                // The tree is the engines plus their direct children, one level deep.
                var tree = engines.Concat(running.Where(p => engines.Contains(p.ParentId)).Select(p => p.Id)).ToList();
                // At least two ids, such as an engine and one child, must be found before the tree
                // is returned.
                if (tree.Count > 1)
                {
                    return tree;
                }

                Thread.Sleep(20);
            }

            return new List<int>();
        }

        public static bool IsRunning(int processId)
        {
            return Processes().Any(p => p.Id == processId && p.State != "Z");
        }

        private static IEnumerable<(int Id, string Name, string State, int ParentId)> Processes()
        {
            // Each all-digit directory under /proc is a process id.
            foreach (var directory in Directory.GetDirectories("/proc").Where(path => Path.GetFileName(path).All(char.IsDigit)))
            {
                string stat;
                try
                {
                    // DirectoryNotFoundException derives from IOException, so a vanished directory
                    // is caught as well.
                    stat = File.ReadAllText(Path.Combine(directory, "stat"));
                }
                catch (IOException)
                {
                    // The process has just ended.
                    continue;
                }

                var nameStart = stat.IndexOf('(') + 1;
                // The name sits in parentheses and may itself contain spaces or parentheses, so it
                // ends at the last closing one.
                var nameEnd = stat.LastIndexOf(')');
                var fields = stat.Substring(nameEnd + 2).Split(' ');
                yield return (int.Parse(stat.Substring(0, nameStart - 2)), stat.Substring(nameStart, nameEnd - nameStart),
                    fields[0], int.Parse(fields[1]));
            }
        }

        public void Dispose()
        {
            Container.Dispose();
            // The folder is deleted only after the container is disposed.
            Directory.Delete(Folder, true);
        }
    }
}
