/*
 * Tests one data process manager against a real engine process. Synchronous runs complete or throw
 * the engine's error, and asynchronous runs complete when the engine exits or is terminated.
 * Reductions copy or wait on the raw file, and DoTerminate kills the engine's process tree.
 * ProcessComplete is counted in _completions to show which runs finished.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Autofac;
using Xunit;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;

namespace Brimerel.Xcalibur.Service.Module.DataProcess.Tests
{
    public class DataProcessManagerTests : IDisposable
    {
        private readonly TestHost _host = new TestHost();
        private readonly IDataProcessManager _manager;
        /// <summary>
        /// Incremented with Interlocked because asynchronous runs complete after DoProcess returns,
        /// off the test thread.
        /// </summary>
        private int _completions;

        public DataProcessManagerTests()
        {
            _manager = _host.Container.Resolve<IDataProcessManager>();
            _manager.ProcessComplete += (sender, args) => Interlocked.Increment(ref _completions);
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        [Fact]
        public void SingleSampleRunCompletesOrThrowsTheEngineError()
        {
            _manager.DoProcess(_host.NewInjection("good.raw"), null);
            // A synchronous run has completed by the time DoProcess returns.
            Assert.Equal(1, _completions);

            var error = Assert.Throws<Exception>(() => _manager.DoProcess(_host.NewInjection("missing.raw", false), null));
            Assert.Contains("raw file 'missing.raw' not found", error.Message);
            // The failed run throws and does not raise ProcessComplete.
            Assert.Equal(1, _completions);
        }

        [Fact]
        public void MissingExperimentFolderCompletesWithoutLaunching()
        {
            var injection = _host.NewInjection("good.raw");
            injection.ExperimentPath = Path.Combine(_host.Folder, "gone");
            // With the experiment folder gone no engine is launched, yet the run counts as
            // complete and DoTerminate finds nothing to stop.
            _manager.DoProcess(injection, null);
            Assert.Equal(1, _completions);
            Assert.False(_manager.DoTerminate());
        }

        [Fact]
        public void AsynchronousRunCompletesWhenTheEngineExitsOrIsTerminated()
        {
            _manager.DoProcess(_host.NewInjection("good.raw", synchronous: false), null);
            // DoProcess returned before the engine ended.
            Assert.Equal(0, _completions);
            Assert.True(SpinWait.SpinUntil(() => _completions == 1, 10000));

            _manager.DoProcess(_host.NewInjection("good.raw", synchronous: false), null);
            Assert.True(_manager.DoTerminate());
            Assert.True(SpinWait.SpinUntil(() => _completions == 2, 10000));

            // A failed run is logged, as no caller is left to take its error, and does not complete.
            _manager.DoProcess(_host.NewInjection("missing.raw", false, false), null);
            // Gives the failed engine time to end while the count must stay at two.
            Thread.Sleep(2500);
            Assert.Equal(2, _completions);
        }

        [Fact]
        public void ReductionCopiesTheSimulatedRawFileAndThenJudgesTheMassLists()
        {
            var injection = _host.NewInjection("sim.raw", false);
            // The raw file exists only in this separate source folder, since NewInjection was told
            // not to write it.
            injection.SimSourceLocation = Directory.CreateDirectory(Path.Combine(_host.Folder, "source")).FullName;
            File.WriteAllText(Path.Combine(injection.SimSourceLocation, "sim.raw"), "raw");
            // The next list holds no inclusion list, and the test expects the reduction to be
            // judged exhausted after the run.
            new XElement("MassLists").Save(Path.Combine(_host.Folder, injection.MassListNextName));
            Assert.False(_manager.IsExhausted(injection, "ByInclusion"));

            // The engine stand-in fails unless the raw file is in the experiment folder.
            _manager.DoProcess(injection, null, "ByInclusion");
            Assert.Equal(1, _completions);
            Assert.True(_manager.IsExhausted(injection, "ByInclusion"));
        }

        [Fact]
        public void ReductionWithoutSimulationSourceOrWithItsOwnFolderRunsOnTheRawFileInPlace()
        {
            // Without a simulation source, the reduction runs on the raw file already in the
            // experiment folder.
            _manager.DoProcess(_host.NewInjection("good.raw"), null, "ByFragment");
            Assert.Equal(1, _completions);

            // A raw file cannot be copied onto itself; the run waits until it stops growing.
            var injection = _host.NewInjection("growing.raw");
            injection.SimSourceLocation = _host.Folder;
            var run = Task.Run(() => _manager.DoProcess(injection, null, "ByFragment"));
            // The file grows ten seconds in, and the run must still finish within the next forty
            // seconds.
            Thread.Sleep(10000);
            File.AppendAllText(Path.Combine(_host.Folder, "growing.raw"), "more");
            Assert.True(run.Wait(40000));
            Assert.Equal(2, _completions);
        }

        [Fact]
        public void TerminateStopsTheRunningEngineAndItsChildren()
        {
            Assert.False(_manager.DoTerminate());
            // Run on another task because a synchronous DoProcess blocks until the engine ends.
            var run = Task.Run(() => _manager.DoProcess(_host.NewInjection("good.raw"), null));
            var engineTree = TestHost.RunningEngineTree();
            Assert.NotEmpty(engineTree);

            Assert.True(_manager.DoTerminate());
            Assert.True(SpinWait.SpinUntil(() => !engineTree.Exists(TestHost.IsRunning), 300));
            // The terminated run returns without throwing; a faulted task would make Wait throw.
            Assert.True(run.Wait(5000));
        }
    }
}
