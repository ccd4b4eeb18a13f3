/*
 * Exercises the EnableForApproval plug-in on an Update of a poappr_approvalentitylist row. For one
 * status change, it adds approval fields to the named entity, registers an Update step filtered on
 * them and creates a form. The constructor seeds the sdkmessage, plugintype and sdkmessagefilter
 * rows and the account metadata the plug-in works against. StatusChange feeds it old and new
 * status values, and the tests read results back through entity metadata and Pipeline.All.
 */
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using TelriNia.Xrm.PowerPack.PowerApproval.Plugins;

namespace TelriNia.Xrm.PowerPack.PowerApproval.Tests
{
    public class EnableForApprovalTests
    {
        private readonly Pipeline pipeline = new Pipeline();

        public EnableForApprovalTests()
        {
            var update = pipeline.Org.Create(new Entity("sdkmessage") { ["name"] = "Update" });
            pipeline.Org.Create(new Entity("plugintype") { ["name"] = PluginConstants.APPROVALENTITYLIST_PLUGINTYPENAME });
            // This filter ties the Update message to account, which is the entity StatusChange
            // names by default.
            pipeline.Org.Create(new Entity("sdkmessagefilter") { ["primaryobjecttypecode"] = "account", ["sdkmessageid"] = new EntityReference("sdkmessage", update) });
            pipeline.Org.DeclareAttributes("account", new StringAttributeMetadata { LogicalName = "name" });
        }

        /// <summary>
        /// The pre-image holds the entity name and the old status, and Target holds only the new
        /// status, both under one fresh id, at stage 40 (post-operation).
        /// </summary>
        private Exception StatusChange(int from, int to, string entityName = "account")
        {
            var id = Guid.NewGuid();
            return pipeline.Run(new EnableForApproval(), "Update", 40,
                new Entity("poappr_approvalentitylist", id) { ["ppp_fa_approvalstatus"] = new OptionSetValue(to) },
                "PPPA_PreImage", new Entity("poappr_approvalentitylist", id) { ["ppp_fa_approvalentity"] = entityName, ["ppp_fa_approvalstatus"] = new OptionSetValue(from) });
        }

        private List<string> AccountFields()
        {
            var response = (RetrieveEntityResponse)pipeline.Org.Execute(new RetrieveEntityRequest { LogicalName = "account" });
            // Each attribute is rendered as logicalname:AttributeType, for example name:String, so
            // names, order and types are compared together.
            return response.EntityMetadata.Attributes.Select(a => a.LogicalName + ":" + a.AttributeType).ToList();
        }

        [Fact]
        public void DraftToRegisteredAddsTheFieldsTheUpdateStepAndTheForm()
        {
            Assert.Null(StatusChange(561640000, 561640001));

            Assert.Equal(new[] { "name:String", "ppp_fa_approvedby:Lookup", "ppp_fa_approvallevel:Integer", "ppp_fa_approvalstatus:Picklist", "ppp_fa_submittedby:Lookup", "ppp_fa_justification:String" }, AccountFields());
            var step = Assert.Single(pipeline.All("sdkmessageprocessingstep"));
            // The registered step filters on the status field only, and its name is the plug-in
            // type name followed by " - account".
            Assert.Equal("ppp_fa_approvalstatus", step["filteringattributes"]);
            Assert.Equal(PluginConstants.APPROVALENTITYLIST_PLUGINTYPENAME + " - account", step["name"]);
            var form = Assert.Single(pipeline.All("systemform"));
            Assert.Equal("Approval Form", form["name"]);
            Assert.NotEqual(step.Id, form.Id);
            Assert.Equal(2, ((OptionSetValue)form["type"]).Value);
            Assert.Equal("account", form["objecttypecode"]);
            // The form's controls bind the same five new fields, in the order they were added to
            // the entity.
            Assert.Equal(new[] { "ppp_fa_approvedby", "ppp_fa_approvallevel", "ppp_fa_approvalstatus", "ppp_fa_submittedby", "ppp_fa_justification" },
                XDocument.Parse((string)form["formxml"]).Descendants("control").Select(c => (string)c.Attribute("datafieldname")));
        }

        [Fact]
        public void AnExistingFieldOfTheSameTypeIsKept()
        {
            pipeline.Org.DeclareAttributes("account", new StringAttributeMetadata { LogicalName = "ppp_fa_justification" });

            Assert.Null(StatusChange(561640000, 561640001));
            // Assert.Single with a value counts the matching entries, so the pre-declared String
            // field is neither replaced nor duplicated.
            Assert.Single(AccountFields(), "ppp_fa_justification:String");
        }

        [Fact]
        public void NoEntityNameAndAnExistingFieldOfAnotherTypeAreRefused()
        {
            Assert.Contains("Entity Name didn't return a valid value", Pipeline.Refusal(StatusChange(561640000, 561640001, "")));

            // The plug-in adds ppp_fa_approvallevel as Integer, so a String field of that name
            // already on account is a clash. Neither refused call registers a step.
            pipeline.Org.DeclareAttributes("account", new StringAttributeMetadata { LogicalName = "ppp_fa_approvallevel" });
            Assert.Contains("Attribute ppp_fa_approvallevel has a different type.", Pipeline.Refusal(StatusChange(561640000, 561640001)));
            Assert.Empty(pipeline.All("sdkmessageprocessingstep"));
        }

        [Fact]
        public void AnotherStatusChangeChangesNothing()
        {
            // Only the change from 561640000 to 561640001 acts; a different old or new value
            // leaves metadata, steps and forms untouched.
            Assert.Null(StatusChange(561640002, 561640001));
            Assert.Null(StatusChange(561640000, 561640002));

            Assert.Equal(new[] { "name:String" }, AccountFields());
            Assert.Empty(pipeline.All("sdkmessageprocessingstep"));
            Assert.Empty(pipeline.All("systemform"));
        }
    }
}
