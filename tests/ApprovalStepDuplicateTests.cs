/*
 * Runs ApprovalStepDuplicate at stage 20 against one stored process named Purchase order, which
 * the constructor makes fresh for each test. Step builds an unsaved step for that process and
 * leaves out the step-number attribute entirely when none is given. Refusals are checked through
 * their message text, and accepted runs through the changes the plug-in made to the target in
 * place.
 */
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerApproval.Plugins;

namespace TelriNia.Xrm.PowerPack.PowerApproval.Tests
{
    public class ApprovalStepDuplicateTests
    {
        private readonly Pipeline pipeline = new Pipeline();
        private readonly EntityReference process;

        public ApprovalStepDuplicateTests()
        {
            process = new EntityReference("poappr_approvalprocess", pipeline.Org.Create(new Entity("poappr_approvalprocess") { ["poappr_name"] = "Purchase order" }));
        }

        private Entity Step(string name, int? number)
        {
            var step = new Entity("poappr_approvalprocessstep") { ["poappr_name"] = name, ["poappr_approvalprocessid"] = process };
            if (number.HasValue) step["poappr_stepnumber"] = number.Value;
            return step;
        }

        [Fact]
        public void NamesTheStepAfterItsProcess()
        {
            var step = Step("Manager", 1);
            // On Create the plug-in rewrites the target's name as the step name, a dash and the
            // process name.
            Assert.Null(pipeline.Run(new ApprovalStepDuplicate(), "Create", 20, step));
            Assert.Equal("Manager - Purchase order", step["poappr_name"]);

            var saved = pipeline.Org.Create(step);
            var rename = new Entity(step.LogicalName, saved) { ["poappr_name"] = new string('x', 300) };
            // The update's pre-image is the step as created, and the new 300-character name comes
            // back cut to 255 characters.
            Assert.Null(pipeline.Run(new ApprovalStepDuplicate(), "Update", 20, rename, "approvalStepImage", step));
            Assert.Equal(new string('x', 255), rename["poappr_name"]);
        }

        [Fact]
        public void UsedOrMissingStepNumberAndUpdateWithoutPreImageAreRefused()
        {
            // Saved straight to storage without the plug-in, so the process already has a step
            // numbered 1 for the duplicate check.
            pipeline.Org.Create(Step("Manager", 1));
            var otherProcess = pipeline.Org.Create(new Entity("poappr_approvalprocess") { ["poappr_name"] = "Travel" });
            // A number already taken in one process is accepted in another, so step numbers only
            // have to be unique within a process.
            Assert.Null(pipeline.Run(new ApprovalStepDuplicate(), "Create", 20,
                new Entity("poappr_approvalprocessstep") { ["poappr_name"] = "Manager", ["poappr_stepnumber"] = 1, ["poappr_approvalprocessid"] = new EntityReference("poappr_approvalprocess", otherProcess) }));

            Assert.Equal("EXCEPTION_INVALIDPLUGINEXECUTIONEXCEPTION : Step number cannot be duplicate.", Pipeline.Refusal(pipeline.Run(new ApprovalStepDuplicate(), "Create", 20, Step("Finance", 1))));
            Assert.EndsWith("Step number Cannot Be Empty.", Pipeline.Refusal(pipeline.Run(new ApprovalStepDuplicate(), "Create", 20, Step("Finance", null))));
            Assert.EndsWith("Pre-Image not found in the Plugins.Please contact Dynamics CRM Administrator.",
                Pipeline.Refusal(pipeline.Run(new ApprovalStepDuplicate(), "Update", 20, Step("Finance", 2))));
        }
    }
}
