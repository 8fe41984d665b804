using GalneTro.Application.Licensing;

namespace GalneTro.Application.Contracts;

/// <summary>
/// 定义授权激活与刷新流程。
/// </summary>
public interface ILicenseWorkflowService
{
    /// <summary>
    /// 激活当前设备授权。
    /// </summary>
    /// <param name="request">激活请求。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>激活结果。</returns>
    Task<LicenseActivationResult> ActivateAsync(
        ActivateLicenseRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 刷新当前设备授权。
    /// </summary>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>刷新结果。</returns>
    Task<LicenseActivationResult> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 加载已缓存的授权会话。
    /// </summary>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>会话加载结果。</returns>
    Task<LicenseActivationResult> LoadCachedAsync(CancellationToken cancellationToken = default);
}
