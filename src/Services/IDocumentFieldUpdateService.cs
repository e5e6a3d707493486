/*
 * Contract for updating the dynamic content of the document at a given path.
 */
namespace SELVOTEC.Core.Services;

public interface IDocumentFieldUpdateService
{
    void UpdateDynamicContent(string documentPath);
}
