using GalneTro.Application.Archives;

namespace GalneTro.Application.Contracts;

/// <summary>
/// 定义归档创建、检查与解密流程。
/// </summary>
public interface IArchiveWorkflowService
{
    /// <summary>
    /// 创建 A2F 归档。
    /// </summary>
    /// <param name="request">创建请求。</param>
    /// <param name="progress">进度回调。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>创建结果。</returns>
    Task<CreateArchiveResult> CreateAsync(
        CreateArchiveRequest request,
        IProgress<ArchiveOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查归档头与所需凭据类型。
    /// </summary>
    /// <param name="request">检查请求。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>检查结果。</returns>
    Task<ArchiveInspectionResult> InspectAsync(
        InspectArchiveRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 解密归档并将负载写入输出文件。
    /// </summary>
    /// <param name="request">解密请求。</param>
    /// <param name="progress">进度回调。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>解密结果。</returns>
    Task<UnlockArchiveResult> UnlockAsync(
        UnlockArchiveRequest request,
        IProgress<ArchiveOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
