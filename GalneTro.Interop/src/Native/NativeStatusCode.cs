/*
 * Names the integer results of native calls: Ok is zero and InternalError is 255.
 */
namespace GalneTro.Interop.Native;

public enum NativeStatusCode
{
    Ok = 0,
    InvalidArgument = 1,
    InvalidArchive = 2,
    InvalidLicense = 3,
    NotAvailable = 4,
    InternalError = 255
}
