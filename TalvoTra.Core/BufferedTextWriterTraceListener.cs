/*
 * Collects trace text in memory and appends it to a log file only when Flush is called. Write and
 * WriteLine just add strings to a list under one lock. Flush takes the whole list out and writes
 * it under a second lock, so callers adding messages never wait on disk I/O. Before appending, the
 * file is cut down to its newest content when a size cap is set. If the file cannot be opened, the
 * listener switches to a new file name and retries, up to three attempts in all.
 */
namespace TalvoTra.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    internal class BufferedTextWriterTraceListener : TraceListener
    {
        /// <summary>
        /// Messages waiting for the next Flush; only touched while holding _bufferLock.
        /// </summary>
        private List<string> _pendingMessages = new List<string>();
        private readonly object _bufferLock = new object();
        /// <summary>
        /// Serializes flushes so two batches never write the file at the same time.
        /// </summary>
        private readonly object _fileLock = new object();
        /// <summary>
        /// Replaced after a locked-file retry, so later flushes also go to the renamed file.
        /// </summary>
        private string _targetFile;
        /// <summary>
        /// Zero or less turns the size cap off.
        /// </summary>
        public int MaxLogFileSize { get; set; }

        public BufferedTextWriterTraceListener(string targetFile)
        {
            this._targetFile = targetFile;
        }

        public override void Write(string message)
        {
            // to avoid deadlocks lock is released before writing to underlyning stream.
            lock (this._bufferLock)
            {
                this._pendingMessages.Add(message);
            }
        }

        public override void WriteLine(string message)
        {
            // Each line ends with CRLF whatever the platform.
            this.Write(message + "\r\n");
        }

        private void WritePendingMessages()
        {
            List<string> pending;
            lock (this._bufferLock)
            {
                if (this._pendingMessages.Count == 0)
                {
                    return;
                }

                // The batch is copied and the buffer cleared inside the lock, so messages written
                // during the file write wait for the next flush.
                pending = new List<string>(this._pendingMessages);
                this._pendingMessages.Clear();
            }

            int attempt = 0;
            do
            {
                try
                {
                    lock (this._fileLock)
                    {
                        FileStream fileStream = null;
                        try
                        {
                            fileStream = new FileStream(this._targetFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                            fileStream.Position = fileStream.Length;

                            int pendingLength = 0;
                            foreach (string msg in pending)
                            {
                                pendingLength += msg.Length;
                            }

                            // Example: cap 100, file 90 long, batch 20 gives 110 >= 100, so offset
                            // is 80, the last 80 bytes are kept, and the file ends at 100 after
                            // appending.
                            if (this.MaxLogFileSize > 0 &&
                                fileStream.Length + pendingLength >= this.MaxLogFileSize)
                            {
                                try
                                {
                                    // Truncate log
                                    int offset = this.MaxLogFileSize - pendingLength;
                                    // can be in case in one pending message length is greater than log size
                                    offset = offset < 0 ? 0 : offset;
                                    // The kept tail can't exceed the file; a batch of 150 with cap
                                    // 100 clamps offset to 0, emptying the file before the whole
                                    // batch is written.
                                    offset = Math.Min(offset, (int)fileStream.Length);
                                    byte[] buffer = new byte[offset];
                                    if (offset > 0)
                                    {
                                        fileStream.Position = fileStream.Length - offset;
                                        fileStream.Read(buffer, 0, offset);
                                    }

                                    // The file is reopened with Truncate, and the kept tail, if any,
                                    // is written back at the start.
                                    fileStream.Close();
                                    fileStream = new FileStream(this._targetFile, FileMode.Truncate, FileAccess.Write);
                                    fileStream.Write(buffer, 0, offset);
                                }
                                catch
                                {
                                }
                            }

                            // Disposing the writer at the end of the using block also closes
                            // fileStream.
                            StreamWriter tw = new StreamWriter(fileStream);
                            using (tw)
                            {
                                foreach (string msg in pending)
                                {
                                    tw.Write(msg);
                                }
                            }
                        }
                        catch (Exception ex) when (!(ex is IOException))
                        {
                            // Returning here drops this batch of entries. An IOException, such as a
                            // locked file, goes on to the retry below instead.
                            return;
                        }
                        finally
                        {
                            if (fileStream != null)
                            {
                                fileStream.Flush();
                                fileStream.Close();
                                fileStream.Dispose();
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    // Example: app.log becomes a new GUID followed by app.log in the same
                    // directory, and the notice is written first into it. Because continue goes to
                    // the while check, at most three attempts run, and a batch that still fails is
                    // not put back into the buffer.
                    attempt++;
                    string file = Path.GetFileName(this._targetFile);
                    string dir = Path.GetDirectoryName(this._targetFile);
                    file = Guid.NewGuid().ToString() + file;
                    this._targetFile = Path.Combine(dir, file);
                    pending.Insert(0, "Log file locked. New file name: " + this._targetFile + "\r\n");
                    continue;
                }
                catch
                {
                }

                // Reached after a successful write or a non-IO failure, so only IOException causes
                // another attempt.
                break;
            } while (attempt < 3);
        }

        public override void Flush()
        {
            // Only here does buffered text reach the file; Write never touches the disk.
            this.WritePendingMessages();
            base.Flush();
        }

        public override void Close()
        {
            base.Close();
        }
    }
}
