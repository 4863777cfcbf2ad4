/*
 * Runs queued post-acquisition processing jobs one at a time on a background loop, starting a job
 * once its injection's acquisition has ended, and lets callers block until chosen injections have
 * finished post-processing. Experiment events feed two dependency trackers: acquire-end events
 * mark injections as acquired, and PostAcquisitionCompleted status changes mark them processed and
 * release any pre-action waiters whose dependencies are now all met. Queueing a job raises the
 * acquisition trigger, which wakes the loop to look for a ready job. The queue is guarded by a
 * one-slot semaphore taken with retries, the waiter map by _preActionLock and the error flag by
 * _errorLock. A processing failure sets the error flag, which drops new jobs and makes pre-action
 * waits throw until ResumeExperiment or an experiment start or abort clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Polly;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;

namespace Brimerel.Xcalibur.Service.Module.DataProcess
{
    internal sealed class ActionQueueManager : IActionQueueManager, IDisposable
    {
        /// <summary>
        /// Milliseconds; the loop waits two of these for a trigger, and a failed job pauses for
        /// one.
        /// </summary>
        private const int OneSecond = 1000;

        private readonly object _preActionLock = new object();
        private readonly object _errorLock = new object();

        private readonly IDataProcessManager _dataProcessManager;

        /// <summary>
        /// Injections whose acquisition has ended; AcquireEnd adds them, AcquireStart removes them,
        /// and its trigger wakes the background loop.
        /// </summary>
        private readonly DependencyManager _acquisitionCompletedManager;
        /// <summary>
        /// Injections whose post-processing completed; pre-action waiters are released against this
        /// set.
        /// </summary>
        private readonly DependencyManager _postProcessingCompletedManager;
        /// <summary>
        /// Blocked WaitPreActionDependency callers, each keyed by a Guid made for that call; read
        /// and changed only under _preActionLock.
        /// </summary>
        private readonly Dictionary<Guid, WaitInfo> _preActionWaitInfo;

        /// <summary>
        /// Pending jobs in the order they were queued; read and changed inside
        /// ProtectedAccessToQueue.
        /// </summary>
        private List<ActionJob> _actionQueue;
        private SemaphoreSlim _queueSemaphore;
        private SemaphoreSlim _queueEmpty;
        /// <summary>
        /// A caller's semaphore that is released once when no job is queued or running; null while
        /// nobody waits.
        /// </summary>
        private SemaphoreSlim _allQueuedJobsDone;
        private CancellationTokenSource _tokenSource;
        private Policy _retryPolicy;
        private bool _disposedValue;
        private readonly ILogger _logger;
        /// <summary>
        /// The job being processed, or null when the loop is idle.
        /// </summary>
        private ActionJob _activeJob;
        /// <summary>
        /// Set when a job fails; read and written only under _errorLock.
        /// </summary>
        private bool _errorOccurred;
        private IDisposable _experimentEventsSubscription;

        /// <summary>
        /// _retryPolicy is built in Initialize, so Initialize must run before any queue access goes
        /// through AcquireAccessToQueue.
        /// </summary>
        public ActionQueueManager(IExperimentRunMonitor experimentRunMonitor, IDataProcessManager dataProcessManager, ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger(typeof(ActionQueueManager).Namespace);

            _dataProcessManager = dataProcessManager;
            _dataProcessManager.ProcessComplete += DataProcessManagerOnProcessComplete;

            _acquisitionCompletedManager = new DependencyManager(_logger);
            _postProcessingCompletedManager = new DependencyManager(_logger);

            _actionQueue = new List<ActionJob>();
            _queueSemaphore = new SemaphoreSlim(1, 1);
            _queueEmpty = new SemaphoreSlim(1, 1);

            _preActionWaitInfo = new Dictionary<Guid, WaitInfo>();

            _errorOccurred = false;

            _experimentEventsSubscription = experimentRunMonitor.ExperimentEvents.Subscribe(
                OnExperimentEvent,
                exc => this.OnExperimentError(exc),
                () => this._logger?.LogInformation("No more experiment events"));

            this.Initialize();
        }        

        /// <summary>
        /// Clearing the flag lets QueueActionJob accept jobs again and stops
        /// WaitPreActionDependency from throwing.
        /// </summary>
        public void ResumeExperiment()
        {
            lock (_errorLock)
            {
                _errorOccurred = false;
            }
        }

        /// <summary>
        /// The check and the store happen under the queue lock that the loop's finally block also
        /// takes, so the semaphore is either released here or picked up there. A second call while
        /// work remains replaces the stored semaphore, so only the latest one is released.
        /// </summary>
        public void WaitAllQueuedProcessingDone(SemaphoreSlim semaphore)
        {
            ProtectedAccessToQueue("WaitAllQueuedProcessingDone", () =>
            {
                if (_actionQueue.Count == 0 && _activeJob == null)
                {
                    semaphore.Release();
                }
                else
                {
                    _allQueuedJobsDone = semaphore;
                }
            });
        }

        /// <summary>
        /// While the error flag is set, the job is dropped without notice.
        /// </summary>
        public void QueueActionJob(ActionJob actionJob)
        {
            lock (_errorLock)
            {
                if (_errorOccurred)
                {
                    return;
                }

                ProtectedAccessToQueue("QueueActionJob", () =>
                {
                    _actionQueue.Add(actionJob);
                    _queueEmpty.Wait(10);
                });

                this._logger?.LogInformation(
                    $"ActionOverlap: Queued ActionJob for injection {actionJob.Injection.InjectionName},{actionJob.Injection.Id}");

                // Raising the trigger wakes the background loop, so a job whose injection has
                // already finished acquisition starts without waiting for another event.
                _acquisitionCompletedManager.RaiseCompletedTrigger();
            }
        }

        /// <summary>
        /// Blocks until every id in dependency has completed post-processing, or the caller's token
        /// is canceled, in which case Wait throws OperationCanceledException. ClearPreActions
        /// cancels that same source to release waiters on a clear or a failure.
        /// </summary>
        public void WaitPreActionDependency(IList<Guid> dependency, CancellationTokenSource cancellationTokenSource)
        {
            lock (_errorLock)
            {
                if (_errorOccurred)
                {
                    throw new Exception("WaitPreActionDependency: post processing error occurred");
                }
            }

            // Key for this call's waiter, so concurrent callers with the same dependency list do
            // not collide.
            var id = Guid.NewGuid();
            try
            {
                var waitInfo = new WaitInfo(dependency, cancellationTokenSource);
                lock (_preActionLock)
                {
                    // Returns immediately if all dependencies already finished post-processing;
                    // otherwise registers a waiter released by a PostAcquisitionCompleted event.
                    // Both happen under the lock that event scans under, so none is missed.
                    if (_postProcessingCompletedManager.IsConditionMet("PreAction", dependency, _logger))
                    {
                        return;
                    }

                    _preActionWaitInfo.Add(id, waitInfo);
                }

                this._logger?.LogInformation("ActionOverlap: Wait for Pre-acquisition dependency");
                waitInfo.TriggerSemaphore.Wait(cancellationTokenSource.Token);
            }
            finally
            {
                // Removes the waiter if the wait ended by cancellation or an exception; when the
                // event handler released it, it has already been removed, so the check avoids a
                // second removal.
                lock (_preActionLock)
                {
                    if (_preActionWaitInfo.ContainsKey(id))
                    {
                        _preActionWaitInfo.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Resets everything for a new or aborted experiment: the queue is emptied, the running
        /// process is terminated, both trackers are cleared and pre-action waiters are canceled.
        /// </summary>
        private void ClearAll()
        {
            TerminateActiveActionAndClearQueue();
            _acquisitionCompletedManager.ClearConditions();
            _postProcessingCompletedManager.ClearConditions();
            ClearPreActions();

            lock (_errorLock)
            {
                _errorOccurred = false;
            }

            // A caller waiting for the queue is released, as nothing is left in it.
            ProtectedAccessToQueue("ClearAll", () =>
            {
                _allQueuedJobsDone?.Release();
                _allQueuedJobsDone = null;
            });
        }

        private void TerminateActiveActionAndClearQueue()
        {
            ProtectedAccessToQueue("TerminateActiveActionAndClearQueue", () => _actionQueue.Clear());
            _dataProcessManager.DoTerminate();
        }

        /// <summary>
        /// True only when the queue, both trackers and the waiter map are all empty; for example,
        /// one queued job with an empty tracker and map still gives false.
        /// </summary>
        internal bool AllDataStructureCleared()
        {
            var isEmpty = true;

            isEmpty &= _actionQueue.Count == 0;
            isEmpty &= _acquisitionCompletedManager.Count == 0;
            isEmpty &= _postProcessingCompletedManager.Count == 0;

            lock (_preActionLock)
            {
                isEmpty &= _preActionWaitInfo.Count == 0;
            }

            return isEmpty;
        }

        /// <summary>
        /// Each type test is independent, so an argument matching one branch runs just that
        /// branch's handling.
        /// </summary>
        internal void OnExperimentEvent(ExperimentEventArgsBase args)
        {
            if (args is ExperimentStartEventArgs)
            {
                this._logger?.LogInformation("ActionOverlap: Experiment Start Event");
                ClearAll();
            }

            if (args is ExperimentAbortedEventArgs)
            {
                this._logger?.LogInformation("ActionOverlap: Experiment Aborted Event");
                ClearAll();
            }

            if (args is InjectionAcquireStartEventArgs startEventArgs)
            {
                this._logger?.LogInformation($"ActionQueueManager: AcquireStart - {startEventArgs.Index},{startEventArgs.InjectionId}");
                // Drops any earlier acquisition completion for this injection, so it is recorded
                // again only by its next AcquireEnd.
                _acquisitionCompletedManager.RemoveInjection(startEventArgs.InjectionId);
            }

            if (args is InjectionAcquireEndEventArgs endEventArgs)
            {
                this._logger?.LogInformation(
                    $"ActionQueueManager: AcquireEnd - {endEventArgs.Index},{endEventArgs.InjectionId}");
                // Marks the injection acquired, which is what lets StartActionIfConditionMet pick
                // its queued job.
                _acquisitionCompletedManager.AddCompletedInjection(endEventArgs.InjectionId);
            }

            if (args is InjectionStatusChangedEventArgs statusChangedEventArgs)
            {
                this._logger?.LogInformation(
                    $"ActionQueueManager: InjectionStatusChanged - {statusChangedEventArgs.Index},{statusChangedEventArgs.InjectionId}, status:{statusChangedEventArgs.Status} ");
                if (statusChangedEventArgs.Status == InjectionStatus.PostAcquisitionCompleted)
                {
                    this._logger?.LogInformation(
                        $"ActionOverlap: Post Processing Completed - {statusChangedEventArgs.Index},{statusChangedEventArgs.InjectionId}");
                    _postProcessingCompletedManager.AddCompletedInjection(statusChangedEventArgs.InjectionId);

                    lock (_preActionLock)
                    {
                        // Releases every waiter whose dependencies are now met; the keys are
                        // copied, as removing during foreach would break enumeration.
                        foreach (var id in new List<Guid>(_preActionWaitInfo.Keys))
                        {
                            var opInfo = _preActionWaitInfo[id];
                            if (_postProcessingCompletedManager.IsConditionMet("PreAction", opInfo.Dependency, _logger))
                            {
                                this._logger?.LogInformation("ActionOverlap: Release Pre-acquisition");
                                _preActionWaitInfo.Remove(id);
                                opInfo.TriggerSemaphore.Release();
                            }
                        }
                    }
                }
            }
        }

        [ExcludeFromCodeCoverage]
        private void OnExperimentError(Exception ex)
        {
            this._logger?.LogError($"ActionQueueManager.OnExperimentError - " + ex.Message);
        }

        /// <summary>
        /// Each queue-lock attempt waits 500 ms and the policy retries three times, 100 ms apart,
        /// so access is given up after four attempts, about 4 × 500 + 3 × 100 = 2300 ms.
        /// </summary>
        private void Initialize()
        {
            const int retryCount = 3;
            var tenthSecondWaitTime = TimeSpan.FromMilliseconds(100);
            _retryPolicy = Policy
                .Handle<Exception>()
                .WaitAndRetry(retryCount,
                    _ => tenthSecondWaitTime,
                    (result, timeSpan, context) =>
                        this._logger?.LogInformation("Retry. result: " + result?.Message));
            StartBackgroundTask();
        }

        /// <summary>
        /// Cancellation is checked only between waits, so after Dispose the loop ends within about
        /// two seconds, or once a running job returns.
        /// </summary>
        private void StartBackgroundTask()
        {
            _tokenSource = new CancellationTokenSource();
            Task.Run(() =>
            {
                var token = _tokenSource.Token;
                while (!token.IsCancellationRequested)
                {
                    if (_acquisitionCompletedManager.WaitCompletedTrigger(2 * OneSecond))
                    {
                        StartActionIfConditionMet();
                    }
                }
            }, _tokenSource.Token);
        }

        /// <summary>
        /// Takes the first queued job whose injection has finished acquisition and processes it
        /// outside the queue lock, so other jobs can be queued meanwhile. For example, with queue
        /// [A, B] and only B acquired, B runs and A stays queued.
        /// </summary>
        private void StartActionIfConditionMet()
        {
            ProtectedAccessToQueue("StartActionIfConditionMet", () =>
            {
                foreach (var actionJob in _actionQueue)
                {
                    var ids = new List<Guid>
                    {
                        actionJob.Injection.Id
                    };

                    // The condition is checked for this job's single injection id.
                    if (_acquisitionCompletedManager.IsConditionMet("PostAction", ids, _logger))
                    {
                        this._logger?.LogInformation($"ActionOverlap: POST job removed from queue, {actionJob.Injection.Id}");
                        _actionQueue.Remove(actionJob);
                        _activeJob = actionJob;
                        // Returning straight after Remove keeps the foreach from moving on over
                        // the changed list.
                        return;
                    }
                }

                // No ready job: the loop goes back to waiting for the next trigger.
                _activeJob = null;
            });

            if (_activeJob != null)
            {
                this._logger?.LogInformation("ActionOverlap: _activeJob is not null");

                try
                {
                    this._logger?.LogInformation($"ActionOverlap: Fire Post-Acquiring event, {_activeJob.Injection.InjectionName},{_activeJob.Injection.Id}");
                    // The injection is marked PostAcquisition before processing and
                    // PostAcquisitionCompleted only after DoProcess returns without throwing.
                    _activeJob.WorkflowRunController.UpdateInjectionStatus(_activeJob.Injection.Id, InjectionStatus.PostAcquisition, true);

                    bool noPreActionWaiting;
                    lock (_preActionLock)
                    {
                        // Snapshot of whether any caller is blocked on a pre-action dependency,
                        // taken under the waiter lock and passed to DoProcess.
                        noPreActionWaiting = _preActionWaitInfo.Count == 0;
                    }

                    this._logger?.LogInformation($"ActionOverlap: start post processing, {_activeJob.Injection.InjectionName},{_activeJob.Injection.Id}");
                    _dataProcessManager.DoProcess(_activeJob.Injection, _activeJob.Context, _activeJob.ExhaustType, _activeJob.ProcessingParameters, noPreActionWaiting);

                    this._logger?.LogInformation($"ActionOverlap: Fire Completed event, {_activeJob.Injection.InjectionName},{_activeJob.Injection.Id}");
                    _activeJob.WorkflowRunController.UpdateInjectionStatus(_activeJob.Injection.Id, InjectionStatus.PostAcquisitionCompleted, true);
                }
                catch (Exception ex)
                {
                    // From here on, new jobs are dropped and pre-action waits throw until the flag
                    // is cleared.
                    lock (_errorLock)
                    {
                        _errorOccurred = true;
                    }

                    this._logger?.LogError(ex.Message);
                    this._logger?.LogError($"ActionOverlap: processing exception, {_activeJob.Injection.InjectionName},{_activeJob.Injection.Id}");
                    _activeJob.WorkflowRunController.ErrorPostProcessing(_activeJob.Injection.Id, WorkflowTiming.PostAcquisition, "Data Processing Error", ex.Message);

                    Task.Delay(OneSecond).Wait();

                    // The remaining jobs are discarded, acquisition records are cleared and
                    // waiters are canceled, so nothing queued before the failure runs afterwards.
                    ClearActionQueue("BackgroundTask", _activeJob.Injection.Id);

                    _acquisitionCompletedManager.ClearConditions();
                    ClearPreActions();
                }
                finally
                {
                    // The job's own semaphore is released whether processing succeeded or failed.
                    _activeJob.DoneSemaphore?.Release();
                    _activeJob = null;

                    // The wait-all semaphore is released only when the queue is empty after a job
                    // finishes; it is then reset so it is released once. It is checked under the
                    // queue lock, so one stored while this job was ending is not missed.
                    ProtectedAccessToQueue("StartActionIfConditionMet finally", () =>
                    {
                        if (_allQueuedJobsDone != null && _actionQueue.Count == 0)
                        {
                            _allQueuedJobsDone.Release();
                            _allQueuedJobsDone = null;
                        }
                    });
                }

                this._logger?.LogInformation("ActionOverlap: set _activeJob to null");
            }
        }

        /// <summary>
        /// Canceling each caller's source makes its TriggerSemaphore.Wait throw
        /// OperationCanceledException; the map is then emptied while the lock is still held.
        /// </summary>
        private void ClearPreActions()
        {
            lock (_preActionLock)
            {
                foreach (var waitInfo in _preActionWaitInfo.Values)
                {
                    waitInfo.CancellationTokenSource.Cancel();
                }

                _preActionWaitInfo.Clear();
            }
        }

        /// <summary>
        /// Logs at error level, as it is only called after a failed job.
        /// </summary>
        private void ClearActionQueue(string messagePrefix, Guid injectionId)
        {
            this._logger?.LogError($"ActionQueueManager: clear action queue, {injectionId}");
            ProtectedAccessToQueue(messagePrefix, () => _actionQueue.Clear());
        }

        [ExcludeFromCodeCoverage]
        private void DataProcessManagerOnProcessComplete(object sender, EventArgs eventArgs)
        {
            this._logger?.LogInformation("Action: PostAcquisitionCeAction complete for injection {0}, Type {1}", _activeJob?.Injection.Id, _activeJob?.Injection.Type);
        }

        /// <summary>
        /// When the queue lock cannot be taken, func is not run and default(T) is returned.
        /// </summary>
        private T ProtectedAccessToQueue<T>(string messagePrefix, Func<T> func)
        {
            if (!AcquireAccessToQueue(messagePrefix))
            {
                return default(T);
            }

            try
            {
                return func();
            }
            finally
            {
                ReleaseAccessToQueue();
            }
        }

        /// <summary>
        /// When the queue lock cannot be taken, the action is skipped; callers get no signal that
        /// it did not run.
        /// </summary>
        private void ProtectedAccessToQueue(string messagePrefix, Action action)
        {
            if (!AcquireAccessToQueue(messagePrefix))
            {
                return;
            }

            try
            {
                action();
            }
            finally
            {
                ReleaseAccessToQueue();
            }
        }

        /// <summary>
        /// Returns false after the retries give up, and the failure is logged with the caller's
        /// prefix.
        /// </summary>
        private bool AcquireAccessToQueue(string messagePrefix)
        {
            try
            {
                _retryPolicy.Execute(() =>
                {
                    if (!_queueSemaphore.Wait(500))
                    {
                        throw new Exception("Could not acquire Queue Semaphore");
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                this._logger?.LogError(messagePrefix + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Must follow a successful AcquireAccessToQueue only; an extra Release on this one-slot
        /// semaphore throws SemaphoreFullException.
        /// </summary>
        private void ReleaseAccessToQueue()
        {
            _queueSemaphore.Release();
        }        

        /// <summary>
        /// _disposedValue makes a second Dispose call do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Stops the background loop and the event handlers; the semaphores are left as
                    // they are.
                    _tokenSource.Cancel();
                    _experimentEventsSubscription.Dispose();
                    _dataProcessManager.ProcessComplete -= DataProcessManagerOnProcessComplete;
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// One blocked pre-action caller: its dependency ids, the semaphore it waits on, and its
        /// cancellation source.
        /// </summary>
        private class WaitInfo
        {
            public IList<Guid> Dependency { get; }
            public SemaphoreSlim TriggerSemaphore { get; }
            public CancellationTokenSource CancellationTokenSource { get; }

            public WaitInfo(IList<Guid> dependency, CancellationTokenSource cancellationTokenSource)
            {
                Dependency = dependency;
                // Starts at zero with a maximum of one, so Wait blocks until the single Release
                // from OnExperimentEvent.
                TriggerSemaphore = new SemaphoreSlim(0, 1);
                CancellationTokenSource = cancellationTokenSource;
            }
        }
    }
}
