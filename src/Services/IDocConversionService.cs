/*
 * Contract for converting the document at a source path into an output path.
 */
namespace SELVOTEC.Core.Services;

public interface IDocConversionService
{
    void Convert(string sourcePath, string outputPath);
}
