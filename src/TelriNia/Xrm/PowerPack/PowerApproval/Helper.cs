/*
 * Static helpers that work through the organization service. They read an attribute from whichever
 * entity snapshot holds it, fetch entity and attribute metadata, page through query results, fill
 * in a lookup's display name, find a record id by a field value, and locate or delete plugin step
 * registrations. GetAllAttributeMetadata builds on GetEntityMetadata, and the nested Plugin class
 * reuses GetGuidByName to resolve message ids. GetRecordsByPaging rewrites the paging settings of
 * the query it receives. ValidatingLicense passes configuration details to LicenseKeyStatus, and
 * GetErrorMessage turns a LicenseKeyStatus into display text.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerApproval
{
    public static class Helper
    {
        /// <summary>
        /// Checks the target first, then the pre-image, then the post-image, and returns the first
        /// one that contains the key, even if that value is null. For example, if "name" is in both
        /// target and pre-image, the target's value wins. When no snapshot has the key, default(T)
        /// is returned. A stored value of another type makes the cast throw, and a null value
        /// cannot be cast to a non-nullable value type T.
        /// </summary>
        public static T GetAttributeValue<T>(string attribute, Entity objTarget = null, Entity objPreImage = null, Entity objPostImage = null)
        {
            if (objTarget != null && objTarget.Attributes.Contains(attribute)) return (T)objTarget.Attributes[attribute];
            else if (objPreImage != null && objPreImage.Attributes.Contains(attribute)) return (T)objPreImage.Attributes[attribute];
            else if (objPostImage != null && objPostImage.Attributes.Contains(attribute)) return (T)objPostImage.Attributes[attribute];
            else return default(T);
        }
        /// <summary>
        /// Returns null rather than an empty list when the metadata or its attribute array is
        /// absent, so callers must check for null. Errors from the retrieve call pass straight
        /// through.
        /// </summary>
        public static List<AttributeMetadata> GetAllAttributeMetadata(IOrganizationService organizationService, string entityName)
        {
            EntityMetadata data = GetEntityMetadata(organizationService, EntityFilters.Attributes, entityName);
            if (data != null && data.Attributes != null)
            {
                return data.Attributes.ToList<AttributeMetadata>();
            }
            return null;
        }
        /// <summary>
        /// A null or empty name throws before any service call. RetrieveAsIfPublished set to true
        /// makes the response include unpublished customizations. The filter decides which parts of
        /// the metadata are filled.
        /// </summary>
        public static EntityMetadata GetEntityMetadata(IOrganizationService organizationService, EntityFilters filter, string entityName)
        {
            if (string.IsNullOrEmpty(entityName))
            {
                throw new Exception("entityName could not be empty");
            }
            RetrieveEntityRequest orgRequest = new RetrieveEntityRequest
            {
                EntityFilters = filter,
                LogicalName = entityName,
                RetrieveAsIfPublished = true
            };
            RetrieveEntityResponse response = (RetrieveEntityResponse)organizationService.Execute(orgRequest);
            return response.EntityMetadata;

        }
        /// <summary>
        /// Builds a new dictionary on each call, so callers can change the result without affecting
        /// later calls. Adding a key twice would throw, so each key appears only once.
        /// </summary>
        public static Dictionary<string, AttributeTypeCode> GetFieldsNeeded()
        {
            Dictionary<string, AttributeTypeCode> fieldsNeeded = new Dictionary<string, AttributeTypeCode>();
            fieldsNeeded.Add("ownerid", AttributeTypeCode.Lookup);
            fieldsNeeded.Add("name", AttributeTypeCode.String);
            fieldsNeeded.Add("poappr_recordurl", AttributeTypeCode.Picklist);
            fieldsNeeded.Add("displayname", AttributeTypeCode.Lookup);
            fieldsNeeded.Add("poappr_approversemailids", AttributeTypeCode.Owner);
            return fieldsNeeded;
        }
        /// <summary>
        /// The four settings name the configuration entity, the field to match, the value it must
        /// equal and the field holding the stored value. They are passed with the license-key field
        /// name to ConfirmRegistration. This method returns nothing, so any outcome reaches callers
        /// only through what ConfirmRegistration itself does.
        /// </summary>
        public static void ValidatingLicense(IServiceProvider serviceProvider)
        {
            ConfigEntityInfo configInfo = new ConfigEntityInfo();
            configInfo.EntityName = "msdyn_poconfiguration";
            configInfo.NameField = "msdyn_name";
            configInfo.ValueField = "msdyn_value";
            configInfo.NameFieldValue = "PowerApproval";
            LicenseKeyStatus.ConfirmRegistration(configInfo, "msdyn_licensekey", serviceProvider);
        }
        /// <summary>
        /// Branches are tested in order: a failed check comes first, then not registered, then
        /// expired. A successful status with any other value falls through all of them and returns
        /// an empty string. Each non-empty result starts with a newline.
        /// </summary>
        public static string GetErrorMessage(LicenseKeyStatus licenseKeyStatus)
        {
            string errorMessage = "";
            if (!licenseKeyStatus.Success)
                errorMessage = errorMessage + System.Environment.NewLine + licenseKeyStatus.StatusMessage + System.Environment.NewLine + licenseKeyStatus.ErrorMessage;
            else if (licenseKeyStatus.Status == LicenseKeyStatus.NOTREGISTERED)
            {
                // This HTML follows StatusMessage directly, with no line break between them, so
                // the text reads as a single block when rendered.
                string lbresource = @"<p class='msgTextHeader' id='header_title'>Contact us for a trial license. Thank you for installing Power Approval. <br />
                                            <p id='header_subtitle'>To obtain your trial license, please visit <a href=""http://www.vendor.example/trial/power-approval-trial"" target=""_blank"">http://www.vendor.example/trial/power-approval-trial</a> and </p>
                                            <p id='header_subtitle'>fill out the request form. Your trial license will work as soon as you input your license key below. <a href=""http://www.vendor.example/support"" target=""_blank"">Need Help?</a></p>";
                errorMessage = errorMessage + System.Environment.NewLine + licenseKeyStatus.StatusMessage +
                    lbresource + System.Environment.NewLine + licenseKeyStatus.ErrorMessage;
            }

            else if (licenseKeyStatus.Status == LicenseKeyStatus.EXPIRED)
                errorMessage = errorMessage + System.Environment.NewLine + licenseKeyStatus.StatusMessage + System.Environment.NewLine + licenseKeyStatus.ErrorMessage;
            return errorMessage;

        }
        /// <summary>
        /// Each pass fetches up to 5000 records and appends them. While MoreRecords is true, it
        /// moves to the next page number and passes the returned paging cookie. For example, 12,000
        /// matching rows take three calls returning 5000, 5000 and 2000. Any PageInfo the caller
        /// set is replaced, and the query is left pointing at its last page.
        /// </summary>
        public static List<Entity> GetRecordsByPaging(IOrganizationService service, QueryExpression queryEx)
        {
            List<Entity> recordList = new List<Entity>();
            int pagingcount = 5000;
            int pagingnumber = 1;
            queryEx.PageInfo = new PagingInfo();
            queryEx.PageInfo.Count = pagingcount;
            queryEx.PageInfo.PageNumber = pagingnumber;
            queryEx.PageInfo.PagingCookie = null;
            while (true)
            {
                EntityCollection pages = service.RetrieveMultiple(queryEx);
                if (pages.Entities != null)
                {
                    foreach (var item in pages.Entities)
                    {
                        recordList.Add(item);
                    }
                }
                if (pages.MoreRecords)
                {

                    queryEx.PageInfo.PageNumber++;
                    queryEx.PageInfo.PagingCookie = pages.PagingCookie;
                }
                else
                {
                    // If no more records are in the result nodes, exit the loop.
                    break;
                }
            }

            return recordList;
        }
        /// <summary>
        /// Queries the service only when the reference has no Name. It fills Name from the given
        /// field's ToString() and returns the same reference object it was given, changed in place.
        /// A null reference comes back as null, and if the record lacks the field, Name stays
        /// empty.
        /// </summary>
        public static EntityReference GetNameForEntityRef(IOrganizationService service, EntityReference erfEntityRecord, string fieldName)    
        {
            try
            {
                if (null != erfEntityRecord)
                {
                    if (string.IsNullOrEmpty(erfEntityRecord.Name))
                    {
                        Entity record = service.Retrieve(erfEntityRecord.LogicalName, erfEntityRecord.Id, new ColumnSet(fieldName));
                        if (null != record && record.Attributes.Contains(fieldName))
                        {
                            erfEntityRecord.Name = record.Attributes[fieldName].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return erfEntityRecord;
        }
        /// <summary>
        /// Returns the target attribute of the first matching row, cast to Guid, so targetAttrib
        /// must hold a Guid such as the primary key. With several matches, no ordering is set, so
        /// which row comes first is not fixed. A null service, no match or a missing attribute all
        /// return Guid.Empty. checkForActive adds statecode = 0, and NoLock reads without taking
        /// locks.
        /// </summary>
        public static Guid GetGuidByName(IOrganizationService service, string entityName, string srcAttrib, string srcValue, string targetAttrib, bool checkForActive = false)
        {
            try
            {
                if (null != service)
                {
                    QueryExpression qry = new QueryExpression(entityName);
                    qry.ColumnSet = new ColumnSet(targetAttrib);
                    qry.NoLock = true;
                    qry.Criteria.AddCondition(srcAttrib, ConditionOperator.Equal, srcValue);
                    if (checkForActive)
                    {
                        qry.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

                    }
                    EntityCollection recs = service.RetrieveMultiple(qry);
                    if (null != recs)
                    {
                        if (recs.Entities.Count > 0)
                        {
                            if (recs.Entities[0].Contains(targetAttrib))
                            {
                                return (Guid)recs.Entities[0].Attributes[targetAttrib];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Groups lookups and deletes for plugin registration records, each built on its own
        /// RetrieveMultiple or Delete call.
        /// </summary>
        public class Plugin
        {

            /// <summary>
            /// Matches the plugin type by exact name and returns the first row's id, or Guid.Empty
            /// when none exists.
            /// </summary>
            public static Guid GetPluginTypeId(IOrganizationService service, string pluginTypeName)
            {
                QueryExpression queryPlugin = new QueryExpression("plugintype");
                queryPlugin.ColumnSet = new ColumnSet("plugintypeid");
                queryPlugin.Criteria.AddCondition("name", ConditionOperator.Equal, pluginTypeName);
                queryPlugin.NoLock = true;
                EntityCollection ect = service.RetrieveMultiple(queryPlugin);
                if (ect != null && ect.Entities.Count > 0)
                {
                    return ect[0].Id;
                }
                return Guid.Empty;
            }
            /// <summary>
            /// Filters by both the entity's logical name and the message id, returning the first
            /// filter id or Guid.Empty.
            /// </summary>
            public static Guid GetSdkMessageFilterId(IOrganizationService service, string entityName, Guid pluginMessageId)
            {
                QueryExpression queryMessage = new QueryExpression("sdkmessagefilter");
                queryMessage.ColumnSet = new ColumnSet("sdkmessagefilterid");
                queryMessage.Criteria.AddCondition("primaryobjecttypecode", ConditionOperator.Equal, entityName);
                queryMessage.Criteria.AddCondition("sdkmessageid", ConditionOperator.Equal, pluginMessageId);
                queryMessage.NoLock = true;
                EntityCollection ect = service.RetrieveMultiple(queryMessage);
                if (ect != null && ect.Entities.Count > 0)
                {
                    return ect[0].Id;
                }
                return Guid.Empty;
            }
            /// <summary>
            /// Resolves the message through GetGuidByName without the active-state condition.
            /// </summary>
            public static Guid GetPluginMessageId(IOrganizationService service, string pluginMessageName)
            {
                return GetGuidByName(service, "sdkmessage", "name", pluginMessageName, "sdkmessageid");
            }
            /// <summary>
            /// Steps are found only by the composed name "&lt;pluginTypeName&gt; of:
            /// &lt;messageName&gt; of: &lt;entityLogicalName&gt;", so a step named any other way is
            /// not returned. The result may be an empty collection.
            /// </summary>
            public static EntityCollection GetMessageProcessingStep(IOrganizationService service, string entityLogicalName, string pluginTypeName, string messageName)
            {
                QueryExpression query = new QueryExpression("sdkmessageprocessingstep");
                query.ColumnSet.AddColumns("name", "sdkmessageprocessingstepid", "configuration");
                query.Criteria = new FilterExpression();
                query.Criteria.AddCondition("name", ConditionOperator.Equal, pluginTypeName + " of: " + messageName + " of: " + entityLogicalName);
                return service.RetrieveMultiple(query);
            }


            /// <summary>
            /// Returns "Success" or the exception's message instead of throwing, so callers must
            /// compare the returned string to learn the outcome.
            /// </summary>
            public static string DeleteStepProcessing(IOrganizationService service, Guid stepProcessingGuid)
            {
                try
                {
                    service.Delete("sdkmessageprocessingstep", stepProcessingGuid);
                    return "Success";
                }
                catch (System.Exception error)
                {
                    return error.Message;
                }

            }
            /// <summary>
            /// Returns the images registered for one step, matched on the step id passed as a
            /// string.
            /// </summary>
            public static EntityCollection GetMessageImage(IOrganizationService service, Guid stepProcess)
            {
                QueryExpression query = new QueryExpression("sdkmessageprocessingstepimage");
                query.ColumnSet.AddColumns("entityalias", "sdkmessageprocessingstepid");
                query.Criteria = new FilterExpression();
                query.Criteria.AddCondition("sdkmessageprocessingstepid", ConditionOperator.Equal, stepProcess.ToString());
                return service.RetrieveMultiple(query);
            }

        }
    }
}
