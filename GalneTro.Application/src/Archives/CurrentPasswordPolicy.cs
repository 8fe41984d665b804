using GalneTro.Domain.Runtime;

namespace GalneTro.Application.Archives;

public static class CurrentPasswordPolicy
{
    /// <summary>
    /// Throws InvalidOperationException, whose message the protection dialog shows as it is.
    /// </summary>
    public static void Validate(string password)
    {
        var minimumLength = AppBuildInfo.Current.MinimumPasswordLength;
        if (string.IsNullOrEmpty(password) || password.Length < minimumLength)
        {
            throw new InvalidOperationException($"The archive password must be at least {minimumLength} characters long.");
        }
    }
}
