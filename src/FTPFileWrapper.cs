/*
 * Implements file access over FTP on top of FtpWebRequest: reading, writing, deleting and checking
 * files and directories by ftp URI. Every remote operation runs inside a retry loop of
 * FTPRetryCount attempts, with FTPRetryTime milliseconds between failures. Each attempt takes one
 * slot of TransferLock for its request, so no more than ConnectionLimit operations talk to the
 * server at once. Existence checks go through ScanDirectory, which caches the name listing of each
 * directory in DirectoriesScanned; Exists and DirectoryExists reuse that cache, and only
 * RescanDirectory forces a fresh listing. OpenRead downloads a whole file into memory and reports
 * progress and errors to an optional status handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace EldeTix
{
	public class FTPFileWrapper : FileWrapper
    {
        /// <summary>
        /// Holds one entry name as the server's name listing returns it, without the directory
        /// part.
        /// </summary>
        public class FileContents
        {
            public string Name { get; private set; } = "";

            public FileContents(string Name)
            {
                this.Name = Name;
            }
        }

        /// <summary>
        /// Cached listing of one directory: DirName is the directory URI as passed to
        /// ScanDirectory, and Files is refilled in place on each successful rescan.
        /// </summary>
        private class DirectoryContents
        {
            public string DirName { get; private set; }

            public List<FileContents> Files { get; private set; }

            internal DirectoryContents(string dirName)
            {
                DirName = dirName;
                Files = new List<FileContents>();
            }
        }

        /// <summary>
        /// Requests that share this group name share pooled connections, which together with
        /// KeepAlive lets consecutive commands reuse an open connection.
        /// </summary>
        public string ConnectionGroupName { get; private set; } = "EldeTixFTP";
        private NetworkCredential Credentials = null;
        public int FTPRetryCount { get; private set; } = 10;
        public int FTPRetryTime { get; private set; } = 1000;
        /// <summary>
        /// Used both as the ServicePoint connection limit and as the count of TransferLock, so the
        /// number of requests in flight matches the connections the service point allows.
        /// </summary>
        private int ConnectionLimit = 2;

        private bool KeepConnection = true;

        /// <summary>
        /// Shared by all threads; entries are only ever added, never removed, so a directory stays
        /// cached for the life of the wrapper.
        /// </summary>
        ConcurrentBag<DirectoryContents> DirectoriesScanned = new ConcurrentBag<DirectoryContents>();
        private Semaphore TransferLock;

        public FTPFileWrapper(string username, string password)
        {
            Credentials = new NetworkCredential(username, password);
            // Starts with all ConnectionLimit slots free, two by default.
            TransferLock = new Semaphore(ConnectionLimit, ConnectionLimit);
        }

        public override bool LongNamesSupported { get { return false; } }

        /// <summary>
        /// Builds a fresh request for one FTP command on a full URI, so each retry gets a new
        /// request object.
        /// </summary>
        FtpWebRequest GetFTPRequest(string path, string command)
        {
            FtpWebRequest request =(FtpWebRequest) WebRequest.Create(path);
            request.Credentials = Credentials;
            request.Method = command;
            request.ConnectionGroupName = ConnectionGroupName;
            request.ServicePoint.ConnectionLimit = ConnectionLimit;
            request.KeepAlive = KeepConnection;
            // Both timeouts are 10 seconds, so a stalled command fails into the caller's retry
            // loop and its slot is released.
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            // Idle pooled connections are dropped after 2 seconds.
            request.ServicePoint.MaxIdleTime = 2000;
            return request;
        }

        /// <summary>
        /// Returns true as soon as one DELETE command gets a response. Each attempt first checks
        /// Exists, which answers from the cached listing; if the file is not listed, no command is
        /// sent and the method returns false.
        /// </summary>
        public override bool Delete(string path)
        {
            for (int i = 0; i < FTPRetryCount; i++)
                if (Exists(path))
                {
                    if (TransferLock != null)
                        TransferLock.WaitOne();
                    FtpWebRequest request = GetFTPRequest(path, WebRequestMethods.Ftp.DeleteFile);

                    FtpWebResponse resp;
                    try
                    {
                        resp = (FtpWebResponse)request.GetResponse();
                        resp.Close();
                        if (TransferLock != null)
                            TransferLock.Release();
                        return true;
                    }
                    catch (Exception e)
                    {
                        if (TransferLock != null)
                            TransferLock.Release();

                        // Waits before the next attempt; with the defaults that is at most 10
                        // attempts about a second apart.
                        Thread.Sleep(FTPRetryTime);
                        continue;
                    }
                }
            return false;
        }

        /// <summary>
        /// Fetches a name-only listing of directory and stores it. Without scanAlways, a directory
        /// that is already cached is left untouched, so repeated Exists calls cost no server round
        /// trip. With scanAlways, the existing entry is reused and its Files list is cleared and
        /// refilled. A new entry joins DirectoriesScanned only after a successful listing, so a
        /// directory whose listing fails on every attempt stays absent.
        /// </summary>
        private void ScanDirectory(string directory, bool scanAlways)
        {
            if ((DirectoriesScanned.Any(dir => dir.DirName.Equals(directory)) == false) || scanAlways)
            {
                var newDir = DirectoriesScanned.FirstOrDefault(dir => dir.DirName.Equals(directory));
                if (newDir == null)
                    newDir = new DirectoryContents(directory);
                    
                //retry loop
                for (int j = 0; j < FTPRetryCount; j++)
                {
                    try
                    {
                        if (TransferLock != null)
                            TransferLock.WaitOne();

                        FtpWebRequest request = GetFTPRequest(directory, WebRequestMethods.Ftp.ListDirectory);
                        FtpWebResponse response = (FtpWebResponse)request.GetResponse();

                        Stream responseStream = response.GetResponseStream();
                        StreamReader reader = new StreamReader(responseStream);

                        // Cleared only after the response has arrived, so a failed attempt keeps
                        // the previous names.
                        newDir.Files.Clear();
                        string name;
                        while ((name = reader.ReadLine()) != null)
                        {
                            newDir.Files.Add(new FileContents(name));

                        }
                        reader.Close();
                        response.Close();
                        // Compares by reference, so a rescanned entry that is already in the bag
                        // is not added twice.
                        if (DirectoriesScanned.Any(dir => dir == newDir) == false)
                            DirectoriesScanned.Add(newDir);

                        if (TransferLock != null)
                            TransferLock.Release();
                        break;
                    }
                    catch (Exception e)
                    {
                        if (TransferLock != null)
                            TransferLock.Release();

                        Thread.Sleep(FTPRetryTime);
                        continue;
                    }

                }
            }
        }

        /// <summary>
        /// True once a listing of userData has succeeded at any time; an empty directory still
        /// counts, since its entry is stored even with no files.
        /// </summary>
        public override bool DirectoryExists(string userData)
        {
            ScanDirectory(userData, false);
            return DirectoriesScanned.Any(dir => dir.DirName.Equals(userData));
        }

        public override bool Exists(string path)
        {
            // Backslashes become slashes so a Windows-style path still parses as a URI and can
            // match the listing.
            path = path.Replace('\\', '/');
            string dirName = new Uri(new Uri(path), ".").OriginalString;

            ScanDirectory(dirName, false);
            DirectoryContents directory = DirectoriesScanned.FirstOrDefault(dir => dir.DirName.Equals(dirName));

            if (directory != null)
            {
                List<string> files = directory.Files.Select(file => directory.DirName + file.Name).ToList();

                // The comparison ignores case, so FILE.TXT matches a listed file.txt.
                return files.Any(file => file.ToUpper().Equals(path.ToUpper()));
            }
            else
                return false;
        }

        /// <summary>
        /// Asks the server for the file size and returns -1 when every attempt fails.
        /// </summary>
        private long GetFileSize(string path)
        {
            long size = -1;
            for (int i = 0; i < FTPRetryCount; i++)
            {
                FtpWebRequest request = GetFTPRequest(path, WebRequestMethods.Ftp.GetFileSize);
                if (TransferLock != null)
                    TransferLock.WaitOne();
                try
                {
                    FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                    using (var resp = (FtpWebResponse)request.GetResponse())
                    {
                        size = resp.ContentLength;
                    }
                    if (TransferLock != null)
                        TransferLock.Release();
                    return size;
                }
                catch (Exception e)
                {
                    if (TransferLock != null)
                        TransferLock.Release();
                    size = -1;
                    Thread.Sleep(FTPRetryTime);
                    continue;
                }
            }
            return size;
            
        }

        /// <summary>
        /// Downloads the whole file into a MemoryStream positioned at 0 and returns it. Returns
        /// null when the file is not listed, when cancel fires, or after all attempts fail. The
        /// size query runs only when a status handler exists, because size is used for progress
        /// alone.
        /// </summary>
        public override Stream OpenRead(string path, TransferStatusHandler transferStatus, CancellationToken cancel)
        {
            if (!Exists(path))
            {
                if (transferStatus != null)
                    transferStatus.Status = "File doesn't exist";
                return null;

            }
 
            long size = -1;
            if (transferStatus != null)
            {
                transferStatus.Status = "Download pending";
                size = GetFileSize(path);
            }

            //retry loop
            for (int j = 0; j < FTPRetryCount; j++)
            {
                if (TransferLock != null)
                    TransferLock.WaitOne();

                FtpWebRequest request = GetFTPRequest(path, WebRequestMethods.Ftp.DownloadFile);
                // Cancelling aborts the request so a blocked GetResponse or Read throws and the
                // slot is freed in the catch. The registration ends with this try.
                using CancellationTokenRegistration registration = cancel.Register(() => request.Abort());
                try
                {
                    FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                    if (transferStatus != null)
                        transferStatus.Status = "Downloading" + ((j > 0)? " (retrying)" : "");

                    using (Stream s = response.GetResponseStream())
                    {
                        int bytesRead = 0;
                        int totalBytesRead = 0;
                        byte[] buf = new byte[512];
                        MemoryStream ms = new MemoryStream();
                        do
                        {
                            if (cancel.IsCancellationRequested)
                            {
                                if (TransferLock != null)
                                    TransferLock.Release();
                                return null;
                            }
                            bytesRead = s.Read(buf, 0, buf.Length);
                            totalBytesRead += bytesRead;
                            if ((transferStatus != null) && (size > 0))
                                transferStatus.Progress = (int)((totalBytesRead * 100L) / size);

                            ms.Write(buf, 0, bytesRead);

                        } while (bytesRead > 0);

                        ms.Flush();
                        // Rewinds so the caller reads from the first byte.
                        ms.Position = 0;
                        if (transferStatus != null)
                        {
                            transferStatus.Progress = 100;
                            transferStatus.Status = "Done";
                        }
                        if (TransferLock != null)
                            TransferLock.Release();
                        return ms;
                    }


                }
                catch (Exception e)
                {
                    if (TransferLock != null)
                        TransferLock.Release();
                    // A cancelled download is aborted on purpose, so it is not retried.
                    if (cancel.IsCancellationRequested)
                        return null;
                    if (transferStatus != null)
                       transferStatus.HandleError(e);

                    Thread.Sleep(FTPRetryTime);
                    continue;

                }    
            }
            return null;
        }

        /// <summary>
        /// Returns the upload stream for path for the caller to write the file contents into, or
        /// null after all attempts fail.
        /// </summary>
        public override Stream OpenWrite(string path)
        {
            for (int j = 0; j < FTPRetryCount; j++)
            {
                if (TransferLock != null)
                    TransferLock.WaitOne();

                FtpWebRequest request = GetFTPRequest(path, WebRequestMethods.Ftp.UploadFile);
                try
                {
                    Stream stream = request.GetRequestStream();
                    // The slot is freed as soon as the stream exists, so the transfer the caller
                    // then performs is not counted against ConnectionLimit.
                    if (TransferLock != null)
                        TransferLock.Release();
                    return stream;
                }
                catch (Exception e)
                {
                    if (TransferLock != null)
                        TransferLock.Release();
                    Thread.Sleep(FTPRetryTime);
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Forces a fresh listing so later Exists and DirectoryExists calls see files changed since
        /// the first scan.
        /// </summary>
        public override void RescanDirectory(string directory)
        {
            ScanDirectory(directory, true);
        }
    }

}
