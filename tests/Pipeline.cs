/*
 * Gives the tests one organisation service to seed rows into and to run plug-ins against. Run
 * builds the execution context and calls IPlugin.Execute. Refusal and All inspect what came out.
 */
using CrmStandIn;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerApproval.Tests
{
    /// <summary>
    /// Runs a plug-in through IPlugin.Execute as the pipeline would, on the stand-in organisation.
    /// </summary>
    internal class Pipeline
    {
        public readonly OrganizationService Org = new OrganizationService();

        public Pipeline()
        {
            // Step instance rows are keyed by activityid.
            Org.DeclarePrimaryIdAttribute("poappr_approvalprocessstepinstance", "activityid");
        }

        /// <summary>
        /// Returns what the plug-in throws, or null.
        /// </summary>
        public Exception Run(IPlugin plugin, string message, int stage, Entity target, string imageName = null, Entity image = null)
        {
            // Every run gets a new random calling user, so no test depends on a particular UserId.
            var context = new PluginExecutionContext { MessageName = message, Stage = stage, PrimaryEntityName = target.LogicalName, PrimaryEntityId = target.Id, UserId = Guid.NewGuid() };
            context.InputParameters["Target"] = target;
            // A null imageName leaves PreEntityImages empty, which is how the tests run a plug-in
            // that has no pre-image.
            if (imageName != null) context.PreEntityImages[imageName] = image;
            return Record.Exception(() => plugin.Execute(new PipelineServiceProvider(context, Org, new ConsoleTracer())));
        }

        public static string Refusal(Exception thrown)
        {
            // Fails the test unless the exception is exactly an InvalidPluginExecutionException,
            // including when nothing was thrown.
            return Assert.IsType<InvalidPluginExecutionException>(thrown).Message;
        }

        public List<Entity> All(string entityName)
        {
            return Org.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }).Entities.ToList();
        }
    }
}
