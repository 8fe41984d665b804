/*
 * Guards licensed operations using the locally cached license. Every public entry point first
 * calls RustCoreLibrary.EnsureRuntimeIntegrity; the token-based paths then throw
 * InvalidOperationException when the cache has no document or a blank token. Failures from
 * CurrentLicenseTokenService are caught and replaced by a message chosen from the status that
 * CurrentLicenseCacheReader.Load reports. OpenWorkflowScope stores a workflow session handle in an
 * AsyncLocal, and while it is set, IssueOperationGrant and StartWorkflowAttestationMonitor use
 * that session instead of the cached token.
 */
using GalneTro.Interop.Native;

namespace GalneTro.Application.Licensing;

internal static class CurrentLicenseArchiveAuthorization
{
    /// <summary>
    /// AsyncLocal keeps the session per async flow: tasks started after it is set see the value,
    /// but values they set do not flow back. Because OpenWorkflowScope is synchronous, the value it
    /// sets stays visible to its caller.
    /// </summary>
    private static readonly AsyncLocal<WorkflowSessionContext?> ActiveWorkflowSession = new();

    public static void DemandActiveLicense(string operation)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        CurrentLicenseCacheDocument? document = CurrentLicenseCacheStore.LoadDocument();
        if (document is null || string.IsNullOrWhiteSpace(document.Token))
        {
            throw new InvalidOperationException(
                $"An active license is required to {operation}.");
        }

        try
        {
            // Only whether validation throws matters; the parsed result is discarded.
            _ = CurrentLicenseTokenService.ParseAndValidateToken(document.Token, null);
        }
        catch
        {
            // The caught exception is dropped and the message comes from a fresh cache load: if
            // Load reports Expired, the caller sees the renew-or-reactivate text for this
            // operation.
            throw new InvalidOperationException(
                BuildOperationError(CurrentLicenseCacheReader.Load().Status, operation));
        }
    }

    public static string IssueOperationGrant(
        string operation,
        string operationId,
        string targetBinding)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // Inside an open workflow scope the grant is issued against the session handle and the
        // cache file is not read.
        if (ActiveWorkflowSession.Value is { } workflow)
        {
            try
            {
                return CurrentLicenseTokenService.IssueWorkflowOperationGrant(
                    workflow.SessionHandle,
                    operationId,
                    targetBinding);
            }
            catch
            {
                throw new InvalidOperationException(
                    BuildOperationError(CurrentLicenseCacheReader.Load().Status, operation));
            }
        }

        CurrentLicenseCacheDocument? document = CurrentLicenseCacheStore.LoadDocument();
        if (document is null || string.IsNullOrWhiteSpace(document.Token))
        {
            throw new InvalidOperationException(
                $"An active license is required to {operation}.");
        }

        try
        {
            return CurrentLicenseTokenService.IssueOperationGrant(
                document.Token,
                operationId,
                targetBinding);
        }
        catch
        {
            throw new InvalidOperationException(
                BuildOperationError(CurrentLicenseCacheReader.Load().Status, operation));
        }
    }

    public static IDisposable OpenWorkflowScope(
        string operation,
        string workflowKind,
        string workflowBinding)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        CurrentLicenseCacheDocument? document = CurrentLicenseCacheStore.LoadDocument();
        if (document is null || string.IsNullOrWhiteSpace(document.Token))
        {
            throw new InvalidOperationException(
                $"An active license is required to {operation}.");
        }

        try
        {
            // Captured before opening so that closing this scope restores an outer scope's
            // session, which lets scopes nest.
            WorkflowSessionContext? previous = ActiveWorkflowSession.Value;
            string sessionHandle = CurrentLicenseTokenService.OpenWorkflowSession(
                document.Token,
                workflowKind,
                workflowBinding);
            // Only reached after OpenWorkflowSession succeeds, so a failed open leaves the current
            // session unchanged.
            ActiveWorkflowSession.Value = new WorkflowSessionContext(sessionHandle);
            return new CurrentLicenseWorkflowScope(() =>
            {
                try
                {
                    CurrentLicenseTokenService.CloseWorkflowSession(sessionHandle);
                }
                finally
                {
                    // Runs even if closing the session throws, so the previous session is always
                    // restored.
                    ActiveWorkflowSession.Value = previous;
                }
            });
        }
        catch
        {
            throw new InvalidOperationException(
                BuildOperationError(CurrentLicenseCacheReader.Load().Status, operation));
        }
    }

    public static CurrentLicenseWorkflowAttestationMonitor StartWorkflowAttestationMonitor(
        string operation,
        CancellationToken cancellationToken)
    {
        RustCoreLibrary.EnsureRuntimeIntegrity();
        // Requires an open workflow scope in the current async flow; no license cache check is
        // made here.
        if (ActiveWorkflowSession.Value is not { } workflow)
            throw new InvalidOperationException(
                $"An active workflow session is required to {operation}.");

        return new CurrentLicenseWorkflowAttestationMonitor(
            operation,
            workflow.SessionHandle,
            cancellationToken);
    }

    private static string BuildOperationError(
        GalneTro.Domain.Licensing.LicenseStatus status,
        string operation)
    {
        // Statuses with no specific message, such as Unlicensed or Active, fall back to the generic
        // activation message.
        return status switch
        {
            GalneTro.Domain.Licensing.LicenseStatus.Expired =>
                $"The current license has expired. Renew or reactivate it before you can {operation}.",
            GalneTro.Domain.Licensing.LicenseStatus.DeviceMismatch =>
                $"This license is bound to a different device. Activate this device before you can {operation}.",
            GalneTro.Domain.Licensing.LicenseStatus.Invalid =>
                $"The local license cache is invalid. Activate the app again before you can {operation}.",
            _ => $"An active license is required to {operation}."
        };
    }

    private sealed record WorkflowSessionContext(string SessionHandle);
}
