/*
 * Turns a record's approval-status change into schema and registration work on another entity.
 * Execute reads the target and a pre-image named PPPA_PreImage, and setup runs only when the
 * status moves from Draft to Registered. It then takes the entity name held on the record and runs
 * setup for that entity. Setup runs in a fixed order: the five approval fields are checked or
 * created first, so the form built afterwards names fields that already exist. One dictionary from
 * GetRequiredAttributes drives field creation, the step's filtering attribute and the form's rows.
 * If an approval form already exists, no step is registered and only the form is checked and, if
 * needed, created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;

namespace TelriNia.Xrm.PowerPack.PowerApproval.Plugins
{
    /// <summary>
    /// Each call builds its services fresh from the provider, and the class has no instance fields,
    /// so nothing carries over between executions.
    /// </summary>
    public class EnableForApproval : IPlugin
    {
        /// <summary>
        /// Calls are made as the user in context.UserId, so metadata changes and step creation need
        /// that user's privileges. Any failure inside the try, including the guard throws below, is
        /// traced and rethrown as InvalidPluginExecutionException.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Obtain the organization factory service from the service provider
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            // Use the factory to generate the Organization Service.
            IOrganizationService organizationService = factory.CreateOrganizationService(context.UserId);

            // Get a reference to the tracing service.
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Force TLS12 - TLS10 gets disabled and can cause SSL/TLS errors
            try
            {
                // ServicePointManager is static, so this assignment replaces the protocol set for
                // every later outbound connection in the same process, not only this plugin's.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                tracer.Trace("System.Net.ServicePointManager.SecurityProtocol: " + System.Net.ServicePointManager.SecurityProtocol.ToString());

                // Stays null unless the pre-image is registered; only then is it set and used.
                Entity pre = null;
                Entity target = null;

                // A Target that is an EntityReference rather than an Entity leaves target null,
                // and the method returns quietly.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    target = (Entity)context.InputParameters["Target"];
                }

                //Can't do much without a target
                if (target == null) return;

                // Without a pre-image registered under exactly this name, the whole block is
                // skipped and the call ends with no error, because the old status can't be known.
                if (context.PreEntityImages.Contains("PPPA_PreImage"))
                {
                    pre = context.PreEntityImages["PPPA_PreImage"];

                    // The target and the pre-image are both handed to the lookup. A null or empty
                    // result stops the run with an exception rather than a quiet return.
                    string entityName = Helper.GetAttributeValue<string>("ppp_fa_approvalentity", target, pre, null);

                    if (String.IsNullOrEmpty(entityName))
                        throw new Exception("Entity Name didn't return a valid value...");


                    // Traced before the status is checked, so it appears on every update that
                    // reaches here, even ones that end below with no change.
                    tracer.Trace("Entity ApprovalStatus was changed, n-to-n templates will be added for: {0}", new object[] { entityName });

                    // The new value is read from the target alone and the old value from the
                    // pre-image alone, so the comparison below sees the change made by this one
                    // update.
                    OptionSetValue newValue = Helper.GetAttributeValue<OptionSetValue>("ppp_fa_approvalstatus", target, null, null);
                    OptionSetValue oldValue = Helper.GetAttributeValue<OptionSetValue>("ppp_fa_approvalstatus", null, pre, null);

                    // Ends the run in three cases: the update does not carry the status (newValue
                    // null), the pre-image has none, or the status is set to its current value
                    // again.
                    if (newValue == null || oldValue == null || oldValue.Value == newValue.Value)
                        return;

                    // Only a change to Registered continues. Every other new value ends the run.
                    if (newValue.Value != (int)Enums.ApprovarEntityListStatuscodeValues.Registered)
                        return;

                    // Setup runs only for the move from Draft to Registered. Any other old
                    // value that moves to Registered is ignored.
                    if (oldValue.Value == (int)Enums.ApprovarEntityListStatuscodeValues.Draft && newValue.Value == (int)Enums.ApprovarEntityListStatuscodeValues.Registered)
                    {
                        tracer.Trace("EnableForApproval has detected an enablement request for approval; changing the metadata for entity {0}...", new object[] { entityName });

                        // Calls the three-argument overload, which normalises the name and runs
                        // field setup before form setup.
                        SetupApprovalAttributes(tracer, organizationService, entityName);
                    }
                } 
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Even a plugin exception is wrapped again, so the caller sees its message with
                // the prefix added. The full exception, with its stack, goes to the trace log
                // first.
                tracer.Trace("EnableForApproval.Execute - InvalidPluginExecutionException:{0}", new object[] { ex.ToString() });
                throw new InvalidPluginExecutionException("An exception has occurred: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                // Any other exception type is converted, so the platform reports it as a plugin
                // error.
                tracer.Trace("EnableForApproval.Execute - Exception:{0}", new object[] { ex.ToString() });
                throw new InvalidPluginExecutionException("An exception has occured: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds a new dictionary on every call, keyed by logical name with the type each field
        /// must have. Add throws ArgumentException if a key were listed twice.
        /// </summary>
        private static Dictionary<string, AttributeTypeCode> GetRequiredAttributes()
        {
            Dictionary<string, AttributeTypeCode> requiredAttributes = new Dictionary<string, AttributeTypeCode>();
            // Only the key decides which create branch runs in SetupApprovalAttributes. The type
            // is used only to check fields that already exist.
            requiredAttributes.Add("ppp_fa_approvedby", AttributeTypeCode.Lookup);
            requiredAttributes.Add("ppp_fa_approvallevel", AttributeTypeCode.Integer);
            // The one key the processing step filters on, and the field whose change Execute
            // reacts to.
            requiredAttributes.Add("ppp_fa_approvalstatus", AttributeTypeCode.Picklist);
            requiredAttributes.Add("ppp_fa_submittedby", AttributeTypeCode.Lookup);
            requiredAttributes.Add("ppp_fa_justification", AttributeTypeCode.String);
            return requiredAttributes;
        }

        /// <summary>
        /// Checks each required field against the entity's current metadata and creates the missing
        /// ones, one request at a time. A field present with another type throws and stops the
        /// loop, after any earlier missing fields have already been sent for creation. Returns true
        /// on every path that does not throw; the caller ignores the result.
        /// </summary>
        private bool SetupApprovalAttributes(ITracingService tracer, IOrganizationService service, String entityName, Dictionary<string, AttributeTypeCode> requiredAttributes)
        {
            // Get the attributes associated with the entity
            List<AttributeMetadata> attributes = Helper.GetAllAttributeMetadata(service, entityName);

            // A null list means the metadata could not be read. An empty list would instead make
            // every field count as missing.
            if (attributes == null)
            {
                throw new Exception("Unable to retrieve metadata for entity...");
            }

            // Fields are handled in dictionary order; with the current list, for example, the
            // approver lookup is created before the status picklist.
            foreach (KeyValuePair<string, AttributeTypeCode> kvp in requiredAttributes)
            {
                // Search the attributes to see if the entity contains the logical name and type.
                AttributeMetadata amd = attributes.Find(c => c.LogicalName.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));

                //If the attribute exists then both the name and the type must match.
                if (amd != null)
                {
                    // Matching is by logical name, ignoring case, so PPP_FA_APPROVALSTATUS would
                    // count as present.
                    tracer.Trace("Attribute {0} exists", new object[] { kvp.Key });
                    // Example: an existing ppp_fa_approvallevel of type String fails here, since
                    // the list requires Integer.
                    if (amd.AttributeType != kvp.Value)
                    {
                        throw new Exception(string.Format("Attribute {0} has a different type.", new object[] { kvp.Key }));
                    }

                }
                //Add the attribute if it is missing.
                else
                {
                    // A key with no matching branch below is traced here as to be created, yet
                    // nothing is created for it.
                    tracer.Trace("Attribute {0} does not exist, it will be created", new object[] { kvp.Key });
                    if (kvp.Key.Equals("ppp_fa_approvedby", StringComparison.OrdinalIgnoreCase))
                    {
                        // CreateOneToManyRequest creates the lookup field and its relationship to
                        // systemuser in one call. RemoveLink on delete clears the lookup when the
                        // referenced user is deleted, instead of deleting this record. The other
                        // actions do not cascade.
                        CreateOneToManyRequest createRequest =
                           new CreateOneToManyRequest
                           {
                               Lookup = new LookupAttributeMetadata
                               {
                                   Description = new Label("Person Approving.", 1033),
                                   DisplayName = new Label("Approved By", 1033),
                                   LogicalName = "ppp_fa_approvedby",
                                   SchemaName = "ppp_fa_approvedby",
                                   RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                               },
                               OneToManyRelationship = new OneToManyRelationshipMetadata
                               {
                                   AssociatedMenuConfiguration = new AssociatedMenuConfiguration
                                   {
                                       Behavior = AssociatedMenuBehavior.UseCollectionName,
                                       Group = AssociatedMenuGroup.Details,
                                   },
                                   IsValidForAdvancedFind = true,
                                   IsHierarchical = false,
                                   CascadeConfiguration = new CascadeConfiguration
                                   {
                                       Assign = CascadeType.NoCascade,
                                       Delete = CascadeType.RemoveLink,
                                       Merge = CascadeType.NoCascade,
                                       Reparent = CascadeType.NoCascade,
                                       Share = CascadeType.NoCascade,
                                       Unshare = CascadeType.NoCascade,
                                   },
                                   ReferencedEntity = "systemuser",
                                   ReferencedAttribute = "systemuserid",
                                   ReferencingEntity = entityName,
                                   SchemaName = "ppp_fa_approvedby_" + entityName,
                               }
                           };

                        // For entity account, the relationship is named ppp_fa_approvedby_account,
                        // which keeps relationship names distinct when several entities are
                        // enabled.
                        service.Execute(createRequest);

                        tracer.Trace("Attribute {0} created", new object[] { kvp.Key });
                    }
                    else if (kvp.Key.Equals("ppp_fa_approvallevel", StringComparison.OrdinalIgnoreCase))
                    {
                        // Whole-number field limited to 0 through 1000, with no special format.
                        var createIntegerAttributeRequest = new CreateAttributeRequest
                        {
                            EntityName = entityName,
                            Attribute = new IntegerAttributeMetadata()
                            {
                                SchemaName = "ppp_fa_approvallevel",
                                DisplayName = new Label("Approval Level", 1033),
                                Description = new Label("Approval Level for this entity.", 1033),
                                RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                                Format = IntegerFormat.None,
                                MaxValue = 1000,
                                MinValue = 0,
                            },
                        };
                        service.Execute(createIntegerAttributeRequest);
                        tracer.Trace("Attribute {0} created", new object[] { kvp.Key });
                    }
                    else if (kvp.Key.Equals("ppp_fa_approvalstatus", StringComparison.OrdinalIgnoreCase))
                    {

                        // IsGlobal with a Name and no options makes the new field use the global
                        // option set of that name rather than define its own values. The form
                        // default is option value 1.
                        var createPicklistAttributeRequest = new CreateAttributeRequest()
                        {
                            EntityName = entityName,
                            Attribute = new PicklistAttributeMetadata
                            {
                                SchemaName = "ppp_fa_approvalstatus",
                                LogicalName = "ppp_fa_approvalstatus",
                                DisplayName = new Label("Approval Status", 1033),
                                RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                                Description = new Label("Approval Status for this entity.", 1033),
                                OptionSet = new OptionSetMetadata
                                {
                                    IsGlobal = true,
                                    Name = "ppp_fa_approvalstatus",
                                },
                                DefaultFormValue = 1,
                            },
                        };

                        service.Execute(createPicklistAttributeRequest);
                        tracer.Trace("Attribute {0} created", new object[] { kvp.Key });

                    }
                    else if (kvp.Key.Equals("ppp_fa_submittedby", StringComparison.OrdinalIgnoreCase))
                    {
                        // Same shape as the approver lookup, with its own field and a relationship
                        // named ppp_fa_submittedby_ plus the entity name.
                        CreateOneToManyRequest createRequest =
                           new CreateOneToManyRequest
                           {
                               Lookup = new LookupAttributeMetadata
                               {
                                   Description = new Label("Person who submitted for approval.", 1033),
                                   DisplayName = new Label("Submitted By", 1033),
                                   LogicalName = "ppp_fa_submittedby",
                                   SchemaName = "ppp_fa_submittedby",
                                   RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                               },
                               OneToManyRelationship = new OneToManyRelationshipMetadata
                               {
                                   AssociatedMenuConfiguration = new AssociatedMenuConfiguration
                                   {
                                       Behavior = AssociatedMenuBehavior.UseCollectionName,
                                       Group = AssociatedMenuGroup.Details,
                                   },
                                   IsValidForAdvancedFind = true,
                                   IsHierarchical = false,
                                   CascadeConfiguration = new CascadeConfiguration
                                   {
                                       Assign = CascadeType.NoCascade,
                                       Delete = CascadeType.RemoveLink,
                                       Merge = CascadeType.NoCascade,
                                       Reparent = CascadeType.NoCascade,
                                       Share = CascadeType.NoCascade,
                                       Unshare = CascadeType.NoCascade,
                                   },
                                   ReferencedEntity = "systemuser",
                                   ReferencedAttribute = "systemuserid",
                                   ReferencingEntity = entityName,
                                   SchemaName = "ppp_fa_submittedby_" + entityName,
                               }
                           };

                        service.Execute(createRequest);

                        tracer.Trace("Attribute {0} created", new object[] { kvp.Key });
                    }
                    else if (kvp.Key.Equals("ppp_fa_justification", StringComparison.OrdinalIgnoreCase))
                    {
                        // Single-line text field holding at most 100 characters.
                        var createStringAttributeRequest = new CreateAttributeRequest
                        {
                            EntityName = entityName,
                            Attribute = new StringAttributeMetadata
                            {
                                SchemaName = "ppp_fa_justification",
                                DisplayName = new Label("Justification", 1033),
                                Description = new Label("Justification for this entity.", 1033),
                                RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                                MaxLength = 100,
                            },
                        };
                        service.Execute(createStringAttributeRequest);
                        tracer.Trace("Attribute {0} created", new object[] { kvp.Key });
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Entry point for setup from Execute. The name is lowercased first, so Account becomes
        /// account. That form is then used for the metadata lookup, the relationship names, the
        /// form query and the step name.
        /// </summary>
        private void SetupApprovalAttributes(ITracingService tracer, IOrganizationService service, String entityName)
        {
            entityName = entityName.ToLower();

            // The same dictionary instance is passed to both setup steps, so adding a key here
            // changes the fields created and the form rows together.
            Dictionary<string, AttributeTypeCode> requiredAttributes = GetRequiredAttributes();

            tracer.Trace("Setting up required attributes", new object[] { });

            // Runs first, so every field the form's controls name exists before the form is
            // created.
            SetupApprovalAttributes(tracer, service, entityName, requiredAttributes);

            tracer.Trace("Required attributes have been setup", new object[] { });

            tracer.Trace("Creating entity forms", new object[] { });

            SetupApprovalForms(service, tracer, entityName, requiredAttributes);
            
            tracer.Trace("Entity forms created", new object[] { });
        }

        /// <summary>
        /// Takes one of two paths. If an approval form for the entity is found, it checks that the
        /// form record can be read, creates one if not, and returns without touching steps.
        /// Otherwise it looks up the Update message, this plugin's type and the entity's Update
        /// message filter, throwing if any is missing. It then registers a step and creates the
        /// form.
        /// </summary>
        private void SetupApprovalForms(IOrganizationService service, ITracingService tracer, string entityName, Dictionary<string, AttributeTypeCode> requiredAttributes)
        {
            // These ids start empty. Each lookup below replaces one, and an empty result means not
            // found.
            Guid pluginTypeId = Guid.Empty;
            Guid pluginMessageId = Guid.Empty;
            Guid sdkMessageFilterId = Guid.Empty;
            Guid approvalSystemForm = Guid.Empty;
            Guid saved = Guid.Empty;

            //Try to see if the form has already been created
            approvalSystemForm = GetApprovalForm(service, entityName);
            if (approvalSystemForm != Guid.Empty)
            {
                tracer.Trace("System form for approval already exists {0} - {1}", new object[] { "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.EnableForApproval", entityName });
                // Re-reads the found form by its id. A non-empty result only confirms the record
                // is there.
                saved = GetDefaultSystemForm(service, approvalSystemForm);
                if (saved != Guid.Empty)
                {
                    tracer.Trace("System form for approval for {0} saved for {1}", new object[] { "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.EnableForApproval", entityName });
                }
                else
                {
                    // Here approvalSystemForm holds the id found above, so the form is created
                    // with that id.
                    CreateSystemForm(service, entityName, requiredAttributes, approvalSystemForm);
                    tracer.Trace("System form created with id {0}", new object[] { "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.EnableForApproval", entityName });
                }
                // Because of this early return, the existing-form path never registers a
                // processing step.
                return;
            }

            //Get the id of the "Update" message
            pluginMessageId = Helper.Plugin.GetPluginMessageId(service, Enums.SdkMessageName.Update.ToString());
            // Guid.Empty from a lookup means no match. Each such case throws, and Execute turns
            // that into InvalidPluginExecutionException.
            if (pluginMessageId == Guid.Empty)
            {
                throw new Exception(string.Format("Plugin Message {0} not found", new object[] { Enums.SdkMessageName.Update.ToString() }));
            }
            else
            {
                tracer.Trace("Update Message ID: {0}", new object[] { pluginMessageId });
            }

            //Get the id of the approval plugin type
            pluginTypeId = Helper.Plugin.GetPluginTypeId(service, "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.EnableForApproval");
            // Looks up the registered type by this class's full name, so the step created below
            // points back at this plugin.
            if (pluginTypeId == Guid.Empty)
            {
                throw new Exception(string.Format("Plugin type {0} not found", new object[] { "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.EnableForApproval" }));
            }
            else
            {
                tracer.Trace("Plugin Type ID: {0}", new object[] { pluginTypeId });
            }

            //Get the id of the update message filter associated with the approval plugin type
            sdkMessageFilterId = Helper.Plugin.GetSdkMessageFilterId(service, entityName, pluginMessageId);
            // The filter ties the Update message to this entity. Without it the step can't be
            // scoped to the entity, so setup stops.
            if (sdkMessageFilterId == Guid.Empty)
            {
                throw new Exception(string.Format("SDK message for update of entity {0} not found", new object[] { entityName }));
            }

            //Only filter on the approval status attribute
            var filteringAttributes = requiredAttributes.Where(x => x.Key == "ppp_fa_approvalstatus").ToDictionary(t => t.Key, t => t.Value);

            //Add a new request step
            CreateApprovalProcessingStep(service, entityName, "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.EnableForApproval", pluginMessageId, pluginTypeId, sdkMessageFilterId, filteringAttributes);
            tracer.Trace("Step 1 created for plugin", new object[] { "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.EnableForApproval", entityName });

            //Create a system form for the entity
            saved = CreateSystemForm(service, entityName, requiredAttributes, approvalSystemForm);
            // The form was just created with approvalSystemForm still Guid.Empty, since the lookup
            // at the start found nothing, so the platform assigned its id.
            tracer.Trace("System form created with id {0}", new object[] { "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.EnableForApproval", entityName });
        }

        /// <summary>
        /// Finds a default form named Approval Form for the entity. Returns the id of the first
        /// match, or Guid.Empty when there is none or the result is null.
        /// </summary>
        private static Guid GetApprovalForm(IOrganizationService service, string entityName)
        {
            // SecurityElement.Escape turns characters such as quote and ampersand into XML
            // entities, so the entity name can't break out of the value attribute. The form is
            // matched on objecttypecode against the entity's logical name.
            string strFetch = string.Format("<fetch version='1.0' mapping='logical' output-format='xml-platform' distinct='false'>" + "<entity name='systemform'>" + "<attribute name='systemformid' />" + "<filter type='and'>" + "<condition attribute='isdefault' operator='eq' value='1' />" + "<condition attribute='name' operator='eq' value='Approval Form' />" + "<condition attribute='objecttypecode' operator='eq' value='{0}' />" + "</filter>" + "</entity>" + "</fetch>", SecurityElement.Escape(entityName));
            EntityCollection ecc = service.RetrieveMultiple(new FetchExpression(strFetch));
            if (ecc != null && ecc.Entities.Count > 0)
            {
                return ecc[0].Id;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Queries systemform by its primary key. Returns the matched record's own id, which is
        /// systemFormId itself when the row exists, or Guid.Empty when no row matches.
        /// </summary>
        private static Guid GetDefaultSystemForm(IOrganizationService service, Guid systemFormId)
        {
            // Create a query to find systemform records.
            QueryExpression systemFormQuery = new QueryExpression("systemform");

            //Select the formid field.
            systemFormQuery.ColumnSet = new ColumnSet("formid");

            //Add a restriction.
            systemFormQuery.Criteria.AddCondition("systemformid",
            ConditionOperator.Equal, systemFormId);

            // NoLock reads without taking shared locks, so the query does not wait on other
            // transactions that hold the row.
            systemFormQuery.NoLock = true;

            EntityCollection ecc = service.RetrieveMultiple(systemFormQuery);

            if (ecc != null && ecc.Entities.Count > 0)
            {
                return ecc[0].Id;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Registers a step that runs this plugin type on Update of the entity. The step is named
        /// as the full type name followed by " - account" for entity account. Returns the new
        /// step's id, which SetupApprovalForms discards.
        /// </summary>
        private static Guid CreateApprovalProcessingStep(IOrganizationService service, string entityName, string strStepName, Guid sdkMessageId, Guid pluginTypeId, Guid sdkMessageFilterId, Dictionary<string, AttributeTypeCode> requiredAttributes)
        {
            Entity sdkmessageprocessingstep1 = new Entity();
            sdkmessageprocessingstep1.LogicalName = "sdkmessageprocessingstep";
            sdkmessageprocessingstep1.Attributes["name"] = string.Format("{0} - {1}", strStepName, entityName);
            sdkmessageprocessingstep1.Attributes["configuration"] = "";
            // A synchronous step at the post-operation stage runs after the core update, inside
            // the same transaction.
            sdkmessageprocessingstep1.Attributes["mode"] = new OptionSetValue((int)Enums.SdkStepMode.Synchronous);
            // Rank orders this step among other steps on the same message and stage; lower ranks
            // run first.
            sdkmessageprocessingstep1.Attributes["rank"] = 1;
            sdkmessageprocessingstep1.Attributes["stage"] = new OptionSetValue((int)Enums.SdkStepStage.PostOperation);
            // Limits the step to server-side execution.
            sdkmessageprocessingstep1.Attributes["supporteddeployment"] = new OptionSetValue((int)Enums.SdkStep_SupportedDeployment.ServerOnly);
            sdkmessageprocessingstep1.Attributes["sdkmessageid"] = new EntityReference("sdkmessage", sdkMessageId);
            sdkmessageprocessingstep1.Attributes["plugintypeid"] = new EntityReference("plugintype", pluginTypeId);
            // Keys are joined with commas. The one-entry dictionary passed by SetupApprovalForms
            // gives just ppp_fa_approvalstatus, so the step fires only on updates that include
            // that column. The full list of five would give a five-name string.
            sdkmessageprocessingstep1.Attributes["filteringattributes"] = string.Join(",", requiredAttributes.Select(c => c.Key).ToArray());
            // The filter is optional here. SetupApprovalForms never passes Guid.Empty, because it
            // throws first.
            if (sdkMessageFilterId != Guid.Empty)
            {
                sdkmessageprocessingstep1.Attributes["sdkmessagefilterid"] = new EntityReference("sdkmessagefilter", sdkMessageFilterId);
            }
            // The id of the new step is returned to the caller.
            return service.Create(sdkmessageprocessingstep1);
        }

        private static Guid CreateSystemForm(IOrganizationService service, string entityName, Dictionary<string, AttributeTypeCode> requiredAttributes, Guid systemFormId)
        {
            // Builds a main form named Approval Form with one control per dictionary key. For key
            // ppp_fa_approvedby the row part of formxml is <row><cell><control
            // id="ppp_fa_approvedby" datafieldname="ppp_fa_approvedby" /></cell></row>, and five
            // keys give five such rows.
            Entity systemForm = new Entity();
            systemForm.LogicalName = "systemform";
            systemForm.Attributes["name"] = "Approval Form";
            systemForm.Attributes["description"] = "Approval Form";
            // Type 2 is a main form, for the record type being enabled.
            systemForm.Attributes["type"] = new OptionSetValue(2);
            // Uses the lowercased logical name passed in, the same value GetApprovalForm filters
            // on.
            systemForm.Attributes["objecttypecode"] = entityName;
            // One tab and section with a row for each field, in the same order as the dictionary.
            systemForm.Attributes["formxml"] = "<form><tabs><tab><columns><column width=\"100%\"><sections><section><rows>"
                + string.Concat(requiredAttributes.Select(c => string.Format("<row><cell><control id=\"{0}\" datafieldname=\"{0}\" /></cell></row>", c.Key)))
                + "</rows></section></sections></column></columns></tab></tabs></form>";
            // With Guid.Empty the platform assigns a new id. With a non-empty id, as on the
            // existing-form path, the form is created under that id.
            systemForm.Id = systemFormId;
            return service.Create(systemForm);
        }
    }
}
