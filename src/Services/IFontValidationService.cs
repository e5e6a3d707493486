namespace SELVOTEC.Core.Services;

/// <summary>
/// 字体验证服务接口。
/// </summary>
public interface IFontValidationService
{
    /// <summary>
    /// 验证指定 .docx 文档所依赖的字体是否已在系统中安装。
    /// </summary>
    FontValidationResult Validate(string docxPath);

    /// <summary>
    /// Takes the same docxPath and returns the same result type as Validate.
    /// </summary>
    FontValidationResult EnsureFontsAvailable(string docxPath);
}
