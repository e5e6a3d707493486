/*
 * Contract for replacing or restoring one file; each call may report progress, takes a
 * cancellation token and returns a FileProcessResult.
 */
using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

public interface IDocumentProcessingService
{
    FileProcessResult Replace(ReplaceFileRequest request, IProgress<FileProcessProgress>? progress, CancellationToken cancellationToken);

    FileProcessResult Restore(RestoreFileRequest request, IProgress<FileProcessProgress>? progress, CancellationToken cancellationToken);
}
