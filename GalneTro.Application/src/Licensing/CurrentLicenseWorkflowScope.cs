/*
 * Runs the supplied callback on the first Dispose only; later Dispose calls return without doing
 * anything.
 */
namespace GalneTro.Application.Licensing;

internal sealed class CurrentLicenseWorkflowScope : IDisposable
{
    private readonly Action _dispose;
    private bool _disposed;

    public CurrentLicenseWorkflowScope(Action dispose)
    {
        _dispose = dispose;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _dispose();
    }
}
