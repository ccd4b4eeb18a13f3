namespace TelriNia.Xrm.PowerPack.PowerApproval
{
    /// <summary>
    /// Constants used by the plugin.
    /// </summary>
    public static class PluginConstants
    {
        #region "Public Members"        
        
        /// <summary>
        /// Constant defining pre-image name for Master Approval Status.
        /// </summary>
        public const string PREIMAGEMASTERAPPROVAL = "masterApprovalStatusImage";
        
        /// <summary>
        /// Constant defining pre-image name for Enablle Approval for a entity type.
        /// </summary>
        public const string ENABLEAPPROVALPREIMAGENAME = "entityMasterListImage";

        /// <summary>
        /// Constant defining pre-image name for Approval Step instance.
        /// </summary>
        public const string PREIMAGENAMEAPPROVALSTEPINSTANCE = "approvalStepInstanceImage";

        /// <summary>
        /// Constant defining pre-image name for Approval Step.
        /// </summary>
        public const string PREIMAGENAMEAPPROVALSTEPIMAGE = "approvalStepImage";
        #endregion "Public Members"

        #region "Exception Messages"
        /// <summary>
        /// Containing exception string if context couldn’t be obtained.
        /// </summary>
        public const string EXCEPTION_CONTEXT_CONTEXTISSUE = "Facing issues while retrieving Context.Please contact Dynamics CRM Administrator.";

        /// <summary>
        /// Containing exception string if Plugin is registered under invalid message.
        /// </summary>
        public const string EXCEPTION_CONTEXT_INVALIDMESSAGE = "Plugin registered under invalid message.Please contact Dynamics CRM Administrator. ";

        /// <summary>
        /// Containing exception string if Plugin is registered under invalid stage.
        /// </summary>
        public const string EXCEPTION_CONTEXT_INVALIDSTAGE = "Plugin registered under invalid stage.Please contact Dynamics CRM Administrator. ";

        /// <summary>
        /// Containing exception string if Target doesn’t contain entity info.
        /// </summary>
        public const string EXCEPTION_CONTEXT_INVALIDTARGET = "Target doesn't contain Entity object. Please contact Dynamics CRM Administrator.";

        /// <summary>
        /// Containing exception string if pre-Image not found.
        /// </summary>
        public const string EXCEPTION_CONTEXT_NOPREIMAGE = "Pre-Image not found in the Plugins.Please contact Dynamics CRM Administrator.";

        /// <summary>
        /// Containing exception string if Approval Status code not found in the Target.
        /// </summary>
        public const string EXCEPTION_APPROVALENGINE_NOAPPROVALSTATUS = "No Approval Status Code has been selected.Please try again.";

        /// <summary>
        /// Containing exception string if Approval master record not found.
        /// </summary>
        public const string EXCEPTION_APPROVALINSTANCE_NOMASTER = "Approval Process not associated to the Master record.";
        
        /// <summary>
        /// Containing exception string if Approval master record’s submitted by not found.
        /// </summary>
        public const string EXCEPTION_APPROVALMASTER_NOSUBMITTEDBY = "Approval Submitted-By information for the master record is not present.";
        
        /// <summary>
        /// Containing exception string if Approval master record’s owner not found.
        /// </summary>
        public const string EXCEPTION_APPROVALMASTER_NOOWNER = "OwnerID information for the master record is not presen.";
        
        /// <summary>
        /// Containing exception string if Approval master record’s active step instance present.
        /// </summary>
        public const string EXCEPTION_APPROVALENGINE_HASACTIVEINSTANCES = "This record already has active approval step instance(s). Please close them before proceeding.";
        
        /// <summary>
        /// Containing exception string if Approval master record’s previous step instance doesn’t have user defined.
        /// </summary>
        public const string EXCEPTION_APPROVALMASTER_NOUSERFORPREVIOUSSTEP = "No User defined for the previous step.";
        
        /// <summary>
        /// Containing exception string if Approval step instance doesn’t have user or defined.
        /// </summary>
        public const string EXCEPTION_APPROVALMASTER_STEP_NOUSERORTEAM = "No User or Team defined for the Approval Process Step Instance.";

        /// <summary>
        ///Containing exception string if approval step instance doesn’t have a step type.
        /// </summary>
        public const string EXCEPTION_APPROVALMASTER_STEP_NOTYPEDEFINED = "No Type defined for the Approval Process Step.";
        
        /// <summary>
        /// Containing exception string if user doesn’t have manager defined.
        /// </summary>
        public const string EXCEPTION_APPROVALMASTER_NOMANAGER = "Manager has not assigned for the User: {0}.";

        /// <summary>
        /// Containing exception string if plugin is not attached to approvalprocess entity.
        /// </summary>
        public const string EXCEPTION_CONTEXT_INVALIDENTITY = "Plugin registered under invalid entity.Please contact Dynamics CRM Administrator.";

        /// <summary>
        /// Containing exception string if duplicate step numbers in a approval process.
        /// </summary>
        public const string EXCEPTION_APPROVALSTEP_DUPLICATESTEPNUMBER = "Step number cannot be duplicate.";

        /// <summary>
        /// Containing exception string if no step number defined for a step.
        /// </summary>
        public const string EXCEPTION_APPROVALSTEP_NOSTEPNUMBER = "Step number Cannot Be Empty.";
        #endregion "Exception Messages"

        #region "Trace Messages"
        /// <summary>
        /// Containing RelatedEntities.
        /// </summary>
        public const string CONTEXT_RELATEDENTITIES = "RelatedEntities";

        /// <summary>
        /// Containing Relationship.
        /// </summary>
        public const string CONTEXT_RELATIONSHIP = "Relationship";

        /// <summary>
        /// Containing pre-image name for Master Approval Status.
        /// </summary>
        public const string MASTER_APPROVAL_STATUS_IMAGE = "masterApprovalStatusImage";

        /// <summary>
        /// Containing Target.
        /// </summary>
        public const string CONTEXT_TARGET = "Target";
        #endregion "Trace Messages"

        #region "solution registration names"
        /// <summary>
        /// Containing plugin registration name for ApprovalProcessEngine.
        /// </summary>
        public const string APPROVALPROCESSENGINE_PLUGINTYPENAME = "TelriNia.Xrm.PowerPack.PowerApproval.ApprovalProcessEngine";

        /// <summary>
        /// Containing plugin registration name for ApprovalStepDuplicate.
        /// </summary>
        public const string APPROVALSTEPDUPLICATE_PLUGINTYPENAME = "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.ApprovalStepDuplicate";

        /// <summary>
        /// Containing plugin registration name for EnableForApproval.
        /// </summary>
        public const string APPROVALENTITYLIST_PLUGINTYPENAME = "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.EnableForApproval";

        /// <summary>
        /// Containing plugin registration name for ApprovalStepInstanceStatus.
        /// </summary>
        public const string APPROVALSTEPINSTANCESTATUS_PLUGINTYPENAME = "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.ApprovalStepInstanceStatus";

        /// <summary>
        /// Containing plugin registration name for UnregisterApprovalSteps.
        /// </summary>
        public const string UNREGISTERAPPROVALSTEPS_PLUGINTYPENAME = "TelriNia.Xrm.PowerPack.PowerApproval.Plugins.UnregisterApprovalSteps";
        #endregion "solution registration names"

        #region "Constant"
        /// <summary>
        /// Containing Invalid Plugin Execution Exception text.
        /// </summary>
        public const string EXCEPTION_INVALIDPLUGINEXECUTIONEXCEPTION = "EXCEPTION_INVALIDPLUGINEXECUTIONEXCEPTION : ";

        /// <summary>
        /// Containing Generic Exception text.
        /// </summary>
        public const string EXCEPTION_GENERICEXCEPTION = "EXCEPTION_GENERIC_EXCEPTION : ";

        /// <summary>
        /// Containing solution name.
        /// </summary>
        public const string POWERAPPROVALSOLUTION = "solution";
        #endregion "Constant"
    }
}
