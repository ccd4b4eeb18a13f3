/*
 * Drives an approval process instance forward when one of its step instances changes status. When
 * the pre-image status reason equals the InProgress value and the target sets Approved, the
 * lowest-ordered other open step of the same process instance is opened as PendingWithUser. If no
 * open step is left, the process instance is marked Approved instead. When the target sets
 * Rejected, every other open step is canceled with PrecedingStepRejected and the process instance
 * is marked Rejected. Execute picks the branch, NextStep and RejectStep query sibling steps
 * through Helper.GetRecordsByPaging, and both finish with UpdateStepInstanceState or
 * UpdateStatusReason writes.
 */
#region "using"

using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;

#endregion

namespace TelriNia.Xrm.PowerPack.PowerApproval.Plugins
{
    public class ApprovalStepInstanceStatus : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Queries and updates run as context.UserId, so sibling steps and the process instance
            // are read and written with the calling user's permissions.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            try
            {

                //Setting TLS Protocol Version to TLS 1.2 - Validate Link https://www.ssllabs.com/ssltest/analyze.html
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                tracingService.Trace(Resource_PowerApprovalPlugins.Strings_1714 + ServicePointManager.SecurityProtocol.ToString());

                Entity preImageEntity = null;
                Entity target = null;
                
                if (context.InputParameters.Contains(Resource_PowerApprovalPlugins.PluginParameters) && context.InputParameters[Resource_PowerApprovalPlugins.PluginParameters] is Entity)
                {
                    target = (Entity)context.InputParameters[Resource_PowerApprovalPlugins.PluginParameters];
                    tracingService.Trace(Resource_PowerApprovalPlugins.Strings_3228);
                }

                // Without an Entity target there is nothing to compare, so the plugin ends without
                // touching any record.
                if (target == null)
                {
                    return;
                }

                // if the entity does not contain the pre-image image, throw an exception and end execution
                if (!context.PreEntityImages.Contains(Resource_PowerApprovalPlugins.StepInstancePreImage) || context.PreEntityImages[Resource_PowerApprovalPlugins.StepInstancePreImage] == null)
                    throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Strings_2721);

                if (context.PreEntityImages.Contains(Resource_PowerApprovalPlugins.StepInstancePreImage))
                {
                    //Pre-Image
                    preImageEntity = context.PreEntityImages[Resource_PowerApprovalPlugins.StepInstancePreImage];
                    tracingService.Trace(Resource_PowerApprovalPlugins.Strings_3395);

                    // The process instance lookup receives both target and pre-image. The two
                    // status reads below each pass only one side, so the new and the old status
                    // reason are kept apart.
                    EntityReference entity = Helper.GetAttributeValue<EntityReference>
                        (Resource_PowerApprovalPlugins.ApprovalProcessInstance, target, preImageEntity);

                    // A step instance with no process instance cannot advance or reject anything,
                    // so the save is stopped.
                    if (entity == null)
                    {
                        throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Exception_130);
                    }

                    OptionSetValue targetStatusReason = Helper.GetAttributeValue<OptionSetValue>
                        (Resource_PowerApprovalPlugins.StatusCode, target, null);

                    OptionSetValue preImageStatusReason = Helper.GetAttributeValue<OptionSetValue>
                        (Resource_PowerApprovalPlugins.StatusCode, null, preImageEntity);


                    // If either status read yields null, .Value throws here and the generic catch
                    // below wraps the error.
                    tracingService.Trace(
                        Resource_PowerApprovalPlugins.Strings_3592
                        + preImageStatusReason.Value
                        + Resource_PowerApprovalPlugins.Strings_3659
                        + targetStatusReason.Value);

                    // Only these two transitions cause writes; every other pair of old and new
                    // status reasons falls through with no changes.
                    if (preImageStatusReason.Value == (int)Enums.ApprovalProcessInstanceStatusCode.InProgress &&
                        targetStatusReason.Value == (int)Enums.ApprovalStepInstanceStatusCode.Approved)
                    {
                        tracingService.Trace(Resource_PowerApprovalPlugins.Strings_3740);
                        NextStep(tracingService, service, target, entity);
                    }
                    else if (preImageStatusReason.Value == (int)Enums.ApprovalProcessInstanceStatusCode.InProgress &&
                        targetStatusReason.Value == (int)Enums.ApprovalStepInstanceStatusCode.Rejected)
                    {
                        tracingService.Trace(Resource_PowerApprovalPlugins.Strings_3809);
                        RejectStep(service, target, entity);
                    }

                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Exceptions raised deliberately above are traced and rethrown with a prefix ahead
                // of the original message, keeping the original as the inner exception.
                tracingService.Trace(Resource_PowerApprovalPlugins.Strings_3878, ex);
                throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Strings_3128 + ex.Message, ex);
            }
            catch (Exception ex)
            {
                // Any other failure, including a null status value or a failed update, is wrapped
                // the same way with a different prefix.
                tracingService.Trace(Resource_PowerApprovalPlugins.Strings_3989, ex);
                throw new InvalidPluginExecutionException(Resource_PowerApprovalPlugins.Strings_1791 + ex.Message, ex);
            }
        }

        /// <summary>
        /// NextStep
        /// </summary>
        /// <param name="service">Org Svc</param>
        /// <param name="target">Step Instance</param>
        /// <param name="entityProcessInstance">Process Instance</param>
        private static void NextStep(ITracingService tracingService, IOrganizationService service, Entity target, EntityReference entityProcessInstance)
        {
            // Selects the other step instances of the same process instance that are still Open,
            // sorted by execution order ascending. With open siblings ordered 3 and 5, the one
            // ordered 3 comes first and is the one activated.
            QueryExpression installExpression = new QueryExpression(Resource_PowerApprovalPlugins.Entity_529);
            installExpression.ColumnSet =
                new ColumnSet(
                    Resource_PowerApprovalPlugins.ApprovalStepInstanceColumn,
                    Resource_PowerApprovalPlugins.StepInstanceExecutionOrder,
                    Resource_PowerApprovalPlugins.ApprovalBase);
            installExpression.Criteria.AddCondition(Resource_PowerApprovalPlugins.ApprovalProcessInstance, ConditionOperator.Equal, entityProcessInstance.Id);
            installExpression.Criteria.AddCondition(
                Resource_PowerApprovalPlugins.ApprovalStepInstanceBase, ConditionOperator.NotEqual, target.Id);
            installExpression.Criteria.AddCondition(
                Resource_PowerApprovalPlugins.StepState, ConditionOperator.Equal, (int)Enums.ApprovalProcessStepInstanceState.Open);
            installExpression.AddOrder(
                Resource_PowerApprovalPlugins.StepInstanceExecutionOrder, OrderType.Ascending);
            installExpression.NoLock = true;

            // Get Record
            var collection = Helper.GetRecordsByPaging(service, installExpression);

            // An empty result means the approved step was the last open one, so the approval moves
            // up to the process instance itself.
            if (collection.Count > 0)
            {
                // Update Next Step
                tracingService.Trace(
                    Resource_PowerApprovalPlugins.Strings_4017
                    + collection.First().Id);

                // Only the first row is updated. Later steps keep their values until a further
                // approval makes them the first open sibling.
                UpdateStepInstanceState(service, collection.First().Id, Enums.ApprovalProcessStepInstanceState.Open, Enums.ApprovalStepInstanceStatusCode.PendingWithUser);
            }
            else
            {
                //Complete Approval Process Step
                UpdateStatusReason(service, entityProcessInstance, Enums.ApprovalStepInstanceStatusCode.Approved);
            }

        }

        /// <summary>
        /// UpdateStatusReason
        /// </summary>
        /// <param name="service">Org Svc</param>
        /// <param name="entityProcessInstance">Process Instance</param>
        /// <param name="approvalStepInstanceStatusCode">Enum</param>
        private static void UpdateStatusReason(IOrganizationService service, EntityReference entityProcessInstance, Enums.ApprovalStepInstanceStatusCode approvalStepInstanceStatusCode)
        {
            // The update entity carries only the id and the status column, so other columns of the
            // process instance are left as they are.
            Entity entity = new Entity(entityProcessInstance.LogicalName);
            entity.Id = entityProcessInstance.Id;
            entity[Resource_PowerApprovalPlugins.ProcessInstanceStatusCode] = new OptionSetValue((int)approvalStepInstanceStatusCode);

            service.Update(entity);
        }

        /// <summary>
        /// UpdateStepInstanceState
        /// </summary>
        /// <param name="service">svc</param>
        /// <param name="approvalProcessStepInstanceId">Guid</param>
        /// <param name="stateCode">state</param>
        /// <param name="approvalStepInstanceStatusCode">status</param>
        private static void UpdateStepInstanceState(IOrganizationService service, Guid approvalProcessStepInstanceId, Enums.ApprovalProcessStepInstanceState stateCode, Enums.ApprovalStepInstanceStatusCode approvalStepInstanceStatusCode)
        {
            // The record is identified by writing the id into ApprovalStepInstanceBase, the same
            // column the queries compare against target.Id, rather than through entity.Id. State
            // and status reason are then written together in one Update call.
            Entity entity = new Entity();
            entity.LogicalName = Resource_PowerApprovalPlugins.Entity_529;

            entity.Attributes[Resource_PowerApprovalPlugins.ApprovalStepInstanceBase] = approvalProcessStepInstanceId;
            entity.Attributes[Resource_PowerApprovalPlugins.StepState] = new OptionSetValue((int)stateCode);
            entity.Attributes[Resource_PowerApprovalPlugins.StatusCode] = new OptionSetValue((int)approvalStepInstanceStatusCode);

            service.Update(entity);
        }

        /// <summary>
        /// RejectStep
        /// </summary>
        /// <param name="service">Svc</param>
        /// <param name="target">Step Instance</param>
        /// <param name="entityProcessInstance">Process Instance</param>
        private static void RejectStep(IOrganizationService service, Entity target, EntityReference entityProcessInstance)
        {
            // Uses the same filter as NextStep but has no ordering, because every matching open
            // step is canceled whatever its position.
            QueryExpression installExpression = new QueryExpression(Resource_PowerApprovalPlugins.Entity_529);
            installExpression.ColumnSet = new ColumnSet(Resource_PowerApprovalPlugins.StepInstanceExecutionOrder,
                                                            Resource_PowerApprovalPlugins.ApprovalBase);

            installExpression.Criteria.AddCondition(Resource_PowerApprovalPlugins.ApprovalProcessInstance, ConditionOperator.Equal, entityProcessInstance.Id);
            installExpression.Criteria.AddCondition(Resource_PowerApprovalPlugins.ApprovalStepInstanceBase, ConditionOperator.NotEqual, target.Id);
            installExpression.Criteria.AddCondition(Resource_PowerApprovalPlugins.StepState, ConditionOperator.Equal, (int)Enums.ApprovalProcessStepInstanceState.Open);
            installExpression.NoLock = true;

            List<Entity> collection = Helper.GetRecordsByPaging(service, installExpression);

            // A null or empty result only skips the loop; the process instance is still marked
            // Rejected afterwards.
            if (collection != null && collection.Count > 0)
            {
                // Each open sibling costs its own Update call, so three open siblings mean four
                // updates in total once the process instance is written.
                foreach (var record in collection)
                {
                    UpdateStepInstanceState(
                            service,
                            record.Id,
                            Enums.ApprovalProcessStepInstanceState.Canceled,
                            Enums.ApprovalStepInstanceStatusCode.PrecedingStepRejected);
                }
            }
            //Reject the Step
            UpdateStatusReason(service, entityProcessInstance, Enums.ApprovalStepInstanceStatusCode.Rejected);

        }

    }
}
