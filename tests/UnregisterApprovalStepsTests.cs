/*
 * Runs the UnregisterApprovalSteps plug-in on an Update of a poappr_approvalentitylist row and
 * checks which sdkmessageprocessingstep rows and images it deletes. The constructor seeds 11 steps
 * with 13 images. For each of four plug-in type names there is an Update step without images and a
 * Create step with two. There is also an EnableForApproval step for the monitored entity account,
 * an ApprovalStepInstanceStatus step, each with two images, and one unrelated step with one image.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using TelriNia.Xrm.PowerPack.PowerApproval.Plugins;

namespace TelriNia.Xrm.PowerPack.PowerApproval.Tests
{
    public class UnregisterApprovalStepsTests
    {
        private readonly Pipeline pipeline = new Pipeline();
        /// <summary>
        /// This row is passed as both Target and pre-image, so the plug-in sees the same row in
        /// each.
        /// </summary>
        private readonly Entity entityList = new Entity("poappr_approvalentitylist", Guid.NewGuid());

        public UnregisterApprovalStepsTests()
        {
            foreach (var typeName in new[] { PluginConstants.APPROVALPROCESSENGINE_PLUGINTYPENAME, PluginConstants.APPROVALENTITYLIST_PLUGINTYPENAME,
                                             PluginConstants.APPROVALSTEPDUPLICATE_PLUGINTYPENAME, PluginConstants.APPROVALSTEPINSTANCESTATUS_PLUGINTYPENAME })
            {
                Step(typeName + " of: Update of: " + typeName, 0);
                Step(typeName + " of: Create of: " + typeName, 2);
            }
            pipeline.Org.Create(new Entity("mdm_monitoredentity") { ["mdm_name"] = "account" });
            pipeline.Org.DeclareAttributes("account", new StringAttributeMetadata { LogicalName = "name" });
            Step("EnableForApproval of: Create of: account", 2);
            Step("TelriNia.Xrm.PowerPack.PowerApproval.ApprovalStepInstanceStatus of: Create of: approval", 2);
            Step("An unrelated step", 1);
        }

        private void Step(string name, int images)
        {
            var step = pipeline.Org.Create(new Entity("sdkmessageprocessingstep") { ["name"] = name });
            // Images are named image0, image1 and so on, so the aliases left afterwards show which
            // image of each step survived.
            for (int i = 0; i < images; i++)
                pipeline.Org.Create(new Entity("sdkmessageprocessingstepimage") { ["entityalias"] = "image" + i, ["sdkmessageprocessingstepid"] = new EntityReference("sdkmessageprocessingstep", step) });
        }

        [Fact]
        public void AtPreValidationDeletesTheStepsItLooksUpWithTheirFirstImage()
        {
            Assert.Null(pipeline.Run(new UnregisterApprovalSteps(), "Update", 10, entityList, "entityMasterListImage", entityList));

            Assert.Equal("An unrelated step", Assert.Single(pipeline.All("sdkmessageprocessingstep"))["name"]);
            // All ten looked-up steps are deleted. The six that had two images each leave image1
            // behind, and the only image0 left belongs to the unrelated step.
            Assert.Equal(new[] { "image0", "image1", "image1", "image1", "image1", "image1", "image1" },
                pipeline.All("sdkmessageprocessingstepimage").Select(i => (string)i["entityalias"]).OrderBy(a => a));
        }

        [Fact]
        public void AtAnotherStageNothingIsDeletedAndWithoutPreImageItIsRefused()
        {
            // At stage 20 the plug-in deletes nothing, even with the pre-image present.
            Assert.Null(pipeline.Run(new UnregisterApprovalSteps(), "Update", 20, entityList, "entityMasterListImage", entityList));
            Assert.Equal(11, pipeline.All("sdkmessageprocessingstep").Count);

            // Without a pre-image the plug-in refuses at stage 10 before deleting anything, so all
            // 11 steps and 13 images remain.
            Assert.Equal("Exception in plugin: " + PluginConstants.EXCEPTION_CONTEXT_NOPREIMAGE, Pipeline.Refusal(pipeline.Run(new UnregisterApprovalSteps(), "Update", 10, entityList)));
            Assert.Equal(11, pipeline.All("sdkmessageprocessingstep").Count);
            Assert.Equal(13, pipeline.All("sdkmessageprocessingstepimage").Count);
        }
    }
}
