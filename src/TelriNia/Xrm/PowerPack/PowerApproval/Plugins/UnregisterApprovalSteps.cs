/// <summary>
/// UnregisterApprovalSteps Plugin.
/// </summary>    
namespace TelriNia.Xrm.PowerPack.PowerApproval.Plugins
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;

    /// <summary>
    /// UnregisterApprovalSteps Plugin.
    /// </summary>    
	public class UnregisterApprovalSteps : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            // The execution context carries the stage and the pre-images that the checks below
            // read. The organization service is created for context.UserId, so every step, image
            // and attribute delete below runs under that user's identity.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Every failure inside is rethrown as InvalidPluginExecutionException, the exception
            // type a Dynamics plug-in uses to report an error to the caller. Plain exceptions gain
            // an "Exception in plugin: " prefix on the way out.
            try
            {
                // The pre-image must be registered under the name in ENABLEAPPROVALPREIMAGENAME
                // and be non-null. Otherwise the NOPREIMAGE text is thrown as a plain Exception
                // before any stage check or deletion, and it reaches the caller through the second
                // catch with the prefix added.
                if (!context.PreEntityImages.Contains(PluginConstants.ENABLEAPPROVALPREIMAGENAME) || context.PreEntityImages[PluginConstants.ENABLEAPPROVALPREIMAGENAME] == null)
                {
                    throw new Exception(PluginConstants.EXCEPTION_CONTEXT_NOPREIMAGE);
                }

                Entity preEntity = context.PreEntityImages[PluginConstants.ENABLEAPPROVALPREIMAGENAME];

                tracingService.Trace("start", new object[0]);
                
                // Stage is appended right after "context" with no separator, so stage 10, for
                // example, traces as "context10".
                tracingService.Trace("context" + context.Stage.ToString(), new object[0]);

                // At any stage other than pre-validation the plug-in only traces and returns
                // without deleting anything.
                if (context.Stage == (int)Enums.SdkStepStage.PreValidation)
                {
                    // Plug-in steps are removed before any attribute is touched. If a step
                    // deletion throws, DeleteAttributes is never reached and every field stays on
                    // its entity.
                    DeletePluginSteps(service, tracingService);
                    tracingService.Trace("delete steps complete", new object[0]);

                    // Removes the approval fields from each monitored entity, together with that
                    // entity's EnableForApproval Create step and the shared
                    // ApprovalStepInstanceStatus Create step.
                    DeleteAttributes(service, tracingService);
                }
            }
            catch (InvalidPluginExecutionException ipee)
            {
                // The message is kept unchanged and the original exception is attached as the
                // inner exception, so the caller sees the same text.
                tracingService.Trace("Exception: {0}", ipee.ToString());
                throw new InvalidPluginExecutionException(ipee.Message, ipee);
            }
            catch (Exception ex)
            {
                // Any other exception is converted here, including those thrown for a non-Success
                // helper result and for a missing pre-image. The original is kept as the inner
                // exception.
                tracingService.Trace("Exception in plugin: {0}", ex.ToString());
                throw new InvalidPluginExecutionException("Exception in plugin: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Deletes the plugin steps.
        /// </summary>
        /// <param name="orgSvc">The organization service.</param>
        /// <param name="trace">The tracing service.</param>
        private static void DeletePluginSteps(IOrganizationService orgSvc, ITracingService trace)
        {
            // Holds the status string the delete helper returns. Any value other than the exact
            // text "Success" aborts the method.
            string returnString = string.Empty;
            Guid pluginStepId;
            Guid createStepId;
            EntityCollection entities = new EntityCollection();
            EntityCollection createSteps = new EntityCollection();
            // Key and value are the same type name, and both are passed to the step lookup.
            // Dictionary.Add throws on a repeated key, so each name may appear only once. The
            // UnregisterApprovalSteps type name is not in the list, so its own step is left
            // registered.
            IDictionary<string, string> pluginStepdefinitions = new Dictionary<string, string>();
            pluginStepdefinitions.Add(PluginConstants.APPROVALPROCESSENGINE_PLUGINTYPENAME, PluginConstants.APPROVALPROCESSENGINE_PLUGINTYPENAME);
            pluginStepdefinitions.Add(PluginConstants.APPROVALENTITYLIST_PLUGINTYPENAME, PluginConstants.APPROVALENTITYLIST_PLUGINTYPENAME);
            pluginStepdefinitions.Add(PluginConstants.APPROVALSTEPDUPLICATE_PLUGINTYPENAME, PluginConstants.APPROVALSTEPDUPLICATE_PLUGINTYPENAME);
            pluginStepdefinitions.Add(PluginConstants.APPROVALSTEPINSTANCESTATUS_PLUGINTYPENAME, PluginConstants.APPROVALSTEPINSTANCESTATUS_PLUGINTYPENAME);
            // For each plug-in type, both its Update step and its Create step are looked up before
            // either one is deleted.
            foreach (KeyValuePair<string, string> pair in pluginStepdefinitions)
            {
                entities = Helper.Plugin.GetMessageProcessingStep(orgSvc, pair.Key, pair.Value, "Update");
                createSteps = Helper.Plugin.GetMessageProcessingStep(orgSvc, pair.Key, pair.Value, "Create");                
                // The Update step is deleted only when the lookup returns exactly one match. Zero
                // or several matches leave the steps in place and raise no error.
                if (entities.Entities.Count == 1)
                {
                    pluginStepId = (Guid)(entities.Entities[0].Attributes["sdkmessageprocessingstepid"]);
                    // A non-Success result throws at once, so the types later in the loop and the
                    // whole attribute phase are skipped.
                    returnString = Helper.Plugin.DeleteStepProcessing(orgSvc, pluginStepId);
                    if (returnString != "Success")
                        throw new Exception("Error deleting plugin steps message bus:" + returnString);
                }

                // The Create step is handled the same way, except that it carries an image. The
                // first image returned is deleted before the step itself, and any further images
                // are not deleted.
                if (createSteps.Entities.Count == 1)
                {
                    createStepId = (Guid)createSteps.Entities[0].Attributes["sdkmessageprocessingstepid"];
                    EntityCollection ec = Helper.Plugin.GetMessageImage(orgSvc, createStepId);
                    if (ec.Entities.Count > 0)
                    {
                        Entity imageEntity = ec.Entities[0];
                        orgSvc.Delete("sdkmessageprocessingstepimage", imageEntity.Id);
                    }
                    returnString = Helper.Plugin.DeleteStepProcessing(orgSvc, createStepId);

                    if (returnString != "Success")
                        throw new Exception("Error deleting plugin steps message bus:" + returnString);
                }
            }
        }

        /// <summary>
        /// Deletes the attributes.
        /// </summary>
        /// <param name="orgSvc">The organization service.</param>
        /// <param name="trace">The tracing service.</param>
        private static void DeleteAttributes(IOrganizationService orgSvc, ITracingService trace)
        {
            trace.Trace("Begin Delete Plugin Fields....", new object[0]);

            // One batch object is reused for every entity. ContinueOnError false stops the batch
            // at the first failing request. ReturnResponses false means Responses holds only
            // faulted items, which is why the fault check below reads Responses[0].
            ExecuteMultipleRequest requestWithResults = new ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = false,
                    ReturnResponses = false
                },
                // Create an empty organization request collection.
                Requests = new OrganizationRequestCollection()
            };

            // If the list of names is empty, the loop never runs, and neither do the per-entity
            // step removals inside it.
            List<string> CRMEntityNames = RetrieveRelatedEntities(orgSvc);
            // Only the keys of this map are used here. The AttributeTypeCode values play no part
            // in deletion.
            Dictionary<string, AttributeTypeCode> fieldsNeeded = Helper.GetFieldsNeeded();

            foreach (string sEntityName in CRMEntityNames)
            {
                DeleteAttributeRequest deleteRequest = null;

                trace.Trace("Check if approvalstatus field already exist if so remove it first", new object[0]);
                // The entity's EnableForApproval Create step and its image are removed before any
                // of its fields are queued for deletion.
                RemoveEnableForApprovalCreateStep(orgSvc, sEntityName);

                trace.Trace("Remove Custom fields from Entity...", new object[0]);
                // Current metadata is read so that delete requests are queued only for fields that
                // actually exist on the entity.
                List<AttributeMetadata> availableAttributes = Helper.GetAllAttributeMetadata(orgSvc, sEntityName);
                List<DeleteAttributeRequest> pluginRequestCollection = new List<DeleteAttributeRequest>();

                foreach (var attr in fieldsNeeded)
                {
                    // Names are compared ignoring case. A needed key such as ApprovalStatus still
                    // matches an existing approvalstatus attribute, and a key with no match is
                    // skipped.
                    AttributeMetadata matchAtt = availableAttributes.Find((AttributeMetadata attribute) => attribute.LogicalName.Equals(attr.Key, StringComparison.OrdinalIgnoreCase));
                    if (matchAtt != null)
                    {
                        // Only four keys produce a request, and each uses its lower-case literal
                        // as LogicalName. Any other key in fieldsNeeded may match an attribute but
                        // is never deleted. Example: an entity with approvalstatus and
                        // approvalpath gets two queued requests.
                        if (attr.Key.Equals("approvalstatus", StringComparison.OrdinalIgnoreCase))
                        {
                            deleteRequest = new DeleteAttributeRequest();
                            deleteRequest.EntityLogicalName = sEntityName;
                            deleteRequest.LogicalName = "approvalstatus";
                            requestWithResults.Requests.Add(deleteRequest);
                        }
                        else if (attr.Key.Equals("invokeapproval", StringComparison.OrdinalIgnoreCase))
                        {
                            deleteRequest = new DeleteAttributeRequest();
                            deleteRequest.EntityLogicalName = sEntityName;
                            deleteRequest.LogicalName = "invokeapproval";
                            requestWithResults.Requests.Add(deleteRequest);
                        }
                        else if (attr.Key.Equals("approvalpath", StringComparison.OrdinalIgnoreCase))
                        {
                            deleteRequest = new DeleteAttributeRequest();
                            deleteRequest.EntityLogicalName = sEntityName;
                            deleteRequest.LogicalName = "approvalpath";
                            requestWithResults.Requests.Add(deleteRequest);
                        }
                        else if (attr.Key.Equals("inapprovalprocess", StringComparison.OrdinalIgnoreCase))
                        {
                            deleteRequest = new DeleteAttributeRequest();
                            deleteRequest.EntityLogicalName = sEntityName;
                            deleteRequest.LogicalName = "inapprovalprocess";
                            requestWithResults.Requests.Add(deleteRequest);
                        }
                    }
                }

                // An entity that has none of the four fields sends no request at all.
                if (requestWithResults.Requests.Count > 0)
                {
                    ExecuteMultipleResponse responseWithResults = (ExecuteMultipleResponse)orgSvc.Execute(requestWithResults);
                    // The first fault's message is thrown as an InvalidPluginExecutionException.
                    // Because ContinueOnError is false, no later request in that batch is run, and
                    // the remaining entities are not processed.
                    if (responseWithResults.IsFaulted)
                        throw new InvalidPluginExecutionException(responseWithResults.Responses[0].Fault.Message);
                    // Clearing is needed because the batch object is shared across iterations.
                    // Without it, the next entity would resend these deletes.
                    requestWithResults.Requests.Clear();
                }

                trace.Trace("Remove Plugin Steps for Delete...", new object[0]);
                // This call does not use sEntityName, so the same step search is repeated once for
                // each monitored entity.
                RemovePluginCreateDeleteSteps(orgSvc, trace);
            }
        }

        /// <summary>
        /// Retrieves the related entities.
        /// </summary>
        /// <param name="orgSvc">The organization service.</param>
        /// <returns>A list of CRM entity names.</returns>
        private static List<string> RetrieveRelatedEntities(IOrganizationService orgSvc)
        {
            List<string> CRMEntityNames = new List<string>();
            // The FetchXML returns only mdm_name for every mdm_monitoredentity record, ordered
            // ascending by name. The returned list keeps that order.
            string fetchQuery = @" 
                            <fetch mapping='logical'>
                                <entity name='mdm_monitoredentity'>
                                    <attribute name='mdm_name' />
                                     <order attribute='mdm_name' descending='false' />
                                  </entity>
                            </fetch>";

            // The caller uses each returned name as an entity logical name, so each record yields
            // one entity.
            EntityCollection ec = orgSvc.RetrieveMultiple(new FetchExpression(fetchQuery));
            foreach (Entity e in ec.Entities)
            {
                // The platform leaves null attributes out of the collection, so the indexer throws
                // if a record has no mdm_name value.
                CRMEntityNames.Add(e.Attributes["mdm_name"].ToString());
            }

            return CRMEntityNames;
        }
        
        /// <summary>
        /// Removes the EnableForApproval Create step of the entity.
        /// </summary>
        /// <param name="orgSvc">The organization service.</param>
        /// <param name="entityName">Name of the entity.</param>
        private static void RemoveEnableForApprovalCreateStep(IOrganizationService orgSvc, string entityName)
        {
            string returnString = string.Empty;
            Guid pluginStepId;            
            EntityCollection entities = new EntityCollection();

            // The entity name and the fixed text EnableForApproval are passed to the step lookup
            // for the Create message.
            entities = Helper.Plugin.GetMessageProcessingStep(orgSvc, entityName,"EnableForApproval", "Create");
            // Exactly one match is required; otherwise nothing is deleted and no error is raised.
            // When the step is found, its first image is deleted before the step. A non-Success
            // result throws and stops DeleteAttributes for all remaining entities.
            if (entities.Entities.Count == 1)
            {
                pluginStepId = (Guid)(entities.Entities[0].Attributes["sdkmessageprocessingstepid"]);
                EntityCollection ec = Helper.Plugin.GetMessageImage(orgSvc, pluginStepId);
                if (ec.Entities.Count > 0)
                {
                    Entity imageEntity = ec.Entities[0];
                    orgSvc.Delete("sdkmessageprocessingstepimage", imageEntity.Id);
                }
                returnString = Helper.Plugin.DeleteStepProcessing(orgSvc, pluginStepId);
                if (returnString != "Success")
                    throw new Exception("Error deleting plugin steps message bus:" + returnString);
            }
        }

        /// <summary>
        /// Removes the plugin create delete steps.
        /// </summary>
        /// <param name="orgSvc">The organization service.</param>
        /// <param name="trace">The trace.</param>
        private static void RemovePluginCreateDeleteSteps(IOrganizationService orgSvc, ITracingService trace)
        {
            // Only the Create message is looked up here; no step for any other message is searched
            // for.
            trace.Trace("Begin Plugin Removal from CRM...", new object[0]);

            string msgValue = string.Empty;
            EntityCollection entities = new EntityCollection();
            Guid entityid;

            // The lookup uses the fixed text "approval" and the full ApprovalStepInstanceStatus
            // type name. DeletePluginSteps instead passes its type-name constant twice.
            entities = Helper.Plugin.GetMessageProcessingStep(orgSvc, "approval", "TelriNia.Xrm.PowerPack.PowerApproval.ApprovalStepInstanceStatus", "Create");
            // The same rule applies as in the other removals: exactly one match is needed, its
            // first image is deleted first, then the step, and any non-Success result throws.
            if (entities.Entities.Count == 1)
            {
                entityid = (Guid)(entities.Entities[0].Attributes["sdkmessageprocessingstepid"]);
                EntityCollection ec = Helper.Plugin.GetMessageImage(orgSvc, entityid);
                if (ec.Entities.Count > 0)
                {
                    Entity imageEntity = ec.Entities[0];
                    orgSvc.Delete("sdkmessageprocessingstepimage", imageEntity.Id);
                }
                msgValue = Helper.Plugin.DeleteStepProcessing(orgSvc, entityid);
                if (msgValue != "Success")
                    throw new Exception("Error deleting plugin steps message bus:" + msgValue);
            }

            trace.Trace("End Plugin Removal from CRM...", new object[0]);
        }
    }
}
