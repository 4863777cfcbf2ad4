/*
 * Tests the shared action queue resolved from the module's container. Jobs start only on their
 * acquisition-end event, and drain and dependency waits are released by status and abort events. A
 * failed run stops the queue until ResumeExperiment, and ExperimentStart empties it. Events go
 * straight onto TestHost.Events, and controller calls are read back from TestHost.Calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Xunit;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;

namespace Brimerel.Xcalibur.Service.Module.DataProcess.Tests
{
    /// <summary>
    /// xUnit builds a new instance per test and disposes it afterwards, so each test gets its own
    /// container, queue and folder.
    /// </summary>
    public class ActionQueueManagerTests : IDisposable
    {
        private readonly TestHost _host = new TestHost();
        private readonly IActionQueueManager _queue;

        public ActionQueueManagerTests()
        {
            _queue = _host.Container.Resolve<IActionQueueManager>();
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        [Fact]
        public void ModuleSharesTheQueueAndGivesEachResolveItsOwnDataProcessManager()
        {
            Assert.Same(_queue, _host.Container.Resolve<IActionQueueManager>());
            // The queue is one instance per container, while data process managers are made per
            // resolve.
            Assert.NotSame(_host.Container.Resolve<IDataProcessManager>(), _host.Container.Resolve<IDataProcessManager>());
        }

        [Fact]
        public void QueuedJobStartsWhenItsAcquisitionEnds()
        {
            var injection = _host.NewInjection("good.raw");
            var job = _host.NewJob(injection);
            _queue.QueueActionJob(job);
            // Nothing starts before the acquisition ends: the one-second wait times out and no
            // status has been reported.
            Assert.False(job.DoneSemaphore.Wait(1000));
            Assert.Empty(_host.Calls);

            _host.AcquireEnd(injection);
            Assert.True(job.DoneSemaphore.Wait(10000));
            Assert.Equal(new[] { "PostAcquisition", "PostAcquisitionCompleted" }, _host.Calls);

            // An asynchronous job is done once its engine starts; the engine ends after it.
            var asynchronous = _host.NewInjection("asynchronous.raw", synchronous: false);
            _queue.QueueActionJob(_host.NewJob(asynchronous));
            _host.AcquireEnd(asynchronous);
            // Taken while the engine runs, then polled until it and its children have exited.
            var engineTree = TestHost.RunningEngineTree();
            Assert.True(SpinWait.SpinUntil(() => !engineTree.Exists(TestHost.IsRunning), 5000));
            Thread.Sleep(500);
        }

        [Fact]
        public void WaitAllIsReleasedAtOnceOrWhenTheQueueDrains()
        {
            var done = new SemaphoreSlim(0);
            _queue.WaitAllQueuedProcessingDone(done);
            // With nothing queued the semaphore is already released, so a zero timeout succeeds.
            Assert.True(done.Wait(0));

            var injection = _host.NewInjection("good.raw");
            _queue.QueueActionJob(_host.NewJob(injection));
            _queue.WaitAllQueuedProcessingDone(done);
            // A queued job keeps the wait open until its run completes.
            Assert.False(done.Wait(500));
            _host.AcquireEnd(injection);
            Assert.True(done.Wait(10000));

            _queue.QueueActionJob(_host.NewJob(_host.NewInjection("pending.raw")));
            _queue.WaitAllQueuedProcessingDone(done);
            Assert.False(done.Wait(500));
            // Nothing ends this job's acquisition, so the abort alone releases the waiter.
            _host.Events.OnNext(new ExperimentAbortedEventArgs());
            Assert.True(done.Wait(5000));
        }

        [Fact]
        public void PreActionWaitReturnsWhenMetAndIsReleasedOrCancelled()
        {
            // An empty dependency list returns without blocking.
            _queue.WaitPreActionDependency(new List<Guid>(), new CancellationTokenSource());

            var dependency = new List<Guid> { Guid.NewGuid() };
            var released = Task.Factory.StartNew(() => _queue.WaitPreActionDependency(dependency, new CancellationTokenSource()), TaskCreationOptions.LongRunning);
            Assert.False(released.Wait(300));
            _host.Events.OnNext(new InjectionStatusChangedEventArgs { InjectionId = dependency[0], Status = InjectionStatus.PostAcquisition });
            // PostAcquisition alone does not satisfy the dependency.
            Assert.False(released.Wait(300));
            _host.Events.OnNext(new InjectionStatusChangedEventArgs { InjectionId = dependency[0], Status = InjectionStatus.PostAcquisitionCompleted });
            Assert.True(released.Wait(5000));
            // An id already seen as completed returns at once; a blocking call here would hang the
            // test.
            _queue.WaitPreActionDependency(dependency, new CancellationTokenSource());

            var cancelled = Task.Factory.StartNew(() => _queue.WaitPreActionDependency(new List<Guid> { Guid.NewGuid() }, new CancellationTokenSource()), TaskCreationOptions.LongRunning);
            Assert.False(cancelled.Wait(300));
            _host.Events.OnNext(new ExperimentAbortedEventArgs());
            // Task.Wait wraps the cancellation in an AggregateException.
            Assert.IsAssignableFrom<OperationCanceledException>(Assert.Throws<AggregateException>(() => cancelled.Wait(5000)).InnerException);
        }

        [Fact]
        public void FailedRunIsReportedAndStopsTheQueueUntilResumed()
        {
            // Passing false leaves the raw file unwritten, so the engine fails.
            var failing = _host.NewInjection("missing.raw", false);
            var failed = _host.NewJob(failing);
            _queue.QueueActionJob(failed);
            _host.AcquireEnd(failing);
            Assert.True(failed.DoneSemaphore.Wait(10000));
            Assert.Equal("PostAcquisition", _host.NextCall());
            // The error arrives as title, colon and message, joined by ErrorPostProcessing.
            Assert.StartsWith("Data Processing Error: engine: raw file 'missing.raw' not found", _host.NextCall());

            var dropped = _host.NewInjection("good.raw");
            _queue.QueueActionJob(_host.NewJob(dropped));
            _host.AcquireEnd(dropped);
            // After the failure the queue is stopped: waiting on the failed id throws, and the job
            // queued meanwhile produces no calls, as the Calls check below shows.
            Assert.Throws<Exception>(() => _queue.WaitPreActionDependency(new List<Guid> { failing.Id }, new CancellationTokenSource()));

            _queue.ResumeExperiment();
            var resumed = _host.NewJob(dropped);
            // No new acquisition-end event is raised; the one already published for this injection
            // starts the job.
            _queue.QueueActionJob(resumed);
            Assert.True(resumed.DoneSemaphore.Wait(10000));
            Assert.Equal(new[] { "PostAcquisition", "PostAcquisitionCompleted" }, _host.Calls);
        }

        [Fact]
        public void ExperimentStartEmptiesTheQueueAndStopsTheRunningEngine()
        {
            var running = _host.NewInjection("running.raw");
            var runningJob = _host.NewJob(running);
            var waiting = _host.NewInjection("waiting.raw");
            var waitingJob = _host.NewJob(waiting);
            _queue.QueueActionJob(runningJob);
            _queue.QueueActionJob(waitingJob);
            _host.AcquireEnd(running);
            var engineTree = TestHost.RunningEngineTree();
            // The first job is running its engine while the second still waits for its own
            // acquisition end.
            Assert.NotEmpty(engineTree);

            _host.Events.OnNext(new ExperimentStartEventArgs());
            // The engine and its children are killed within 300 ms, and the running job still
            // releases its semaphore.
            Assert.True(SpinWait.SpinUntil(() => !engineTree.Exists(TestHost.IsRunning), 300));
            Assert.True(runningJob.DoneSemaphore.Wait(5000));
            _host.AcquireEnd(waiting);
            // The waiting job was dropped, so its acquisition end no longer starts it.
            Assert.False(waitingJob.DoneSemaphore.Wait(2500));
        }
    }
}
