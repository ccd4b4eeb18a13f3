/*
 * Drives the ApprovalStepInstanceStatus plug-in through Pipeline as a post-operation Update of one
 * step instance, then checks what happened to the other step instances and to the process they are
 * regarding. Each test creates step instances for one process with Instance, runs Decide on one of
 * them, and reads rows back with StateOf and ProcessStatus. Decide captures the row before the
 * change as the pre-image, so the plug-in sees the old status beside the new one in Target.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerApproval.Plugins;

namespace TelriNia.Xrm.PowerPack.PowerApproval.Tests
{
    public class ApprovalStepInstanceStatusTests
    {
        /// <summary>
        /// These are statuscode values for step instances, and Approved and Rejected are also the
        /// values expected in the process's poappr_approvalstatuscode. The next line holds
        /// statecode values.
        /// </summary>
        private const int PendingWithUser = 561640000, NotInitiated = 1, Approved = 2, Rejected = 3, PrecedingStepRejected = 561640001;
        private const int Open = 0, Completed = 1, Canceled = 2;

        private readonly Pipeline pipeline = new Pipeline();
        private readonly EntityReference process;

        public ApprovalStepInstanceStatusTests()
        {
            process = new EntityReference("poappr_approvalprocess", pipeline.Org.Create(new Entity("poappr_approvalprocess")));
        }

        private Guid Instance(int number, int state, int status)
        {
            return pipeline.Org.Create(new Entity("poappr_approvalprocessstepinstance")
            {
                ["subject"] = "Step " + number, ["regardingobjectid"] = process, ["poappr_approvalstepnumber"] = number,
                ["statecode"] = new OptionSetValue(state), ["statuscode"] = new OptionSetValue(status),
            });
        }

        /// <summary>
        /// Target carries only the new statuscode, and the row itself is not written here, so any
        /// change seen afterwards comes from the plug-in. With withPreImage false the image name is
        /// null and Pipeline registers no pre-image.
        /// </summary>
        private Exception Decide(Guid instance, int status, bool withPreImage = true)
        {
            var preImage = pipeline.Org.Retrieve("poappr_approvalprocessstepinstance", instance, new ColumnSet(true));
            var target = new Entity("poappr_approvalprocessstepinstance", instance) { ["statuscode"] = new OptionSetValue(status) };
            return pipeline.Run(new ApprovalStepInstanceStatus(), "Update", 40, target, withPreImage ? "approvalStepInstanceImage" : null, preImage);
        }

        private (int State, int Status) StateOf(Guid instance)
        {
            var row = pipeline.Org.Retrieve("poappr_approvalprocessstepinstance", instance, new ColumnSet(true));
            return (row.GetAttributeValue<OptionSetValue>("statecode").Value, row.GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        private int? ProcessStatus()
        {
            // Null means the plug-in has not set an approval status on the process.
            return pipeline.Org.Retrieve(process.LogicalName, process.Id, new ColumnSet(true)).GetAttributeValue<OptionSetValue>("poappr_approvalstatuscode")?.Value;
        }

        [Fact]
        public void ApprovalOpensTheOpenStepWithTheLowestNumber()
        {
            var first = Instance(1, Open, PendingWithUser);
            // Step 3 is created before step 2, so the next step cannot be picked by creation
            // order.
            var third = Instance(3, Open, NotInitiated);
            var second = Instance(2, Open, NotInitiated);
            // Number 0 is lower than every open step, but this step is already completed, so it
            // must be skipped.
            var done = Instance(0, Completed, Approved);

            Assert.Null(Decide(first, Approved));

            Assert.Equal((Open, PendingWithUser), StateOf(second));
            Assert.Equal((Open, NotInitiated), StateOf(third));
            Assert.Equal((Completed, Approved), StateOf(done));
            Assert.Null(ProcessStatus());
        }

        [Fact]
        public void ApprovalOfTheLastOpenStepApprovesTheProcess()
        {
            var last = Instance(2, Open, PendingWithUser);
            Instance(1, Completed, Approved);

            Assert.Null(Decide(last, Approved));

            Assert.Equal(Approved, ProcessStatus());
        }

        [Fact]
        public void RejectionCancelsTheOtherOpenStepsAndRejectsTheProcess()
        {
            var first = Instance(1, Open, PendingWithUser);
            var second = Instance(2, Open, NotInitiated);
            var third = Instance(3, Open, NotInitiated);
            var done = Instance(0, Completed, Approved);

            Assert.Null(Decide(first, Rejected));

            // Every other open step is canceled with PrecedingStepRejected, whatever its number,
            // while the completed step 0 keeps its state.
            Assert.Equal((Canceled, PrecedingStepRejected), StateOf(second));
            Assert.Equal((Canceled, PrecedingStepRejected), StateOf(third));
            Assert.Equal((Completed, Approved), StateOf(done));
            Assert.Equal(Rejected, ProcessStatus());
        }

        [Fact]
        public void MissingPreImageIsRefusedAndAStepNotInProgressChangesNothing()
        {
            var first = Instance(1, Open, PendingWithUser);
            var second = Instance(2, Open, NotInitiated);

            Assert.EndsWith("Pre-Image not found in the Plugins.Please contact Dynamics CRM Administrator.", Pipeline.Refusal(Decide(first, Approved, withPreImage: false)));

            // Step 2's old status is NotInitiated rather than PendingWithUser, so deciding it
            // touches no other row and leaves the process status empty. The unchanged first step
            // also shows the refused call wrote nothing.
            Assert.Null(Decide(second, Rejected));
            Assert.Equal((Open, PendingWithUser), StateOf(first));
            Assert.Null(ProcessStatus());
        }
    }
}
