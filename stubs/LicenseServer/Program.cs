using GalneTro.LicenseServer;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: GalneTro.LicenseServer PORT");
    return 2;
}

using var server = new LicenseServerStandIn(port);
Console.WriteLine($"Licence-server stand-in refusing every request on http://127.0.0.1:{port}/ (Ctrl+C stops it).");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
