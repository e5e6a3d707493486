using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Vml;

namespace SELVOTEC.Core.Utilities;

/// <summary>
/// Text that a VML shape holds in an attribute instead of in runs: WordArt's v:textpath string.
/// </summary>
public static class VmlTextMetadataUtility
{
    public static bool IsVmlShapeElement(OpenXmlElement element)
    {
        return element is Shape;
    }

    /// <summary>
    /// One binding per text path with text; Apply writes new text back to its attribute.
    /// </summary>
    public static IList<VmlTextBinding> CreateBindings(OpenXmlElement element)
    {
        return element.Elements<TextPath>()
            .Where(textPath => !string.IsNullOrEmpty(textPath.String?.Value))
            .Select(textPath => new VmlTextBinding
            {
                Text = textPath.String!.Value,
                Apply = text => textPath.String = text
            })
            .ToList();
    }
}

public sealed class VmlTextBinding
{
    public string Text { get; set; }

    public bool IsEquationText { get; set; }

    public bool IsChartText { get; set; }

    public Action<string> Apply { get; set; }
}
