/*
 * Validates an approval step record before it is saved. It reads the linked entity reference,
 * approval name and execution order from the incoming target, and on Update it also passes the
 * pre-image. It refuses the save when another step record for the same entity already has that
 * execution order. Otherwise it rewrites the approval name by formatting it together with the
 * linked record's name. Execute owns the flow, and GetStepsWithSameExecutionOrder supplies the
 * duplicate query. Every failure is traced and rethrown as an InvalidPluginExecutionException with
 * a prefixed message.
 */
#region "using"

using System;
using System.Net;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Globalization;

#endregion

namespace TelriNia.Xrm.PowerPack.PowerApproval.Plugins
{
    public class ApprovalStepDuplicate : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));            
            // The service is created for context.UserId, so the duplicate query and the name
            // lookup below run with the calling user's permissions.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            try
            {
                //Setting TLS Protocol Version to TLS 1.2 - Validate Link https://www.ssllabs.com/ssltest/analyze.html
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                tracingService.Trace(Resource_PowerApprovalPlugins.Strings_1714 + ServicePointManager.SecurityProtocol.ToString());

                Entity target = null;
                Entity preImageEntity = null;
                string approvalName = string.Empty;

                if (context.InputParameters.Contains(Resource_PowerApprovalPlugins.PluginParameters) && context.InputParameters[Resource_PowerApprovalPlugins.PluginParameters] is Entity)
                {
                    target = (Entity)context.InputParameters[Resource_PowerApprovalPlugins.PluginParameters];
                }

                // Without an Entity under the expected input parameter, such as a message that
                // carries an EntityReference instead, nothing is validated or changed.
                if (target == null) return;

                // On Update the target carries only the changed columns, so a pre-image is
                // required and its absence stops the save. For any other message preImageEntity
                // stays null.
                if (context.MessageName.Equals(Enums.MessageName.Update.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    if (context.PreEntityImages.Contains(Resource_PowerApprovalPlugins.PreEntityImage))
                    {
                        tracingService.Trace(Resource_PowerApprovalPlugins.Strings_2622);
                        preImageEntity = context.PreEntityImages[Resource_PowerApprovalPlugins.PreEntityImage];
                    }
                    else
                    {
                        throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Strings_2721);
                    }
                }

                // Each of the three values is read with both the target and the pre-image passed
                // in; outside Update the pre-image argument is null.
                EntityReference entity = Helper.GetAttributeValue<EntityReference>(
                                            Resource_PowerApprovalPlugins.Entity,
                                            target,
                                            preImageEntity);

                approvalName = Helper.GetAttributeValue<string>(
                                                            Resource_PowerApprovalPlugins.ApprovalName,
                                                            target,
                                                            preImageEntity);

                int? executionOrder = Helper.GetAttributeValue<int?>(
                                                           Resource_PowerApprovalPlugins.ExecutionOrder,
                                                            target,
                                                            preImageEntity);

                // The entity reference and the execution order are both mandatory, and a missing
                // one ends the save before any query runs.
                if (entity == null)
                {
                    throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Exception_130);
                }

                tracingService.Trace(Resource_PowerApprovalPlugins.Strings_2873);

                if (!executionOrder.HasValue)
                {

                    throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Strings_2930);
                }

                // The current record's id is excluded, so an update that keeps its own order is
                // not reported as a duplicate of itself. Any returned row means a sibling step
                // already holds this order: saving order 2 while another step of the same entity
                // has 2 is refused.
                EntityCollection collection
                    = GetStepsWithSameExecutionOrder(service, context.PrimaryEntityId, entity, executionOrder);

                if (collection != null && collection.Entities.Count > 0)
                {
                    throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Exception_138);
                }

                // The name is rewritten only when one was supplied. entity is replaced by the
                // result of Helper.GetNameForEntityRef, and the Name of that result is what goes
                // into the formatted value.
                if (entity != null && !string.IsNullOrEmpty(approvalName))
                {
                    entity = Helper.GetNameForEntityRef(service, entity, Resource_PowerApprovalPlugins.ApprovalName);
                    string approvalNameEntity = string.Format(CultureInfo.InvariantCulture,
                                                               Resource_PowerApprovalPlugins.Strings_3032,
                                                               approvalName,
                                                               entity.Name);

                    // Values longer than 255 characters are cut to 255, so a 300-character name is
                    // stored as its first 255 characters.
                    target.Attributes[Resource_PowerApprovalPlugins.ApprovalName] = approvalNameEntity.Length > 255 ? approvalNameEntity.Substring(0, 255) : approvalNameEntity;
                }

            }
            catch (InvalidPluginExecutionException ex)
            {
                // Exceptions raised by the checks above are traced and rethrown with a prefix in
                // front of the original message, which is kept as the inner exception.
                tracingService.Trace(Resource_PowerApprovalPlugins.Strings_3051, ex);
                throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Strings_3128 + ex.Message, ex);
            }
            catch (Exception ex)
            {
                tracingService.Trace(Resource_PowerApprovalPlugins.Strings_3253, ex);
                // Any other failure, such as a query fault, is wrapped the same way with a
                // different prefix, so callers always receive InvalidPluginExecutionException.
                throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Strings_1791 + ex.Message, ex);
            }
        }

        /// <summary>
        /// GetStepsWithSameExecutionOrder
        /// </summary>
        /// <param name="crmService">Svc</param>
        /// <param name="currentStepId">Id</param>
        /// <param name="entityReference">Reference</param>
        /// <param name="executionOrder">Execution Order</param>
        /// <returns>EntityCollection</returns>
        private static EntityCollection GetStepsWithSameExecutionOrder(IOrganizationService crmService, Guid currentStepId, EntityReference entityReference, int? executionOrder)
        {
            // Matches step records whose execution order and linked entity equal the given values
            // and whose id differs from currentStepId. No ColumnSet is set, so only record ids
            // come back, which is enough for the caller's count check. The caller has already
            // ensured that executionOrder has a value.
            QueryExpression query = new QueryExpression(Resource_PowerApprovalPlugins.Entity_383);
            query.Criteria.AddCondition(Resource_PowerApprovalPlugins.ExecutionOrder, ConditionOperator.Equal, executionOrder);
            query.Criteria.AddCondition(Resource_PowerApprovalPlugins.Entity, ConditionOperator.Equal, entityReference.Id);
            query.Criteria.AddCondition(Resource_PowerApprovalPlugins.Primary_Entity_Id, ConditionOperator.NotEqual, currentStepId);
            query.Criteria.AddCondition(Resource_PowerApprovalPlugins.Entity, ConditionOperator.Equal, entityReference.Id);
            query.NoLock = true;
            return crmService.RetrieveMultiple(query);
        }

    }
}
