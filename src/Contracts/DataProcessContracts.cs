/*
 * Declares the module's processing services. IActionQueueManager is shared: it starts queued
 * ActionJobs as their acquisitions end and lets callers wait on them. IDataProcessManager is
 * resolved anew each time, runs one engine per call and raises ProcessComplete when a run
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Common.Models.Workflow;

namespace Brimerel.Xcalibur.Service.Contracts.DataProcess
{
    public interface IActionQueueManager
    {
        void ResumeExperiment();

        void WaitAllQueuedProcessingDone(SemaphoreSlim semaphore);

        void QueueActionJob(ActionJob actionJob);

        /// <summary>
        /// Returns at once for an empty list or already completed ids. Throws while a failure stops
        /// the queue, and throws OperationCanceledException on abort.
        /// </summary>
        void WaitPreActionDependency(IList<Guid> dependency, CancellationTokenSource cancellationTokenSource);
    }

    public interface IDataProcessManager
    {
        event EventHandler ProcessComplete;

        void DoProcess(object actionTarget, WorkflowContextBase context,
            string actionExhaustType = "None", ProcessingParameters processingParameters = null, bool useBelowNormalPriority = false);

        bool DoTerminate();

        /// <summary>
        /// The tests expect None, the default, and unknown types not to be exhausted.
        /// </summary>
        bool IsExhausted(object actionTarget, string actionExhaustType = "None");
    }

    /// <summary>
    /// A post-acquisition processing job; DoneSemaphore, when set, is released once the job ends.
    /// </summary>
    public class ActionJob
    {
        public Injection Injection { get; set; }
        public WorkflowContextBase Context { get; set; }
        public string ExhaustType { get; set; } = "None";
        public ProcessingParameters ProcessingParameters { get; set; }
        public IWorkflowRunController WorkflowRunController { get; set; }
        public SemaphoreSlim DoneSemaphore { get; set; }
    }

    /// <summary>
    /// Parameters for a single-sample run, sent to the engine as JSON.
    /// </summary>
    public class ProcessingParameters
    {
    }
}
