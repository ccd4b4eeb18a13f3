// Stand-in for the CRM plug-in pipeline: the execution context, the tracer and the service
// provider that the pipeline hands to IPlugin.Execute.
using System;
using System.Globalization;
using Microsoft.Xrm.Sdk;

namespace CrmStandIn
{
    public class PluginExecutionContext : IPluginExecutionContext
    {
        public int Stage { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        /// <summary>
        /// Depth stays 0 unless set, while the platform gives 1 to an operation not started by
        /// another plug-in.
        /// </summary>
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; set; } = new ParameterCollection();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; set; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; set; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; }
    }

    public class ConsoleTracer : ITracingService
    {
        public void Trace(string format, params object[] args)
        {
            Console.WriteLine(args == null ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }

    public class PipelineServiceProvider : IServiceProvider
    {
        private readonly IPluginExecutionContext context;
        private readonly IOrganizationServiceFactory factory;
        private readonly ITracingService tracer;

        public PipelineServiceProvider(IPluginExecutionContext context, IOrganizationServiceFactory factory, ITracingService tracer)
        {
            this.context = context;
            this.factory = factory;
            this.tracer = tracer;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext)) return context;
            if (serviceType == typeof(IOrganizationServiceFactory)) return factory;
            if (serviceType == typeof(ITracingService)) return tracer;
            // Any other service, such as the service-endpoint notification service, gives null
            // here, while the platform supplies it.
            return null;
        }
    }
}
