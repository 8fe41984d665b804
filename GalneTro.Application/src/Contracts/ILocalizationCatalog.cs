using GalneTro.Application.Localization;

namespace GalneTro.Application.Contracts;

/// <summary>
/// 定义本地化支持获取接口，用于为桌面壳层提供统一的语言能力视图。
/// </summary>
public interface ILocalizationCatalog
{
    /// <summary>
    /// 获取当前版本支持的语言列表。
    /// </summary>
    IReadOnlyList<LanguageOption> GetSupportedLanguages();
}
