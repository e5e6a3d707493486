/*
 * Finds the text-bearing stories of a Word package and the images placed in them, and describes
 * each as a PartContext or ImageContext. EnumerateTextParts yields the main document first. It
 * then walks every part reachable through relationships, breadth-first, and yields headers,
 * footers, comments, notes and charts. EnumerateImageParts runs over those stories twice, once for
 * DrawingML drawings and once for VML pictures and embedded objects, and resolves each
 * relationship id to an ImagePart of the story's part. For VML, layout comes from the shape's
 * CSS-like style string, which is parsed into a map and read for size, rotation and wrap mode.
 * Both enumerators are lazy iterators, so no work happens until a caller enumerates them, and each
 * enumeration repeats the whole walk.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Picture = DocumentFormat.OpenXml.Wordprocessing.Picture;
using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services
{
    public partial class DocumentProcessingService : IDocumentProcessingService
    {
        /// <summary>
        /// The result is lazy, and the main story always comes first when it exists. Other stories
        /// follow in breadth-first order of the relationship graph, so headers and notes linked
        /// straight from the main part come before anything nested deeper.
        /// </summary>
        internal static IEnumerable<PartContext> EnumerateTextParts(WordprocessingDocument document)
        {
            var mainPart = document.MainDocumentPart;
            // A package without a main document part gives an empty sequence rather than an error.
            if (mainPart == null)
            {
                yield break;
            }

            if (mainPart.Document != null)
            {
                yield return new PartContext
                {
                    Part = mainPart,
                    Root = mainPart.Document,
                    PartUri = mainPart.Uri.ToString(),
                    StoryType = "main"
                };
            }

            // The queue holds containers whose relationships have not yet been expanded. The
            // visited set makes sure each part is handled once, so cycles and parts shared by
            // several parents are neither yielded twice nor re-queued.
            var queue = new Queue<OpenXmlPartContainer>();
            var visited = new HashSet<OpenXmlPart>();
            queue.Enqueue(mainPart);

            while (queue.Count > 0)
            {
                var container = queue.Dequeue();
                foreach (var relationship in container.Parts)
                {
                    var part = relationship.OpenXmlPart;
                    // HashSet.Add returns false for a part already seen, which folds the duplicate
                    // check and the insertion into one step.
                    if (part == null || !visited.Add(part))
                    {
                        continue;
                    }

                    // Parts without a root element, such as binary image parts, are not yielded,
                    // but they still fall through to the enqueue below.
                    if (part.RootElement != null && IsTextRelevantPart(part))
                    {
                        yield return new PartContext
                        {
                            Part = part,
                            Root = part.RootElement,
                            PartUri = part.Uri.ToString(),
                            StoryType = GetStoryType(part)
                        };
                    }

                    // Every newly seen part is queued, whether or not it is relevant to text, so
                    // relevant parts reachable only through other parts are still found.
                    queue.Enqueue(part);
                }
            }
        }

        /// <summary>
        /// The index in each loop counts every candidate element in the story, including ones
        /// skipped for lacking a resolvable image. ObjectIndex is therefore the element's position
        /// among all drawings (or all VML containers) of that part. The DrawingML and VML sequences
        /// each start numbering at 0 in every part.
        /// </summary>
        private static IEnumerable<ImageContext> EnumerateImageParts(WordprocessingDocument document)
        {
            foreach (var partContext in EnumerateTextParts(document))
            {
                // Descendants covers the whole story tree, so drawings nested in text boxes and
                // tables are included here; the story type is adjusted for text boxes later.
                var drawings = partContext.Root.Descendants<Drawing>().ToList();
                for (var index = 0; index < drawings.Count; index++)
                {
                    var drawing = drawings[index];
                    // Only the first blip with a non-blank embed id counts, so a drawing whose
                    // pictures are only linked, with no embed, is skipped.
                    var blip = drawing.Descendants<Blip>().FirstOrDefault(item => item.Embed != null && !string.IsNullOrWhiteSpace(item.Embed.Value));
                    if (blip == null)
                    {
                        continue;
                    }

                    ImagePart? imagePart = null;
                    // GetPartById throws for an id the part does not know. Any failure here, like
                    // a target that is not an ImagePart, just skips the drawing.
                    try
                    {
                        imagePart = partContext.Part.GetPartById(blip.Embed!.Value!) as ImagePart;
                    }
                    catch
                    {
                        imagePart = null;
                    }

                    if (imagePart != null)
                    {
                        yield return CreateImageContext(partContext, drawing, blip, imagePart, index);
                    }
                }

                // A Picture inside an EmbeddedObject is left out because the EmbeddedObject itself
                // is collected, so an OLE object's preview image is reported once, with the
                // embedded-object container kind.
                var vmlContainers = partContext.Root.Descendants()
                    .Where(item => (item is Picture picture
                            && !picture.Ancestors<EmbeddedObject>().Any())
                        || item is EmbeddedObject)
                    .ToList();
                for (var index = 0; index < vmlContainers.Count; index++)
                {
                    var containerElement = vmlContainers[index];
                    // The first ImageData carrying a non-blank relationship id is chosen, using
                    // the same lookup as the line below.
                    var imageData = containerElement.Descendants<DocumentFormat.OpenXml.Vml.ImageData>()
                        .FirstOrDefault(item => !string.IsNullOrWhiteSpace(GetVmlRelationshipId(item)));
                    if (imageData == null)
                    {
                        continue;
                    }

                    var relationshipId = GetVmlRelationshipId(imageData);
                    ImagePart? imagePart = null;
                    try
                    {
                        // The id cannot be null here because the FirstOrDefault filter above only
                        // accepts image data whose id is non-blank.
                        imagePart = partContext.Part.GetPartById(relationshipId!) as ImagePart;
                    }
                    catch
                    {
                        imagePart = null;
                    }

                    if (imagePart != null)
                    {
                        yield return CreateVmlImageContext(partContext, containerElement, imageData, imagePart, relationshipId!, index);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the context for a DrawingML image. The size is read from the inline extent, or
        /// else from the anchor extent, and is 0 when neither gives a value. An image inside a text
        /// box is reported with story type "textbox" in place of the story's own type.
        /// </summary>
        private static ImageContext CreateImageContext(
            PartContext partContext,
            Drawing drawing,
            Blip blip,
            ImagePart imagePart,
            int drawingIndex)
        {
            var inline = drawing.GetFirstChild<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>();
            var anchor = drawing.GetFirstChild<DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor>();
            // Matching on the local name only catches txbxContent in any namespace, so both
            // DrawingML and VML text boxes count.
            var isTextBoxContext = drawing.Ancestors().Any(item =>
                string.Equals(item.LocalName, "txbxContent", StringComparison.OrdinalIgnoreCase));
            var storyType = isTextBoxContext ? "textbox" : partContext.StoryType;

            long displayWidthEmu = 0;
            long displayHeightEmu = 0;
            if (inline?.Extent != null)
            {
                displayWidthEmu = inline.Extent.Cx == null ? 0 : inline.Extent.Cx.Value;
                displayHeightEmu = inline.Extent.Cy == null ? 0 : inline.Extent.Cy.Value;
            }
            else if (anchor?.Extent != null)
            {
                displayWidthEmu = anchor.Extent.Cx == null ? 0 : anchor.Extent.Cx.Value;
                displayHeightEmu = anchor.Extent.Cy == null ? 0 : anchor.Extent.Cy.Value;
            }

            var transform = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Transform2D>().FirstOrDefault();
            // DrawingML rotation is stored in 60000ths of a degree: a value of 5400000 becomes 90
            // degrees.
            double rotationDegree = transform?.Rotation != null ? transform.Rotation.Value / 60000d : 0d;

            return new ImageContext
            {
                ParentPart = partContext.Part,
                ImagePart = imagePart,
                RelationshipId = blip.Embed!.Value!,
                RelationKey = (partContext.PartUri ?? string.Empty) + "::" + blip.Embed!.Value!,
                PartUri = imagePart.Uri.ToString(),
                StoryType = storyType,
                ContainerPath = BuildContainerPath(partContext.PartUri, drawing, partContext.Root),
                ContainerKind = "drawing",
                ObjectType = inline != null ? "inlineImage" : "floatingImage",
                Layout = new DiffImageLayout
                {
                    DisplayWidthEmu = displayWidthEmu,
                    DisplayHeightEmu = displayHeightEmu,
                    WrapMode = DetermineWrapMode(inline, anchor),
                    RotationDegree = rotationDegree
                },
                ObjectIndex = drawingIndex
            };
        }

        /// <summary>
        /// Builds the context for a VML picture or embedded object. Size, rotation and wrap mode
        /// come from the enclosing shape's style map. The program id and package extension come
        /// from an OLEObject descendant when there is one, and stay null otherwise.
        /// </summary>
        private static ImageContext CreateVmlImageContext(
            PartContext partContext,
            OpenXmlElement containerElement,
            DocumentFormat.OpenXml.Vml.ImageData imageData,
            ImagePart imagePart,
            string relationshipId,
            int pictureIndex)
        {
            // Only the nearest enclosing Shape is consulted. Image data outside any shape yields
            // an empty style map, which gives zero dimensions and zero rotation.
            var shapeElement = imageData.Ancestors<DocumentFormat.OpenXml.Vml.Shape>().FirstOrDefault();
            var styleMap = ParseVmlStyle(shapeElement?.Style?.Value);
            var isTextBoxContext = containerElement.Ancestors().Any(item =>
                string.Equals(item.LocalName, "txbxContent", StringComparison.OrdinalIgnoreCase));
            var storyType = isTextBoxContext ? "textbox" : partContext.StoryType;
            var programId = GetEmbeddedProgramId(containerElement);
            // The OLE relationship is resolved against the story's part, the same part that holds
            // the image relationship.
            var packageExtension = GetEmbeddedPackageExtension(partContext.Part, containerElement);

            return new ImageContext
            {
                ParentPart = partContext.Part,
                ImagePart = imagePart,
                RelationshipId = relationshipId,
                RelationKey = (partContext.PartUri ?? string.Empty) + "::" + relationshipId,
                PartUri = imagePart.Uri.ToString(),
                StoryType = storyType,
                ContainerPath = BuildContainerPath(partContext.PartUri, containerElement, partContext.Root),
                ContainerKind = GetContainerKind(containerElement),
                EmbeddedProgramId = programId,
                EmbeddedPackageExtension = packageExtension,
                ObjectType = DetermineVmlObjectType(styleMap, containerElement),
                Layout = new DiffImageLayout
                {
                    DisplayWidthEmu = ParseVmlDimensionToEmu(styleMap, "width"),
                    DisplayHeightEmu = ParseVmlDimensionToEmu(styleMap, "height"),
                    WrapMode = DetermineVmlWrapMode(styleMap, containerElement),
                    RotationDegree = ParseVmlRotation(styleMap)
                },
                ObjectIndex = pictureIndex
            };
        }

        /// <summary>
        /// Inline always wins. An anchor is then checked for wrap elements among its direct
        /// children in a fixed order, so if several are present the first in this list decides. An
        /// anchor with none of them reports "anchor".
        /// </summary>
        private static string DetermineWrapMode(
            DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline? inline,
            DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor? anchor)
        {
            if (inline != null)
            {
                return "inline";
            }

            if (anchor == null)
            {
                return "unknown";
            }

            if (anchor.Elements<DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapSquare>().Any())
            {
                return "square";
            }

            if (anchor.Elements<DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapTight>().Any())
            {
                return "tight";
            }

            if (anchor.Elements<DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapThrough>().Any())
            {
                return "through";
            }

            if (anchor.Elements<DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapTopBottom>().Any())
            {
                return "topBottom";
            }

            if (anchor.Elements<DocumentFormat.OpenXml.Drawing.Wordprocessing.WrapNone>().Any())
            {
                return "none";
            }

            return "anchor";
        }

        /// <summary>
        /// The RelationshipId attribute is preferred when non-blank; otherwise the RelId value is
        /// returned as is, and callers filter out blank results.
        /// </summary>
        private static string? GetVmlRelationshipId(DocumentFormat.OpenXml.Vml.ImageData? imageData)
        {
            if (imageData == null)
            {
                return null;
            }

            if (imageData.RelationshipId != null && !string.IsNullOrWhiteSpace(imageData.RelationshipId.Value))
            {
                return imageData.RelationshipId.Value;
            }

            if (imageData.RelId != null)
            {
                return imageData.RelId.Value;
            }

            return null;
        }

        /// <summary>
        /// EmbeddedObject is tested first; the enumeration only passes EmbeddedObject or Picture
        /// elements, so "unknown" is not reached from there.
        /// </summary>
        private static string GetContainerKind(OpenXmlElement containerElement)
        {
            if (containerElement is EmbeddedObject)
            {
                return "embeddedObject";
            }

            if (containerElement is Picture)
            {
                return "vmlPicture";
            }

            return "unknown";
        }

        /// <summary>
        /// Returns the ProgID attribute of the first OLEObject found under the container, or null
        /// when there is no OLE element or the attribute is blank.
        /// </summary>
        private static string? GetEmbeddedProgramId(OpenXmlElement containerElement)
        {
            var oleObjectElement = GetEmbeddedOleObjectElement(containerElement);
            return GetOpenXmlAttributeValue(oleObjectElement, "ProgID");
        }

        /// <summary>
        /// The OLEObject's "id" attribute is treated as a relationship id on the given part. Its
        /// target URI's extension is normalised, so "/word/embeddings/oleObject1.bin" gives ".bin".
        /// A missing id, a missing part or a failed lookup all return null.
        /// </summary>
        private static string? GetEmbeddedPackageExtension(OpenXmlPartContainer? partContainer, OpenXmlElement containerElement)
        {
            var oleObjectElement = GetEmbeddedOleObjectElement(containerElement);
            var relationshipId = GetOpenXmlAttributeValue(oleObjectElement, "id");
            if (string.IsNullOrWhiteSpace(relationshipId) || partContainer == null)
            {
                return null;
            }

            try
            {
                var packagePart = partContainer.GetPartById(relationshipId);
                return NormalizePackageExtension(System.IO.Path.GetExtension(packagePart?.Uri.ToString()));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Searches by local name only, in any namespace and in any case, so the first OLEObject
        /// anywhere under the container is returned whatever element type the SDK gave it.
        /// </summary>
        private static OpenXmlElement? GetEmbeddedOleObjectElement(OpenXmlElement? containerElement)
        {
            if (containerElement == null)
            {
                return null;
            }

            return containerElement.Descendants()
                .FirstOrDefault(item => string.Equals(item.LocalName, "OLEObject", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Attributes are matched by local name alone, ignoring namespace and case, and blank
        /// values are skipped. The first non-blank match is returned.
        /// </summary>
        private static string? GetOpenXmlAttributeValue(OpenXmlElement? element, string localName)
        {
            if (element == null || string.IsNullOrWhiteSpace(localName))
            {
                return null;
            }

            var attributes = element.GetAttributes();
            if (attributes == null)
            {
                return null;
            }

            foreach (var attribute in attributes)
            {
                if (string.Equals(attribute.LocalName, localName, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(attribute.Value))
                {
                    return attribute.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Makes extensions comparable: "DOCX", " .Docx " and ".docx" all become ".docx", and null
        /// or whitespace becomes null.
        /// </summary>
        private static string? NormalizePackageExtension(string? extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return null;
            }

            var normalized = extension.Trim();
            if (!normalized.StartsWith(".", StringComparison.Ordinal))
            {
                normalized = "." + normalized;
            }

            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Parses "key:value;key:value" into a case-insensitive map. Each segment is split at its
        /// first colon only, so values that contain colons stay whole. Segments without a colon or
        /// with an empty key are dropped, and a repeated key keeps its last value. For example,
        /// "width:120pt;height:90pt" gives width=120pt and height=90pt.
        /// </summary>
        private static IDictionary<string, string> ParseVmlStyle(string? style)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(style))
            {
                return map;
            }

            foreach (var rawSegment in style.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = rawSegment.Split(new[] { ':' }, 2);
                if (pair.Length != 2)
                {
                    continue;
                }

                var key = (pair[0] ?? string.Empty).Trim();
                var value = (pair[1] ?? string.Empty).Trim();
                if (key.Length == 0)
                {
                    continue;
                }

                map[key] = value;
            }

            return map;
        }

        /// <summary>
        /// The value must be a number, optionally negative and decimal, followed directly by
        /// letters or percent signs. A space between number and unit, or an unknown unit such as
        /// "%" or "em", gives 0. A number without a unit is read as pixels at 96 per inch. Each
        /// unit is converted to inches, then to EMUs at 914400 per inch, rounded. For example, 72pt
        /// is 1 inch, or 914400; 2.54cm is also 914400; 48px is 457200.
        /// </summary>
        private static long ParseVmlDimensionToEmu(IDictionary<string, string>? styleMap, string key)
        {
            if (styleMap == null || !styleMap.TryGetValue(key, out var rawValue) || string.IsNullOrWhiteSpace(rawValue))
            {
                return 0;
            }

            var match = Regex.Match(rawValue.Trim(), @"^(?<value>-?\d+(?:\.\d+)?)(?<unit>[a-z%]*)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return 0;
            }

            if (!double.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numericValue))
            {
                return 0;
            }

            var unit = (match.Groups["unit"].Value ?? string.Empty).Trim().ToLowerInvariant();
            double inches;
            switch (unit)
            {
                case "":
                case "px":
                    inches = numericValue / 96d;
                    break;
                case "pt":
                    inches = numericValue / 72d;
                    break;
                case "pc":
                    inches = numericValue / 6d;
                    break;
                case "in":
                    inches = numericValue;
                    break;
                case "cm":
                    inches = numericValue / 2.54d;
                    break;
                case "mm":
                    inches = numericValue / 25.4d;
                    break;
                case "twip":
                case "dxa":
                    inches = numericValue / 1440d;
                    break;
                default:
                    return 0;
            }

            // Rounding to the nearest EMU keeps fractional results, such as 1px = 9525 EMU
            // exactly, from being cut down by the cast.
            return (long)Math.Round(inches * 914400d);
        }

        private static double ParseVmlRotation(IDictionary<string, string>? styleMap)
        {
            if (styleMap == null || !styleMap.TryGetValue("rotation", out var rawValue) || string.IsNullOrWhiteSpace(rawValue))
            {
                return 0d;
            }

            // Unlike the size parser, this takes the first number anywhere in the value and
            // ignores any suffix, so "90" and "90deg" both give 90 degrees.
            var match = Regex.Match(rawValue.Trim(), @"-?\d+(?:\.\d+)?", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return 0d;
            }

            if (!double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rotation))
            {
                return 0d;
            }

            return rotation;
        }

        /// <summary>
        /// Precedence is the type attribute of the office:word wrap element first, then the
        /// mso-wrap-style entry, then "anchor" for absolute positioning. Everything else is
        /// "inline". A value that NormalizeVmlWrapMode does not recognise falls through to the next
        /// source rather than being returned.
        /// </summary>
        private static string DetermineVmlWrapMode(IDictionary<string, string>? styleMap, OpenXmlElement containerElement)
        {
            var vmlWordWrap = GetVmlWordWrapType(containerElement);
            if (!string.IsNullOrWhiteSpace(vmlWordWrap))
            {
                var normalizedWordWrap = NormalizeVmlWrapMode(vmlWordWrap);
                if (!string.IsNullOrWhiteSpace(normalizedWordWrap))
                {
                    return normalizedWordWrap;
                }
            }

            var msoWrapStyle = styleMap != null && styleMap.TryGetValue("mso-wrap-style", out var wrapValue)
                ? wrapValue
                : null;
            var normalizedWrapMode = NormalizeVmlWrapMode(msoWrapStyle);
            if (!string.IsNullOrWhiteSpace(normalizedWrapMode))
            {
                return normalizedWrapMode;
            }

            var position = styleMap != null && styleMap.TryGetValue("position", out var positionValue)
                ? positionValue
                : null;
            if (!string.IsNullOrWhiteSpace(position) && string.Equals(position.Trim(), "absolute", StringComparison.OrdinalIgnoreCase))
            {
                return "anchor";
            }

            return "inline";
        }

        /// <summary>
        /// Maps the accepted spellings to the same names DetermineWrapMode uses. For example,
        /// "TopAndBottom" and "top-bottom" both become "topBottom". Anything else gives null so the
        /// caller can try its next source.
        /// </summary>
        private static string? NormalizeVmlWrapMode(string? wrapValue)
        {
            if (string.IsNullOrWhiteSpace(wrapValue))
            {
                return null;
            }

            var normalized = wrapValue!.Trim();
            if (normalized.Equals("square", StringComparison.OrdinalIgnoreCase))
            {
                return "square";
            }

            if (normalized.Equals("tight", StringComparison.OrdinalIgnoreCase))
            {
                return "tight";
            }

            if (normalized.Equals("through", StringComparison.OrdinalIgnoreCase))
            {
                return "through";
            }

            if (normalized.Equals("topandbottom", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("top-bottom", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("topbottom", StringComparison.OrdinalIgnoreCase))
            {
                return "topBottom";
            }

            if (normalized.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return "none";
            }

            if (normalized.Equals("inline", StringComparison.OrdinalIgnoreCase))
            {
                return "inline";
            }

            if (normalized.Equals("anchor", StringComparison.OrdinalIgnoreCase))
            {
                return "anchor";
            }

            return null;
        }

        /// <summary>
        /// Returns the type attribute of the first wrap element in the office:word namespace that
        /// has a non-blank type. Wrap elements from other namespaces are ignored.
        /// </summary>
        private static string? GetVmlWordWrapType(OpenXmlElement containerElement)
        {
            if (containerElement == null)
            {
                return null;
            }

            foreach (var descendant in containerElement.Descendants())
            {
                if (!string.Equals(descendant.LocalName, "wrap", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var namespaceUri = descendant.NamespaceUri ?? string.Empty;
                if (!string.Equals(namespaceUri, "urn:schemas-microsoft-com:office:word", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var attributes = descendant.GetAttributes();
                if (attributes == null)
                {
                    continue;
                }

                // OpenXmlAttribute is a struct, so when no type attribute exists FirstOrDefault
                // gives a default value whose Value is null, which the blank check below rejects.
                var typeAttribute = attributes.FirstOrDefault(item => string.Equals(item.LocalName, "type", StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(typeAttribute.Value))
                {
                    return typeAttribute.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Anything whose resolved wrap mode is not "inline", including "anchor", "square" or
        /// "none", is classed as a floating image. This repeats the wrap calculation used for the
        /// layout, so the two always agree.
        /// </summary>
        private static string DetermineVmlObjectType(IDictionary<string, string>? styleMap, OpenXmlElement containerElement)
        {
            var wrapMode = DetermineVmlWrapMode(styleMap, containerElement);
            if (!string.Equals(wrapMode, "inline", StringComparison.OrdinalIgnoreCase))
            {
                return "floatingImage";
            }

            return "inlineImage";
        }

        /// <summary>
        /// Charts are recognised by the part's class name containing "ChartPart" in any case, so
        /// any chart part type named that way is included.
        /// </summary>
        private static bool IsTextRelevantPart(OpenXmlPart part)
        {
            return part is HeaderPart
                || part is FooterPart
                || part is WordprocessingCommentsPart
                || part is FootnotesPart
                || part is EndnotesPart
                || part.GetType().Name.IndexOf("ChartPart", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The checks follow the same order and tests as IsTextRelevantPart. Here it is only called
        /// on parts that passed that filter, so the final "main" is not reached from this file.
        /// </summary>
        private static string GetStoryType(OpenXmlPart part)
        {
            if (part is HeaderPart)
            {
                return "header";
            }

            if (part is FooterPart)
            {
                return "footer";
            }

            if (part is WordprocessingCommentsPart)
            {
                return "comment";
            }

            if (part is FootnotesPart)
            {
                return "footnote";
            }

            if (part is EndnotesPart)
            {
                return "endnote";
            }

            if (part.GetType().Name.IndexOf("ChartPart", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "chart";
            }

            return "main";
        }
    }
}
