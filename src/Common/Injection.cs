/*
 * Describes one injection. IInjection is the subset read for engine arguments; Injection adds
 * identity, names, mass lists, a simulation source and scheduling flags.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// The injection fields that become engine arguments.
    /// </summary>
    public interface IInjection
    {
        string ExperimentPath { get; }
        /// <summary>
        /// In inclusion mode the peak extension argument comes from
        /// InclusionPeakWindowExtensionSeconds, otherwise from ExclusionPeakWindowExtensionSeconds.
        /// </summary>
        bool IsInclusionMode { get; }
        string RawFileNameWithExtension { get; }
        double IntensityFactor { get; }
        string SelectedPreferredIons { get; }
        string MassListName { get; }
        int BlockId { get; }
        bool AutomaticallyAddIsotopes { get; }
        string InstrumentFamily { get; }
        string SupportedModel { get; }
        double InclusionPeakWindowExtensionSeconds { get; }
        double ExclusionPeakWindowExtensionSeconds { get; }
    }

    public class Injection : IInjection
    {
        public Guid Id { get; set; }
        public string InjectionName { get; set; }
        public string Type { get; set; }
        public string ExperimentName { get; set; }
        public string ExperimentPath { get; set; }
        public string RawFileNameWithExtension { get; set; }
        /// <summary>
        /// When set to a folder other than ExperimentPath, a reduction copies the raw file from
        /// here. When set to ExperimentPath, the file is used in place.
        /// </summary>
        public string SimSourceLocation { get; set; }
        public string MassListName { get; set; }
        public string MassListNextName { get; set; }
        public bool IsInclusionMode { get; set; }
        /// <summary>
        /// When false, the engine keeps running after DoProcess returns, and the queue counts the
        /// job done once the engine starts.
        /// </summary>
        public bool IsPostActionSynchronous { get; set; }
        public bool AutomaticallyAddIsotopes { get; set; }
        public double IntensityFactor { get; set; }
        public string SelectedPreferredIons { get; set; }
        public int BlockId { get; set; }
        public string InstrumentFamily { get; set; }
        public string SupportedModel { get; set; }
        public double InclusionPeakWindowExtensionSeconds { get; set; }
        public double ExclusionPeakWindowExtensionSeconds { get; set; }
        public double ExclusionWindowSeconds { get; set; }
    }
}
