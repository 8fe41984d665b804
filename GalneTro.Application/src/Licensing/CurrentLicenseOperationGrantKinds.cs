namespace GalneTro.Application.Licensing;

/// <summary>
/// 授权接口返回的高敏感操作凭据类型常量。
/// </summary>
internal static class CurrentLicenseOperationGrantKinds
{
    /// <summary>
    /// 离线检查归档头授权凭据。
    /// </summary>
    public const string ArchiveInspectHeader = "archive.inspect.header";

    /// <summary>
    /// 读取归档 envelope 授权凭据。
    /// </summary>
    public const string ArchiveReadEnvelope = "archive.read.envelope";

    /// <summary>
    /// 写入归档 envelope 授权凭据。
    /// </summary>
    public const string ArchiveWriteEnvelope = "archive.write.envelope";

    /// <summary>
    /// 打包输入路径授权凭据。
    /// </summary>
    public const string ArchivePackagePaths = "archive.package.paths";

    /// <summary>
    /// 解压 A2F ZIP 负载授权凭据。
    /// </summary>
    public const string ArchiveExtractZip = "archive.extract.zip";

    /// <summary>
    /// 加密 payload 授权凭据。
    /// </summary>
    public const string ArchiveEncryptPayload = "archive.encrypt.payload";

    /// <summary>
    /// 使用高安全律盒压缩模式加密 payload 授权凭据。
    /// </summary>
    public const string ArchiveEncryptBox = "archive.encrypt.box";

    /// <summary>
    /// 解密 payload 授权凭据。
    /// </summary>
    public const string ArchiveDecryptPayload = "archive.decrypt.payload";

    /// <summary>
    /// 打开高安全律盒压缩模式归档、验证完整性并解包授权凭据。
    /// </summary>
    public const string ArchiveDecryptBox = "archive.decrypt.box";
}
