/*
 * Kinds of instructions sent back to the client, read through IClientDirective.Type. Undefined is
 * the default zero value.
 */
namespace SolviVio.Configuration.Domain
{
	public enum ClientDirectiveType {
		Undefined,
		ShowMessage,
		AddDomain,
		RemoveDomain,
		ReloadDomain,
		AuthenticateUser,
		RevalidateDomain,
		RefreshDashboard,
		LoadConfiguration,
		UpdateStatusSummary,
		UpdateCommands,
		UpdateDashboardContent,
		UpdateDomain,
        ShowModalDashboard,
        RefreshMetadataCache,
        PromptDownloadFile,
        PromptUploadFile
    }
}
