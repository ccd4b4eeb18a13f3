/*
 * Holds the integer codes the approval code reads from or writes to option-set, status and state
 * fields, plus the codes used when registering plugin steps: message names, image types, execution
 * mode, stage and deployment. Members with a Description attribute pair each code with a readable
 * label that System.ComponentModel reflection can read back. The nested enums carry no behavior,
 * so callers convert them to and from int themselves.
 */
using System.ComponentModel;

namespace TelriNia.Xrm.PowerPack.PowerApproval
{
    /// <summary>
    /// Serves only as a container, so each enum is reached as Enums.Name.
    /// </summary>
    public class Enums
    {
        public enum ApprovarEntityListStatuscodeValues
        {
            Draft = 561640000,
            Registered = 561640001,
            Deregistered = 561640002
        }
        /// <summary>
        /// Approved and Rejected use 2 and 3 here, the same values as in
        /// ApprovalStepInstanceStatusCode, so an int taken from either field maps to the same names
        /// in both enums.
        /// </summary>
        public enum StatusCodeValues
        {
            [Description("Not Initiated")]
            NotInitiated = 1,
            [Description("Approved")]
            Approved = 2,
            [Description("Rejected")]
            Rejected = 3,
            [Description("Submitted")]
            Submitted = 4
        }
        public enum ApproverTypeCodeValues
        {
            [Description("User")]
            User = 936710000,
            [Description("Manager of Previous Approval Step")]
            ManagerofPreviousApprovalStep = 936710001,
            [Description("Manager of Owner of Record")]
            ManagerofOwnerofRecord = 936710002,
            [Description("Manager of Record Submitted By")]
            ManagerofRecordSubmittedBy = 936710003,
            [Description("Team")]
            Team = 936710004
        }
        /// <summary>
        /// Values mix small codes (1 to 4) with codes in the 561640000 range, so numeric order does
        /// not follow workflow order and the values cannot be treated as a contiguous range.
        /// </summary>
        public enum ApprovalStepInstanceStatusCode
        {
            [Description("Not Initiated")]
            NotInitiated = 1,
            [Description("Pending With User")]
            PendingWithUser = 561640000,
            [Description("Approved")]
            Approved = 2,
            [Description("Rejected")]
            Rejected = 3,
            [Description("Preceding Step Rejected")]
            PrecedingStepRejected = 561640001,
            [Description("Scheduled")]
            Scheduled = 4
        }
        /// <summary>
        /// Only InProgress is declared, so casting any other stored status to this enum gives an
        /// undeclared value instead of failing.
        /// </summary>
        public enum ApprovalProcessInstanceStatusCode
        {
            [Description("In Progress")]
            InProgress = 561640000
        }
        public enum ApprovalProcessStepInstanceState
        {
            [Description("Open")]
            Open = 0,
            [Description("Completed")]
            Completed = 1,
            [Description("Canceled")]
            Canceled = 2,
            [Description("Scheduled")]
            Scheduled = 3
        }
        public enum MessageName
        {
            Create = 0,
            Update = 1,
            Delete = 2,
            Retrieve = 3,
            Assign = 4,
            GrantAccess = 5,
            ModifyAccess = 6,
            RetrieveMultiple = 7,
            RetrievePrincipalAccess = 8,
            RetrieveSharedPrincipalsAndAccess = 9,
            RevokeAccess = 10,
            SetState = 11,
            SetStateDynamicEntity = 12
        }
        /// <summary>
        /// Member names and values match MessageName one for one, so converting by name or by int
        /// between the two gives the same member.
        /// </summary>
        public enum SdkMessageName
        {
            Create = 0,
            Update = 1,
            Delete = 2,
            Retrieve = 3,
            Assign = 4,
            GrantAccess = 5,
            ModifyAccess = 6,
            RetrieveMultiple = 7,
            RetrievePrincipalAccess = 8,
            RetrieveSharedPrincipalsAndAccess = 9,
            RevokeAccess = 10,
            SetState = 11,
            SetStateDynamicEntity = 12
        }
        /// <summary>
        /// PreImage is 0, so an uninitialized ImageTypeValues field reads as PreImage rather than
        /// Both.
        /// </summary>
        public enum ImageTypeValues
        {
            [Description("PreImage")]
            PreImage = 0,
            [Description("PostImage")]
            PostImage = 1,
            [Description("Both")]
            Both = 2
        }
        /// <summary>
        /// Synchronous is 0, so a default SdkStepMode value is Synchronous.
        /// </summary>
        public enum SdkStepMode
        {
            Asynchronous = 1,
            Synchronous = 0
        }
        /// <summary>
        /// Stages are spaced 10, 20, 40, so incrementing a stage does not produce the next stage,
        /// and a cast from 30 gives an undeclared value.
        /// </summary>
        public enum SdkStepStage
        {
            PreValidation = 10,
            PreOperation = 20,
            PostOperation = 40
        }
        public enum SdkStep_SupportedDeployment
        {
            ServerOnly = 0,
            OfflineOnly = 1,
            Both = 2
        }
    }
}
