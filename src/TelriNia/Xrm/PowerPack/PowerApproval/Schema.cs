/*
 * Holds the logical names of entities and columns used by the approval code. They are grouped per
 * entity into nested static classes, with an inner Fields class for column names. All values are
 * compile-time constants, so changing a name here takes effect in other assemblies only after they
 * are recompiled. The outer class has no state and is internal, so the constants are reached
 * through the nested classes from within this assembly. Two groups hold integer object type codes
 * next to their string names.
 */
namespace TelriNia.Xrm.PowerPack.PowerApproval
{
    class Schema
    {
        /// <summary>
        /// Does nothing. Every member is static, so creating an instance gives no extra access.
        /// </summary>
        public Schema()
        {

        }
        public static class ApprovalEntityList
        {
            /// <summary>
            /// Custom names carry the poappr_ prefix, while platform columns such as statecode are
            /// written without it.
            /// </summary>
            public const string EntityName = "poappr_approvalentitylist";
            public static class Fields
            {
                public const string ApprovalEntityListId = "poappr_approvalentitylistid";
                public const string Name = "poappr_name";
                public const string StateCode = "statecode";
                /// <summary>
                /// Holds this entity's registration status, separate from its statecode.
                /// </summary>
                public const string RegistrationStatus = "poappr_registrationstatus";
            }
        }

        public static class SdkMessageProcessingStepImage
        {
            public const string EntityLogicalName = "sdkmessageprocessingstepimage";
            public static class Fields
            {
                /// <summary>
                /// Unlike its sibling constants, this is an int rather than a column name.
                /// </summary>
                public const int ObjectTypeCode = 4615;
                public const string SdkMessageProcessingStepId = "sdkmessageprocessingstepid";
                public const string SdkMessageProcessingStepImageId = "sdkmessageprocessingstepimageid";
            }
        }

        public static class SdkMessageFilter
        {
            public const string EntityLogicalName = "sdkmessagefilter";
        }
        /// <summary>
        /// Only three team columns are listed, each a standard platform column name.
        /// </summary>
        public static class Team
        {
            public const string EntityName = "team";
            public static class Fields
            {
                public const string AdministratorId = "administratorid";
                public const string BusinessUnitId = "businessunitid";
                public const string Name = "name";
            }
        }
        public static class ApprovalProcess
        {
            /// <summary>
            /// OwnerId uses the platform's unprefixed ownerid column, while the approval-specific
            /// columns are prefixed.
            /// </summary>
            public const string EntityName = "poappr_approvalprocess";
            public static class Fields
            {
                public const string ApprovalProcessId = "poappr_approvalprocessid";
                public const string OwnerId = "ownerid";
                public const string ApprovalStatusCode = "poappr_approvalstatuscode";
                public const string ApprovalSubmittedById = "poappr_approvalsubmittedbyid";
                public const string ApprovalRetries = "poappr_approvalretries";
            }
        }
        public static class ApprovalProcessStep
        {
            public const string EntityName = "poappr_approvalprocessstep";
            public static class Fields
            {
                public const string ApprovalProcessStepId = "poappr_approvalprocessstepid";
                public const string ApprovalProcessId = "poappr_approvalprocessid";
                /// <summary>
                /// Stores a code that is compared with values like those in ApproverTypeCodeValues,
                /// deciding whether the user or team id applies.
                /// </summary>
                public const string ApproverTypeCode = "poappr_approvertypecode";
                public const string ApprovingTeamId = "poappr_approvingteamid";
                public const string ApprovingUserId = "poappr_approvinguserid";
                public const string Name = "poappr_name";
                /// <summary>
                /// Holds the position of the step within its approval process.
                /// </summary>
                public const string StepNumber = "poappr_stepnumber";
                public const string StateCode = "statecode";
                public const string StatusCode = "statuscode";
            }
        }
        public static class PluginType
        {
            public const string EntityLogicalName = "plugintype";
        }
        public static class SystemUser
        {
            public const string EntityName = "systemuser";
            public static class Fields
            {
                public const string SystemUserId = "systemuserid";
                public const string FullName = "fullname";
                public const string ParentSystemUserId = "parentsystemuserid";
            }
        }
        /// <summary>
        /// Mixes unprefixed activity-style column names with poappr_ columns, so both naming styles
        /// apply when querying this entity.
        /// </summary>
        public static class ApprovalProcessStepInstance
        {
            public const string EntityName = "poappr_approvalprocessstepinstance";
            public static class Fields
            {
                public const string ActivityAdditionalParams = "activityadditionalparams";
                public const string ActivityId = "activityid";
                public const string ActivityTypeCode = "activitytypecode";
                public const string ActualDurationMinutes = "actualdurationminutes";
                public const string ActualEnd = "actualend";
                public const string OwnerId = "ownerid";
                public const string ApprovalStepNumber = "poappr_approvalstepnumber";
                public const string ApprovingTeamId = "poappr_approvingteamid";
                public const string ApprovingUserId = "poappr_approvinguserid";
                /// <summary>
                /// The constant name omits the txt suffix carried by the actual column name, and
                /// only the string value reaches queries.
                /// </summary>
                public const string DeclineReason = "poappr_declinereasontxt";
                public const string PartOfApprovalSet = "poappr_partofapprovalset";
                public const string RegardingObjectId = "regardingobjectid";
                public const string RequiredAttendees = "requiredattendees";
                public const string StateCode = "statecode";
                public const string StatusCode = "statuscode";
                public const string Subject = "subject";
            }
        }
        /// <summary>
        /// Holds only an entity name and an integer object type code, with no column names.
        /// </summary>
        public static class SdkMessageProcessingStep
        {
            public const string EntityLogicalName = "sdkmessageprocessingstep";
            public static class Fields
            {
                public const int ObjectTypeCode = 4608;
            }
        }
        public static class SdkMessage
        {
            public const string EntityLogicalName = "sdkmessage";
        }
    }
}
