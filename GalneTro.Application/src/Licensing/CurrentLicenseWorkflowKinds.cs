/*
 * Holds string constants that name the three archive workflows: create, inspect and unlock.
 */
namespace GalneTro.Application.Licensing;

internal static class CurrentLicenseWorkflowKinds
{
    public const string ArchiveCreate = "archive.workflow.create";
    public const string ArchiveInspect = "archive.workflow.inspect";
    public const string ArchiveUnlock = "archive.workflow.unlock";
}
