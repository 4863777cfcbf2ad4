/*
 * Defines the experiment events published through ExperimentEvents. Each derives from
 * ExperimentEventArgsBase, and the acquisition and status events identify their injection by id
 * and index.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Experiment.Events
{
    public abstract class ExperimentEventArgsBase : EventArgs
    {
    }

    public class ExperimentStartEventArgs : ExperimentEventArgsBase
    {
    }

    public class ExperimentAbortedEventArgs : ExperimentEventArgsBase
    {
    }

    public class InjectionAcquireStartEventArgs : ExperimentEventArgsBase
    {
        public int Index { get; set; }
        public Guid InjectionId { get; set; }
    }

    public class InjectionAcquireEndEventArgs : ExperimentEventArgsBase
    {
        public int Index { get; set; }
        public Guid InjectionId { get; set; }
    }

    public class InjectionStatusChangedEventArgs : ExperimentEventArgsBase
    {
        /// <summary>
        /// Neither the example Host nor TestHost sets it, so it stays 0 there.
        /// </summary>
        public int Index { get; set; }
        public Guid InjectionId { get; set; }
        public InjectionStatus Status { get; set; }
    }
}
