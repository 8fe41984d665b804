/*
 * Re-attests a protected workflow session every two seconds on a background task until cancelled.
 * The caller passes CancellationToken to its work. That token cancels when the caller's own token
 * does, when Dispose runs, or when an attestation fails, and after a failure ThrowIfFaulted
 * rethrows the recorded error. Dispose stops the loop and waits for it before releasing the token
 * source.
 */
namespace GalneTro.Application.Licensing;

internal sealed class CurrentLicenseWorkflowAttestationMonitor : IDisposable
{
    private readonly CancellationTokenSource _linkedSource;
    private readonly Task _monitorTask;
    private Exception? _fault;

    internal CurrentLicenseWorkflowAttestationMonitor(
        string operation,
        string sessionHandle,
        CancellationToken cancellationToken)
    {
        _linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _monitorTask = Task.Run(() => MonitorAsync(operation, sessionHandle, _linkedSource.Token));
    }

    public CancellationToken CancellationToken => _linkedSource.Token;

    public void ThrowIfFaulted()
    {
        if (_fault is not null)
        {
            throw new InvalidOperationException(_fault.Message, _fault);
        }
    }

    public void Dispose()
    {
        _linkedSource.Cancel();
        try
        {
            _monitorTask.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _linkedSource.Dispose();
        }
    }

    private async Task MonitorAsync(string operation, string sessionHandle, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The first attestation runs only after two seconds. Cancellation during the delay
            // ends the loop with OperationCanceledException, which Dispose catches and ignores.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            try
            {
                CurrentLicenseTokenService.AttestWorkflowSession(sessionHandle);
            }
            catch (Exception ex)
            {
                _fault = new InvalidOperationException(
                    $"Protected workflow attestation failed while attempting to {operation}.",
                    ex);
                // The fault is stored before cancelling, so ThrowIfFaulted can report it once the
                // work sees cancellation.
                _linkedSource.Cancel();
                break;
            }
        }
    }
}
