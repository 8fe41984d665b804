namespace GalneTro.Application.Licensing;

/// <summary>
/// Build-time license client configuration.
/// </summary>
/// <remarks>
/// 生产发行构建允许更新值；非公开构件不得将该配置替换为测试域名或测试证书。
/// </remarks>
internal static class CurrentLicenseBuildConfig
{
    /// <summary>
    /// 授权服务器 HTTPS endpoint。
    /// </summary>
    public const string DefaultServerUrl = "https://license.vendor.example";

    /// <summary>
    /// 生产默认授权服务器 Host 白名单。
    /// 多个 Host 使用英文逗号分隔，比较时忽略大小写和端口。
    /// </summary>
    public const string TrustedProductionHosts = "license.vendor.example";

    /// <summary>
    /// 生产默认授权服务器证书公钥 SHA-256 Pin 白名单。
    /// 多个 Pin 使用英文逗号分隔，值为 Base64、Base64URL 或 hex 编码的 32 字节 SHA-256。
    /// </summary>
    public const string TrustedProductionSpkiPinsSha256 = "9808C06B417EC1541843B8E12DEAC608B683731EA66CE068DAD386B7E7487799";
}
