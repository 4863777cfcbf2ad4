using System;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Experiment.Events;

namespace Brimerel.Xcalibur.Service.Contracts
{
    /// <summary>
    /// Handed in by the host service: the experiment events it raises while running.
    /// </summary>
    public interface IExperimentRunMonitor
    {
        IObservable<ExperimentEventArgsBase> ExperimentEvents { get; }
    }

    /// <summary>
    /// Handed in by the host service.
    /// </summary>
    public interface IGlobalLogger
    {
        ILogger GetLogger();
    }

    /// <summary>
    /// Handed in by the host service: receives the status and errors of post-acquisition jobs.
    /// </summary>
    public interface IWorkflowRunController
    {
        void UpdateInjectionStatus(Guid injectionId, InjectionStatus status, bool isPostAction);

        void ErrorPostProcessing(Guid injectionId, WorkflowTiming timing, string title, string message);
    }
}
