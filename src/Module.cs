/*
 * Registers the data-process services with Autofac. Every resolution of IDataProcessManager gets a
 * new DataProcessManager, so each one has its own process state, while IActionQueueManager
 * resolves to one shared ActionQueueManager per container.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Brimerel.Xcalibur.Service.Contracts.DataProcess;

namespace Brimerel.Xcalibur.Service.Module.DataProcess
{
    [ExcludeFromCodeCoverage]
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<DataProcessManager>()
                .As<IDataProcessManager>();
            builder.RegisterType<ActionQueueManager>()
                .As<IActionQueueManager>().SingleInstance();
        }
    }
}
