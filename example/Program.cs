// Plays the CRM pipeline's part on the stand-in in stubs/: seeds a small organisation, runs each
// plug-in with the message, stage, target and pre-image that its code expects, and prints the
// trace and what changed.
using CrmStandIn;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerApproval;
using TelriNia.Xrm.PowerPack.PowerApproval.Plugins;

// One in-memory service, org, backs every scenario, so rows made early stay visible later. The
// process made for the step checks is the regarding record of the step instances, and the
// entity-list id from the first run is the target of the last. Before any plug-in runs, the code
// seeds the rows that registration looks up: the Update and Create messages, one plug-in type per
// name and a message filter for account Update. Each scenario goes through Run, which builds a
// fresh context, calls Execute, and turns a refusal into a printed line and false, so later
// scenarios still run.
var org = new OrganizationService();
org.DeclareAttributes("account", new StringAttributeMetadata { LogicalName = "name" });
org.DeclarePrimaryIdAttribute("poappr_approvalprocessstepinstance", "activityid");
var updateMessage = org.Create(new Entity("sdkmessage") { ["name"] = "Update" });
org.Create(new Entity("sdkmessage") { ["name"] = "Create" });
string[] pluginTypes =
{
    PluginConstants.APPROVALPROCESSENGINE_PLUGINTYPENAME, PluginConstants.APPROVALSTEPDUPLICATE_PLUGINTYPENAME,
    PluginConstants.APPROVALENTITYLIST_PLUGINTYPENAME, PluginConstants.APPROVALSTEPINSTANCESTATUS_PLUGINTYPENAME,
    PluginConstants.UNREGISTERAPPROVALSTEPS_PLUGINTYPENAME,
};
foreach (var typeName in pluginTypes) org.Create(new Entity("plugintype") { ["name"] = typeName });
org.Create(new Entity("sdkmessagefilter") { ["primaryobjecttypecode"] = "account", ["sdkmessageid"] = new EntityReference("sdkmessage", updateMessage) });

Console.WriteLine("== EnableForApproval: account moved from Draft to Registered");
var entityList = new Entity("poappr_approvalentitylist", Guid.NewGuid());
// The target carries only the changed status, as an Update target does, while the pre-image
// supplies the entity name and the old status; the list row itself is never stored, and only its
// id is used.
Run(new EnableForApproval(), "Update", 40,
    new Entity(entityList.LogicalName, entityList.Id) { ["ppp_fa_approvalstatus"] = new OptionSetValue(561640001) },
    "PPPA_PreImage", new Entity(entityList.LogicalName, entityList.Id) { ["ppp_fa_approvalentity"] = "account", ["ppp_fa_approvalstatus"] = new OptionSetValue(561640000) });
var account = ((RetrieveEntityResponse)org.Execute(new RetrieveEntityRequest { LogicalName = "account" })).EntityMetadata;
Console.WriteLine("account's fields: " + string.Join(", ", account.Attributes.Select(a => a.LogicalName + " (" + a.AttributeType + ")")));
foreach (var step in All("sdkmessageprocessingstep")) Console.WriteLine("step: " + step["name"] + ", filtering " + step["filteringattributes"]);
foreach (var form in All("systemform")) Console.WriteLine("form: " + form["name"] + " with " + form["formxml"]);

Console.WriteLine();
Console.WriteLine("== ApprovalStepDuplicate: two steps of one process, then a step number already used");
var process = new EntityReference("poappr_approvalprocess", org.Create(new Entity("poappr_approvalprocess") { ["poappr_name"] = "Purchase order" }));
// Director reuses number 1 within the same process, so it should be refused; the two earlier steps
// are stored by then, because a step is saved only after its run succeeds.
foreach (var (name, number) in new[] { ("Manager", 1), ("Finance", 2), ("Director", 1) })
{
    var step = new Entity("poappr_approvalprocessstep") { ["poappr_name"] = name, ["poappr_stepnumber"] = number, ["poappr_approvalprocessid"] = process };
    // Create is called after Run, so the stored step holds any change the plug-in made to the
    // target, and the printed name is read back from storage.
    if (Run(new ApprovalStepDuplicate(), "Create", 20, step)) Console.WriteLine("saved step " + number + ": " + org.Retrieve(step.LogicalName, org.Create(step), new ColumnSet(true))["poappr_name"]);
}

Console.WriteLine();
Console.WriteLine("== ApprovalStepInstanceStatus: the first of two step instances approved, then the second");
// ToList makes the two rows once; the lazy Select alone would create a new pair on every
// enumeration.
var instances = new[] { 1, 2 }.Select(number => org.Create(new Entity("poappr_approvalprocessstepinstance")
{
    ["subject"] = "Step " + number, ["regardingobjectid"] = process, ["poappr_approvalstepnumber"] = number,
    ["statecode"] = new OptionSetValue(0), ["statuscode"] = new OptionSetValue(number == 1 ? 561640000 : 1),
})).ToList();
foreach (var instance in instances)
{
    var target = new Entity("poappr_approvalprocessstepinstance", instance) { ["statuscode"] = new OptionSetValue(2), ["statecode"] = new OptionSetValue(1) };
    // The pre-image is read from storage before the update below, so it holds the values from
    // before this change; the update is applied only afterwards, so the rows printed next include
    // it.
    Run(new ApprovalStepInstanceStatus(), "Update", 40, target, "approvalStepInstanceImage", org.Retrieve(target.LogicalName, instance, new ColumnSet(true)));
    org.Update(target);
    foreach (var row in All("poappr_approvalprocessstepinstance")) Console.WriteLine(row["subject"] + ": statuscode " + ((OptionSetValue)row["statuscode"]).Value);
    var status = org.Retrieve(process.LogicalName, process.Id, new ColumnSet("poappr_approvalstatuscode")).GetAttributeValue<OptionSetValue>("poappr_approvalstatuscode");
    Console.WriteLine("process poappr_approvalstatuscode: " + (status == null ? "not set" : status.Value.ToString()));
}

Console.WriteLine();
Console.WriteLine("== ApprovalProcessEngine: an approval record moved to pa_progress 4");
// No configuration row with a licence key is created, so, as the engine tests show, this run
// should be refused, leaving pa_level at 1 and no email rows.
var approval = org.Create(new Entity("pa_approval") { ["pa_progress"] = new OptionSetValue(1), ["pa_level"] = 1 });
Run(new ApprovalProcessEngine(), "Update", 40, new Entity("pa_approval", approval) { ["pa_progress"] = new OptionSetValue(4) },
    "PreUpdate", org.Retrieve("pa_approval", approval, new ColumnSet(true)));
Console.WriteLine("pa_level: " + org.Retrieve("pa_approval", approval, new ColumnSet(true))["pa_level"] + ", emails: " + All("email").Count);

Console.WriteLine();
Console.WriteLine("== UnregisterApprovalSteps: stage 10");
// Take(4) leaves out the type of the plug-in under test. Each of the four gets an Update step and
// a Create step, and only the Create step gets an image, so the count before is 8 steps and 4
// images.
foreach (var typeName in pluginTypes.Take(4))
{
    org.Create(new Entity("sdkmessageprocessingstep") { ["name"] = typeName + " of: Update of: " + typeName });
    var createStep = org.Create(new Entity("sdkmessageprocessingstep") { ["name"] = typeName + " of: Create of: " + typeName });
    org.Create(new Entity("sdkmessageprocessingstepimage") { ["entityalias"] = "image", ["sdkmessageprocessingstepid"] = new EntityReference("sdkmessageprocessingstep", createStep) });
}
Console.WriteLine("steps before: " + All("sdkmessageprocessingstep").Count + ", images before: " + All("sdkmessageprocessingstepimage").Count);
// Stage 10 with a target that holds only the list id; the image under entityMasterListImage is the
// bare entity from the first run, with a logical name and id and no attributes.
Run(new UnregisterApprovalSteps(), "Update", 10, new Entity("poappr_approvalentitylist", entityList.Id), "entityMasterListImage", entityList);
Console.WriteLine("steps left: " + string.Join(", ", All("sdkmessageprocessingstep").Select(s => s["name"])) + "; images left: " + All("sdkmessageprocessingstepimage").Count);

bool Run(IPlugin plugin, string message, int stage, Entity target, string imageName = null, Entity image = null)
{
    var context = new PluginExecutionContext { MessageName = message, Stage = stage, PrimaryEntityName = target.LogicalName, PrimaryEntityId = target.Id, UserId = Guid.NewGuid() };
    context.InputParameters["Target"] = target;
    if (imageName != null) context.PreEntityImages[imageName] = image;
    try
    {
        plugin.Execute(new PipelineServiceProvider(context, org, new ConsoleTracer()));
        return true;
    }
    catch (InvalidPluginExecutionException ex)
    {
        Console.WriteLine("Refused: " + ex.Message);
        return false;
    }
}

List<Entity> All(string entityName) => org.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }).Entities.ToList();
