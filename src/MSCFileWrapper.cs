/*
 * Offers the same file operations as the FTP wrapper, but on the local file system through
 * System.IO with plain paths. No listing is cached, so every existence check asks the file system
 * and RescanDirectory has nothing to do. Reads copy the whole file into memory with progress and
 * cancellation, and no operation retries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;

namespace EldeTix
{
    public class MSCFileWrapper : FileWrapper
    {
        public MSCFileWrapper()
        {
        }

        public override bool LongNamesSupported { get { return true; } }

        /// <summary>
        /// Returns true only if the file existed and is gone after the delete; a missing file gives
        /// false without calling File.Delete.
        /// </summary>
        public override bool Delete(string path)
        {
            if (Exists(path))
            {
                File.Delete(path);
                return !File.Exists(path);
            }
            return false;
        }

        public override bool DirectoryExists(string userData)
        {
            return Directory.Exists(userData);
        }

        public override bool Exists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Copies the file into a MemoryStream positioned at 0. Returns null for a missing file, on
        /// cancel, or when reading throws, after passing the exception to the handler; there is no
        /// retry.
        /// </summary>
        public override Stream OpenRead(string path, TransferStatusHandler transferStatus, CancellationToken cancel)
        {
            if (Exists(path))
            {
                if (transferStatus != null)
                    transferStatus.Status = "Reading from USB";

                try
                {
                    using (var stream = File.OpenRead(path))
                    {


                        int bytesRead = 0;
                        int totalBytesRead = 0;
                        byte[] buf = new byte[4096];

                        MemoryStream ms = new MemoryStream();

                        do
                        {
                            if (cancel.IsCancellationRequested)
                            {

                                if (transferStatus != null)
                                    transferStatus.Status = "Cancelled";
                                // Returning leaves the using block, so the file handle is closed
                                // on cancel too.
                                return null;
                            }
                            bytesRead = stream.Read(buf, 0, buf.Length);

                            totalBytesRead += bytesRead;
                            if ((transferStatus != null) && (stream.Length > 0))
                                transferStatus.Progress = (int)((totalBytesRead * 100L) / stream.Length);

                            ms.Write(buf, 0, bytesRead);

                        } while (bytesRead > 0);

                        ms.Flush();
                        ms.Position = 0;
                        if (transferStatus != null)
                        {
                            transferStatus.Progress = 100;
                            transferStatus.Status = "Done";
                        }
                        return ms;
                    }

                }
                catch (Exception e)
                {
                    if (transferStatus != null)
                        transferStatus.HandleError(e);
                    return null;

                }
            }
            return null;
        }

        public override Stream OpenWrite(string path)
        {
            // An existing file is truncated, so a shorter write leaves none of the old bytes.
            return File.Create(path);

        }

        /// <summary>
        /// Nothing to refresh, since local checks always query the file system.
        /// </summary>
        public override void RescanDirectory(string path)
        {
        }
    }
}
