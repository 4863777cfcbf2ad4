namespace Brimerel.Xcalibur.Common.Models
{
    public enum InjectionStatus
    {
        PostAcquisition,
        PostAcquisitionCompleted
    }

    public enum WorkflowTiming
    {
        PostAcquisition
    }
}

namespace Brimerel.Xcalibur.Common.Models.Workflow
{
    /// <summary>
    /// The host's workflow context; this module only passes it through.
    /// </summary>
    public abstract class WorkflowContextBase
    {
    }
}
