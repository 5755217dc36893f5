/*
 * Declares cancellable asynchronous extraction of a zip archive, read from a file path or an open
 * stream, into a directory.
 */
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.MacDev
{
    public interface IZipArchiveExtractor
    {
        Task Extract(string zipArchivePath, string zipArchiveExtractPath, System.Threading.CancellationToken token);

        Task Extract(Stream zipArchiveStream, string zipArchiveExtractPath, System.Threading.CancellationToken token);
    }
}
