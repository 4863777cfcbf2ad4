/*
 * Tests the rules that need no engine. MassReduceValidator judges a reduction exhausted from a
 * current and a next mass list file. ProcessingOptions and ReducedProcessingOptions format an
 * Injection's numbers for the engine.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using Brimerel.Xcalibur.Common.Models.Experiment;

namespace Brimerel.Xcalibur.Service.Module.DataProcess.Tests
{
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder per test instance, deleted with its contents in Dispose.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string MassList(string name, int exclusionRecords, int inclusionRecords, bool typeFirst = true)
        {
            // Builds one TargetedMassList holding the given number of empty records. When
            // typeFirst is false, a Name attribute is placed before MassListType; otherwise the
            // null adds nothing.
            XElement List(string type, int records) => new XElement("TargetedMassList",
                typeFirst ? null : new XAttribute("Name", type), new XAttribute("MassListType", type),
                new XElement("MassList", Enumerable.Range(0, records).Select(_ => new XElement("MassListRecord"))));

            var path = Path.Combine(_folder, name);
            new XElement("MassLists", List("TargetedMassExclusion", exclusionRecords),
                List("TargetedMassInclusion", inclusionRecords)).Save(path);
            return path;
        }

        [Fact]
        public void ByFragmentIsExhaustedWhenTheNextListHasNoMoreExclusionRecords()
        {
            var current = MassList("current.xml", 2, 0);
            // Two exclusion records in both files is exhausted whatever the inclusion count, three
            // in the next file is not, and a missing next file counts as exhausted.
            Assert.True(new MassReduceValidator(current, MassList("same.xml", 2, 5)).IsExhausted("ByFragment"));
            Assert.False(new MassReduceValidator(current, MassList("more.xml", 3, 0)).IsExhausted("ByFragment"));
            Assert.True(new MassReduceValidator(current, Path.Combine(_folder, "missing.xml")).IsExhausted("ByFragment"));
        }

        [Fact]
        public void ByInclusionIsExhaustedWhenNoInclusionRecordIsLeft()
        {
            var current = MassList("current.xml", 0, 4);
            // Only the next file's inclusion records matter: zero is exhausted even with three
            // exclusion records, while one is not.
            Assert.True(new MassReduceValidator(current, MassList("none.xml", 3, 0)).IsExhausted("ByInclusion"));
            Assert.False(new MassReduceValidator(current, MassList("left.xml", 0, 1)).IsExhausted("ByInclusion"));
            Assert.True(new MassReduceValidator(current, Path.Combine(_folder, "missing.xml")).IsExhausted("ByInclusion"));
            // MassListType counts only as the first attribute: here no list is found.
            Assert.True(new MassReduceValidator(current, MassList("late.xml", 0, 1, false)).IsExhausted("ByInclusion"));
        }

        [Fact]
        public void NoneAndUnknownTypesAreNeverExhausted()
        {
            // The next file has no records, yet these types still report false.
            var validator = new MassReduceValidator(MassList("current.xml", 2, 0), MassList("next.xml", 0, 0));
            Assert.False(validator.IsExhausted());
            Assert.False(validator.IsExhausted("None"));
            Assert.False(validator.IsExhausted("ByMass"));
        }

        [Fact]
        public void EngineArgumentsUseTheInvariantCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes 1.5 as 1,5, so the expected dots show that the options format with the
            // invariant culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var injection = new Injection
                {
                    InclusionPeakWindowExtensionSeconds = 2.5, ExclusionPeakWindowExtensionSeconds = 7.5,
                    ExclusionWindowSeconds = 12.5, IntensityFactor = 1.5
                };
                Assert.Equal("1.5", new ProcessingOptions(injection).IntensityFactor);
                // Outside inclusion mode the peak extension comes from the exclusion value.
                Assert.Equal("7.5", new ProcessingOptions(injection).PeakExtensionSeconds);
                Assert.Equal("12.5", new ReducedProcessingOptions(injection, "ByFragment").ExclusionWindowSeconds);

                injection.IsInclusionMode = true;
                injection.ExclusionWindowSeconds = -1;
                // In inclusion mode it comes from the inclusion value.
                Assert.Equal("2.5", new ProcessingOptions(injection).PeakExtensionSeconds);
                // With inclusion mode on and the window at -1, the exclusion window argument is
                // empty.
                Assert.Equal(string.Empty, new ReducedProcessingOptions(injection, "ByFragment").ExclusionWindowSeconds);
            }
            finally
            {
                // Restored so that later tests run under the original culture.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
