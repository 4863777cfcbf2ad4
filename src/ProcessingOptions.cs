/*
 * Copies the injection fields that the single processing pass needs into strings ready for the
 * engine's command line. With a null injection, every property keeps its default: null for strings
 * and false for IsInclusionMode. Numeric values are formatted with the invariant culture, so a
 * decimal point stays a point on any machine.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Brimerel.Xcalibur.Common.Models.Experiment;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;
using Brimerel.Xcalibur.Service.Utilities;
using HttpUtility = System.Web.HttpUtility;
using IInjection = Brimerel.Xcalibur.Common.Models.Experiment.IInjection;

namespace Brimerel.Xcalibur.Service.Module.DataProcess
{
    internal class ProcessingOptions
    {
        public ProcessingOptions(IInjection injection)
        {
            if (injection == null)
            {
                return;
            }

            ExperimentFolder = injection.ExperimentPath;
            IsInclusionMode = injection.IsInclusionMode;
            RawFileName = injection.RawFileNameWithExtension;
            // Formatted with the invariant culture, like PeakExtensionSeconds.
            IntensityFactor = injection.IntensityFactor.ToString(CultureInfo.InvariantCulture);
            SelectedPreferredIons = injection.SelectedPreferredIons;
            OutputXml = injection.MassListName;
            // BlockId and AutomaticallyAddIsotopes use plain ToString() rather than the invariant
            // culture.
            BlockId = injection.BlockId.ToString();
            AutomaticallyAddIsotopes = injection.AutomaticallyAddIsotopes.ToString();
            InstrumentFamily = injection.InstrumentFamily;
            SupportedModel = injection.SupportedModel;
            // Chooses the inclusion or exclusion extension by the mode set above. Example: in
            // inclusion mode, an inclusion extension of 2.5 gives "2.5" and the exclusion value is
            // ignored.
            PeakExtensionSeconds = IsInclusionMode ? injection.InclusionPeakWindowExtensionSeconds.ToString(CultureInfo.InvariantCulture) : injection.ExclusionPeakWindowExtensionSeconds.ToString(CultureInfo.InvariantCulture);
        }

        public string ExperimentFolder { get; }
        public string OutputXml { get; }
        public string RawFileName { get; }
        public string IntensityFactor { get; }
        public bool IsInclusionMode { get; }
        public string SelectedPreferredIons { get; }
        public string BlockId { get; }
        public string AutomaticallyAddIsotopes { get; }
        public string InstrumentFamily { get; }
        public string SupportedModel { get; }
        public string PeakExtensionSeconds { get; }
    }
}
