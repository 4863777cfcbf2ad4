/*
 * Decides whether reduction has run out of work by counting MassListRecord elements in two
 * mass-list XML files. IsExhausted picks the rule by exhaust type. ByFragment compares exclusion
 * records in the next list with those in the current list, ByInclusion checks whether the next
 * list has any inclusion records, and any other type is never exhausted. GetMassListCount returns
 * -1 when a file, its root or the targeted section is missing, and that value feeds both
 * comparisons.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Brimerel.Xcalibur.Service.Module.DataProcess
{
    public class MassReduceValidator
    {
        private readonly string _massListFilePath;
        private readonly string _massNextListFilePath;

        public MassReduceValidator(string massListFilePath, string massNextListFilePath)
        {
            _massListFilePath = massListFilePath;
            _massNextListFilePath = massNextListFilePath;
        }

        public bool IsExhausted(string actionExhaustType = "None")
        {
            var result = false;

            switch (actionExhaustType)
            {
                case "ByFragment":
                    result = IsNotAnyTrigger();
                    break;
                case "ByInclusion":
                    result = IsInclusionExhausted();
                    break;
            }

            return result;
        }

        private bool IsNotAnyTrigger()
        {
            var nextMassExclusionRecordsCount = GetMassListCount(_massNextListFilePath, "TargetedMassExclusion");
            var massExclusionRecordsCount = GetMassListCount(_massListFilePath, "TargetedMassExclusion");

            // Exhausted when the next list did not grow. Example: current 12 and next 12 give
            // true, while next 15 gives false. A missing next file (-1) counts as exhausted, but a
            // missing current file (-1) with any next count of 0 or more does not.
            return nextMassExclusionRecordsCount <= massExclusionRecordsCount;
        }

        private bool IsInclusionExhausted()
        {
            var nextMassInclusionRecordsCount = GetMassListCount(_massNextListFilePath, "TargetedMassInclusion");

            // A missing file or section, counted as -1, also reads as exhausted.
            return nextMassInclusionRecordsCount <= 0;
        }
        
        private int GetMassListCount(string massListPath, string targetedMassListValueString)
        {
            if (string.IsNullOrWhiteSpace(massListPath))
            {
                return -1;
            }

            if (!File.Exists(massListPath))
            {
                return -1;
            }

            // XDocument.Load throws on malformed XML, and that exception is not caught here.
            var doc = XDocument.Load(massListPath);

            if (doc.Root == null)
            {
                return -1;
            }

            XElement targetedMassList = null;

            foreach (var element in doc.Root.Descendants())
            {
                // Matches only when MassListType is the element's first attribute. The first match
                // in document order wins.
                if (element.FirstAttribute?.Name == "MassListType" &&
                    element.FirstAttribute?.Value == targetedMassListValueString)
                {
                    targetedMassList = element;
                    break;
                }
            }

            // Counts only direct MassListRecord children of a direct MassList child. A section
            // without a MassList element gives -1, but an empty MassList gives 0.
            var massListRecords = targetedMassList?.Element("MassList")?.Elements("MassListRecord").ToList();

            if (massListRecords == null)
            {
                return -1;
            }

            return massListRecords.Count;
        }
    }
}
