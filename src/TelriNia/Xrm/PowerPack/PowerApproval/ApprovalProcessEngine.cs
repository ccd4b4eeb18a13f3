using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System.Globalization;

namespace TelriNia.Xrm.PowerPack.PowerApproval
{
    public class ApprovalProcessEngine : IPlugin
    {

        public void Execute(IServiceProvider serviceProvider)
        {

            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Every query, update and create below runs with the permissions of the user in
            // context.UserId.
            var service = factory.CreateOrganizationService(context.UserId);
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            try
            {
                // The license check runs before the target is inspected, so an invalid license
                // blocks every message this step is registered on, including updates that don't
                // approve anything.
                Helper.ValidatingLicense(serviceProvider);
            }
            catch (Exception ex)
            {
                tracer.Trace("The license has expired or is invalid! {0}", ex.Message);
                throw new InvalidPluginExecutionException(ex.Message);
            }

            try
            {
                // This sets the protocol for the whole process, not just this call, so every later
                // outbound connection in the same worker also uses TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                tracer.Trace("Setting Protocol to Tls12 " + System.Net.ServicePointManager.SecurityProtocol.ToString());

                tracer.Trace(context.MessageName);

                Entity PreApprovalRecord = null;
                Entity ApprovalRecord = null;
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    ApprovalRecord = (Entity)context.InputParameters["Target"];
                    tracer.Trace("found approval target.");
                }

                if (ApprovalRecord != null)
                {
                    // Without a pre-image registered under the name "PreUpdate", the plugin does
                    // nothing, even when the record is approved.
                    if (context.PreEntityImages.Contains("PreUpdate"))
                    {
                        PreApprovalRecord = context.PreEntityImages["PreUpdate"];
                        tracer.Trace("found approval target as preImage.");
                        int oldState = -1;
                        int newState = -1;

                        // Any update that reaches this point without pa_progress in the target
                        // throws and fails the save, even if no approval is happening.
                        if (ApprovalRecord.Attributes.Contains("pa_progress") && ApprovalRecord.GetAttributeValue<OptionSetValue>("pa_progress") != null)
                        {

                            newState = ApprovalRecord.GetAttributeValue<OptionSetValue>("pa_progress").Value;
                        }
                        else
                        {
                            //throw error , state should be provided for approval record.
                            //don't do anything without knowing state of approval.
                            throw new InvalidPluginExecutionException("Approval record state is not provided .");
                        }

                        if (PreApprovalRecord != null && PreApprovalRecord.Attributes.Contains("pa_progress"))
                        {

                            // If the pre-image has no pa_progress, oldState stays -1, so a record
                            // with no earlier state that is set straight to 4 still counts as a
                            // transition.
                            oldState = PreApprovalRecord.GetAttributeValue<OptionSetValue>("pa_progress").Value;
                        }

                        tracer.Trace("Old :\t" + oldState.ToString(CultureInfo.CurrentCulture) + "\t New :\t" + newState.ToString(CultureInfo.CurrentCulture));
                        //If pre-image state is same as new state --> return
                        if (oldState != newState && newState == 4)
                        {//Approved
                            tracer.Trace("state changed to Approved");
                            EngineStart(tracer, service, PreApprovalRecord, ApprovalRecord);
                        }
                        else
                        {
                            tracer.Trace("State didn't changed");
                            return;
                        }
                    }
                }                
            }
            catch (InvalidPluginExecutionException exception)
            {
                tracer.Trace("InvalidPluginExecutionException {0}", exception.ToString());
                // This rewraps the exception and keeps its message as is. Other exceptions get the
                // "Exception :: " prefix so the caller can tell the two apart.
                throw new InvalidPluginExecutionException(exception.Message, exception);
            }
            catch (Exception exc)
            {
                tracer.Trace("Exception {0}", exc.ToString());
                throw new InvalidPluginExecutionException("Exception :: " + exc.Message, exc);
            }
        }

        /// <summary>
        /// This method starts the process of assigning next approvals or generating notification on approval completion.
        /// </summary>
        /// <param name="tracer">instance of trace service</param>
        /// <param name="service">instance of crm serivce</param>
        /// <param name="preImageApprovalRecord">previous approval record</param>
        /// <param name="approvalRecord">current approval record</param>
        private static void EngineStart(ITracingService tracer, IOrganizationService service, Entity preImageApprovalRecord, Entity approvalRecord)
        {
            //Target approval record - Guid, lookup

            EntityReference targetReference = Helper.GetAttributeValue<EntityReference>("pa_regarding", approvalRecord, preImageApprovalRecord, null);
            EntityReference approver = Helper.GetAttributeValue<EntityReference>("pa_approver", approvalRecord, preImageApprovalRecord, null);
            EntityReference requester = Helper.GetAttributeValue<EntityReference>("pa_requestedby", approvalRecord, preImageApprovalRecord, null);
            // A missing level is treated as 0, so the update below writes 1 for it.
            int? currentLevel = Helper.GetAttributeValue<int?>("pa_level", approvalRecord, preImageApprovalRecord, null);

            if (!currentLevel.HasValue)
                currentLevel = 0;

            if (targetReference == null)
            {
                throw new InvalidPluginExecutionException("Regarding object not set on approval record");
            }

            if (approver == null)
            {
                throw new InvalidPluginExecutionException("Approver user not set on approval record");
            }

            if (requester == null)
            {
                throw new InvalidPluginExecutionException("Requested by user not set on approval record");
            }

            tracer.Trace("Returned currentLevel ::" + currentLevel.ToString());

            // If the query finds an approved record with a level above 0, the whole save is
            // rejected. When the highest approved level is 0 or nothing is found, it passes.
            bool laterLevelApproved = HasApprovedLaterLevel(service, approvalRecord.ToEntityReference());
                
            if (laterLevelApproved)
            {
                throw new InvalidPluginExecutionException("Not latest approval : make sure that the latest approval is approved.");
            }
            
            List<Entity> approvalWorkFlows = RetrieveApprovalFlowDetails(service, targetReference);

            // With no flow rows, neither the level nor any email changes. This also keeps an empty
            // batch from being sent.
            if (approvalWorkFlows.Count > 0)
            {
                tracer.Trace("Number of flow details :: {0}", approvalWorkFlows.Count.ToString());
                // The level is written before the emails are created. The emails use the level
                // from before the increment; for example, a record at 2 is updated to 3 and its
                // emails carry 2.
                IncreaseApprovalLevel(service, approvalRecord, currentLevel);
                SendDecisionMail(service, tracer, approvalRecord.ToEntityReference(), approver, requester, currentLevel, approvalWorkFlows);
            }
        }

        /// <summary>
        /// This method creates email records for the approval flow steps in one batch request.
        /// </summary>
        /// <param name="service">instance of crm service</param>
        /// <param name="tracer">instance of tracing service</param>
        /// <param name="currentApprovalRecord">reference of current approval record</param>
        /// <param name="approver">reference of the approver set on the approval record</param>
        /// <param name="requester">reference of the user who requested the approval</param>
        /// <param name="currentApprovalLevel">current level or hierarchial progression of the approval record</param>
        /// <param name="lstApprovalWorkFlow">list of approval flow</param>
        private static void SendDecisionMail(IOrganizationService service, ITracingService tracer, EntityReference currentApprovalRecord, EntityReference approver,            
                                             EntityReference requester, int? currentApprovalLevel, List<Entity> lstApprovalWorkFlow)
        {

            ExecuteMultipleRequest req = new ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = false,
                    ReturnResponses = false
                },
                Requests = new OrganizationRequestCollection()
            };

            foreach (Entity approvalFlow in lstApprovalWorkFlow)
            {
                #region Set data for email entity

                Entity email = new Entity();
                email.LogicalName = "email";
                // pa_cc is copied unchanged, so it must already hold a value the email's cc field
                // accepts.
                email.Attributes["cc"] = approvalFlow.Attributes["pa_cc"];
                email.Attributes["pa_level"] = currentApprovalLevel;
                email.Attributes["regardingobjectid"] = currentApprovalRecord;
                // An attribute the server returns without a value is absent from the row, and is
                // skipped like a null one.
                if (approvalFlow.GetAttributeValue<object>("pa_lastapprovalid") != null)
                {
                    email.Attributes["to"] = approvalFlow.Attributes["pa_lastapprovalid"];
                    // Only the row whose pa_regardingobjectid lookup is the current approval
                    // record is marked final.
                    if (approvalFlow.GetAttributeValue<EntityReference>("pa_regardingobjectid")?.Id == currentApprovalRecord.Id)
                    {
                        email.Attributes["pa_status"] = new OptionSetValue(561640000); //final
                    }
                    else
                    {
                        email.Attributes["pa_status"] = new OptionSetValue(1); //InProgress
                    }
                }

                tracer.Trace("Befor get value for email response and sender");
                // The row's own pa_lastapprovalid is the fixed approver that option 936710001 uses.
                EntityReference emailResponse = GetRecipientAndSender(service, tracer, approver, requester, approvalFlow.GetAttributeValue<object>("pa_lastapprovalid") as EntityReference, approvalFlow);

                if (emailResponse != null)
                {
                    tracer.Trace("email entity id ::", emailResponse.Id, emailResponse.LogicalName);
                    // Only a queue goes into pa_to and only a user goes into pa_from. A reference
                    // of any other type leaves both unset on that email.
                    if (emailResponse.LogicalName.Equals("queue", StringComparison.OrdinalIgnoreCase))
                    {
                        tracer.Trace("email entity id Recipient::{0}", emailResponse.Id);
                        email.Attributes["pa_to"] = emailResponse;
                    }
                    else if (emailResponse.LogicalName.Equals("systemuser", StringComparison.OrdinalIgnoreCase))
                    {
                        tracer.Trace("email entity id Sender::{0}", emailResponse.Id);
                       email.Attributes["pa_from"] = emailResponse;
                    }
                }
                // The requester has already been checked for null in EngineStart.
                if (requester != null)
                {
                    email.Attributes["pa_requestedby"] = requester;
                }
                #endregion

                tracer.Trace("Before Send Email");

                CreateRequest createRequest = new CreateRequest { Target = email };

                req.Requests.Add(createRequest);

            }
            // The whole batch stops at the first failed create because ContinueOnError is false,
            // and that fault is raised here. Since ReturnResponses is false, the response carries
            // no ids for the new emails.
            ExecuteMultipleResponse res = (ExecuteMultipleResponse)service.Execute(req);
            if (res.IsFaulted)
                throw new InvalidPluginExecutionException(res.Responses[0].Fault.Message);
        }

        /// <summary>
        /// gets either user or queue from approval flow record for email 'to'
        /// </summary>
        /// <param name="service">object of crm service</param>
        /// <param name="tracer">instance of tracing service</param>
        /// <param name="approver">reference of the approver</param>
        /// <param name="requester">reference of the user who requested the approval</param>
        /// <param name="fixedApprover">fixed user or queue set on the approval flow record</param>
        /// <param name="approvalFlow">approval flow record</param>
        /// <returns>entity reference of either user or queue</returns>
        private static EntityReference GetRecipientAndSender(IOrganizationService service, ITracingService tracer, EntityReference approver,
                                                             EntityReference requester, EntityReference fixedApprover, Entity approvalFlow)
        {
            EntityReference email = null;

            // Every flow row must have pa_lastapprovalref set. A row without it fails here before
            // any email is sent.
            OptionSetValue opset = (OptionSetValue)approvalFlow.Attributes["pa_lastapprovalref"];

            tracer.Trace("Opset.value::{0}", opset.Value);

            // Each option value picks a different source for the reference. Any value not listed
            // below throws, which stops the whole batch from being built.
            if (opset.Value == 936710003) //current record's previously approved owner
            {
                tracer.Trace("Before get PreviousApprovedID");
                email = GetUserOrQueueID(service, tracer, approver);
            }
            else if (opset.Value == 936710002) //user or team
            {
                tracer.Trace("Before get AccountTeamID");
                email = GetUserOrQueueID(service, tracer, requester);
            }
            else if (opset.Value == 936710001)//fixed user /queue referencee
            {
                tracer.Trace("Before get simpleQueueAndUserID");
                // For this option, the value used is the reference stored on the flow row itself.
                if (fixedApprover == null || fixedApprover.Id == Guid.Empty)
                {
                    throw new InvalidPluginExecutionException("Approver (user/queue) set on approval flow is null");
                }
                email = GetUserOrQueueID(service, tracer, fixedApprover);
            }
            else if (opset.Value == 936710000) // flow result
            {
                tracer.Trace("Before get flowresult");
                // For options 936710000 and 936710004, the reference is returned as stored. It is
                // not passed through the user-to-queue lookup.
                if (approvalFlow.GetAttributeValue<EntityReference>("pa_from") == null)
                {
                    throw new InvalidPluginExecutionException("approvalFlow result is null");
                }
                email = (EntityReference)approvalFlow.Attributes["pa_from"];
            }
            else if (opset.Value == 936710004)// lst approval flow result
            {
                tracer.Trace("Before get manager");
                if (approvalFlow.GetAttributeValue<EntityReference>("pa_to") == null)
                {
                    throw new InvalidPluginExecutionException("approvalFlow result is null");
                }
                email = (EntityReference)approvalFlow.Attributes["pa_to"];
            }
            else
            {
                throw new InvalidPluginExecutionException("No code is written to handle on what to do with user or queue given for approval");
            }
            return email;
        }

        /// <summary>
        /// retrieves details about user or queue from id cascaded as entity reference.
        /// </summary>
        /// <param name="service">object of crm service</param>
        /// <param name="tracer">instance of tracing service</param>
        /// <param name="id">entity refernece containing either user or queue</param>
        /// <returns>entity refernece containing queue</returns>
        private static EntityReference GetUserOrQueueID(IOrganizationService service, ITracingService tracer, EntityReference id)
        {
            EntityReference email = null;
            // The type names are compared case-sensitively. A reference of any other type resolves
            // to null and ends in the exception below.
            if (id.LogicalName == "systemuser")
            {
                tracer.Trace("Request user's queue to send request to ::{0}", id.Id);
                Entity user = service.Retrieve("systemuser", id.Id, new ColumnSet(new string[] { "systemuserid", "queueid" }));
                //user by himself - manager/queue
                if (user.Attributes.Contains("queueid"))
                {
                    if (user != null && user.Attributes["queueid"] != null)
                        email = (EntityReference)(user.Attributes["queueid"]);
                }
                else
                {
                    tracer.Trace("Request user's queue is not set ::{0}", id.Id);
                    throw new InvalidPluginExecutionException(string.Format("Queue is not set for user = {0}", id.Name));
                }
            }
            else if (id.LogicalName == "queue")
            {
                tracer.Trace("Request queue to send request to ::{0}", id.Id);
                // Retrieve throws if the queue does not exist, so the null test after it only
                // matters for the queueid value.
                Entity queue = service.Retrieve("queue", id.Id, new ColumnSet(new string[] { "queueid", "name" }));
                //queue - user
                if (queue != null && queue.Attributes["queueid"] != null)
                    email = new EntityReference("queue", (Guid)queue.Attributes["queueid"]);
            }
            // Both branches end here, so this method never returns null.
            if (email == null)
            {
                throw new InvalidPluginExecutionException(string.Format("Queue is not set for user = {0}", id.Id));
            }
            tracer.Trace("Request original queue/user={0} to queue/user ={1}", id.Id, email.Id);
            return email;
        }

        /// <summary>
        /// updates current level of the approval record.
        /// </summary>
        /// <param name="service">object of crm service</param>
        /// <param name="approvalRecord">approval record</param>
        /// <param name="currentLevel">current hierarchial level</param>
        private static void IncreaseApprovalLevel(IOrganizationService service, Entity approvalRecord, int? currentLevel)
        {
            Entity entity = new Entity(approvalRecord.LogicalName, approvalRecord.Id);
             // currentLevel always has a value here because EngineStart defaults it to 0, so the
             // sum is never null.
             entity["pa_level"] = currentLevel + 1;
            service.Update(entity);
        }

        /// <summary>
        /// gets all approval flows from the targetted record's entity
        /// </summary>
        /// <param name="service">object of crm service</param>
        /// <param name="myEntityReference">target refetence</param>
        /// <returns>list of approval flow entities</returns>
        private static List<Entity> RetrieveApprovalFlowDetails(IOrganizationService service, EntityReference myEntityReference)
        {
            var approvalFlowQuery = new QueryExpression("pa_approvalflow");
            ColumnSet set = new ColumnSet();

            set.AddColumns("pa_lastapprovalid", "pa_cc");
            set.AddColumns("pa_lastapprovalref", "pa_to");
            set.AddColumns("pa_from", "pa_regardingobjectid");
            set.AddColumns("pa_cc");
            approvalFlowQuery.ColumnSet = set;

            // The filter matches only the id, not the entity type of the regarding reference.
            approvalFlowQuery.Criteria.AddCondition("pa_regarding", ConditionOperator.Equal, myEntityReference.Id);
            // The emails are built in this order.
            approvalFlowQuery.AddOrder("pa_lastapprovalid", OrderType.Ascending);
            // NoLock reads without waiting on locks, so flow rows changed in another open
            // transaction may be seen in their uncommitted state.
            approvalFlowQuery.NoLock = true;

            // Paging collects all matching rows, not just the first page.
            return Helper.GetRecordsByPaging(service, approvalFlowQuery);

        }

        /// <summary>
        /// checks if a later approval of the record has already been approved
        /// </summary>
        /// <param name="service">object of crm service</param>
        /// <param name="myEntityReference">approval record</param>
        /// <returns></returns>
        private static bool HasApprovedLaterLevel(IOrganizationService service, EntityReference myEntityReference)
        {
            int count = 0;

            // The filter attribute is "pa_" followed by the approval record's logical name, and
            // {1} is its id. Only approvals already at progress 4 count, and top='1' with
            // descending order returns the highest such level.
            string fetchXML = @"<fetch top='1'>
                                  <entity name='pa_approval'>
                                    <attribute name='pa_level' alias='approvallevel' />
                                    <filter type='and'>
                                      <condition attribute='pa_{0}' operator='eq' value='{1}' />
                                      <condition attribute='pa_progress' operator='eq' value='4' />
                                    </filter>
                                    <order attribute='pa_level' descending='true' />
                                  </entity>
                                </fetch>";


            EntityCollection approvals = service.RetrieveMultiple(new FetchExpression(string.Format(CultureInfo.InvariantCulture, fetchXML,
             myEntityReference.LogicalName, myEntityReference.Id.ToString())));

            if (approvals != null && approvals.Entities.Count > 0)
            {
                // The aliased value is read as an int, so pa_level must be a whole-number column.
                if (approvals[0].Contains("approvallevel") && approvals[0]["approvallevel"] != null)
                    count = (int)((AliasedValue)approvals[0]["approvallevel"]).Value;
            }
            else
            {
                count = 0;
            }


            return count > 0;

        }
    }
}
