/*
 * Copies the injection fields that the reduction pass needs into command-line strings. The current
 * mass list becomes InputXml and the next one OutputXml, Append is fixed at "0", and the exhaust
 * type is kept as given. With a null injection, every property stays null.
 */
using System.Globalization;
using Brimerel.Xcalibur.Common.Models.Experiment;

namespace Brimerel.Xcalibur.Service.Module.DataProcess
{
    internal class ReducedProcessingOptions
    {
        public ReducedProcessingOptions(Injection injection, string actionExhaustType)
        {
            if (injection == null)
            {
                return;
            }

            ExperimentName = injection.ExperimentName;
            ExperimentPath = injection.ExperimentPath;
            RawFileName = injection.RawFileNameWithExtension;
            InputXml = injection.MassListName;
            OutputXml = injection.MassListNextName;
            Append = "0";
            InstrumentFamily = injection.InstrumentFamily;
            var exclusionWindowSeconds = injection.ExclusionWindowSeconds;
            // A negative window becomes an empty string. Example: -1 gives "" and 30 gives "30",
            // formatted with the invariant culture.
            ExclusionWindowSeconds = exclusionWindowSeconds >= 0 ? exclusionWindowSeconds.ToString(CultureInfo.InvariantCulture) : string.Empty;
            AutomaticallyAddIsotopes = injection.AutomaticallyAddIsotopes.ToString();
            ActionExhaustType = actionExhaustType;
            SupportedModel = injection.SupportedModel;
        }

        public string ExperimentPath { get; }
        public string OutputXml { get; }
        public string RawFileName { get; }
        public string ExperimentName { get; }
        public string InputXml { get; }
        public string Append { get; }
        public string ExclusionWindowSeconds { get; }
        public string AutomaticallyAddIsotopes { get; }
        public string ActionExhaustType { get; }
        public string InstrumentFamily { get; }
        public string SupportedModel { get; }
    }
}
