/*
 * Abstract file access that transfers go through, with concrete storage supplied by subclasses.
 * All three OpenRead conveniences funnel into the one abstract overload. They fill in a null
 * status handler or a default token that never cancels where the caller gives none.
 */
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace EldeTix
{
    public abstract class FileWrapper
    {

        public abstract bool Exists(string path);
        public Stream OpenRead(string path)
        {
            return OpenRead(path, null, new CancellationToken());
        }
        public Stream OpenRead(string path, TransferManager transferManager)
        {
            // Takes the status callback and the cancel token from the transfer manager, which must
            // therefore not be null.
            return OpenRead(path, transferManager.TransferStatus, transferManager.CancelTransferToken);
        }
        public Stream OpenRead(string path, TransferStatusHandler transferStatus)
        {
            return OpenRead(path, transferStatus, new CancellationToken());
        }
        public abstract Stream OpenRead(string path, TransferStatusHandler transferStatus, CancellationToken cancel);
        public abstract Stream OpenWrite(string path);
        public abstract bool DirectoryExists(string userData);
        public abstract bool Delete(string path);
        public abstract bool LongNamesSupported { get; }
        public abstract void RescanDirectory(string path);
    }
}
