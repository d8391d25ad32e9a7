/*
 * Copies a directory tree asynchronously and raises progress events that count bytes across the
 * whole tree rather than per file. CopyDirectoryAsync first measures the total size with the
 * GetTotalFileSize extension and resets the byte counter. It then recurses through
 * CopyDirectoryInnerAsync, which copies a directory's files before descending into its
 * subdirectories. CopyFileInnerAsync streams each file through one shared 1 MiB buffer. Because
 * the buffer and both counters are instance fields, calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MagicViewerCommon.Events;
using MagicViewerCommon.Extensions;

namespace MagicViewerCommon.Services
{
    public class DirectoryService
    {
        /// <summary>
        /// Allocated once in the constructor and reused by every file copy, so no per-file
        /// allocation occurs.
        /// </summary>
        private byte[] _buffer;
        private readonly int BufferSize = 1024 * 1024;
        /// <summary>
        /// Set once per CopyDirectoryAsync call and used as the denominator for every progress
        /// event in that run.
        /// </summary>
        private long _totalFileSize;
        private long _transferredSize;

        public event EventHandler<CopyProgressChangedEventArgs> CopyProgressChanged;
        public event EventHandler<AsyncCompletedEventArgs> CopyFileCompleted;

        public DirectoryService()
        {
            _buffer = new byte[BufferSize];
        }

        public async Task CopyDirectoryAsync(string source, string dest, CancellationToken cancelToken)
        {
            var dirInfo = new DirectoryInfo(source);
            // The total must be known before any file is copied; otherwise the progress
            // percentages would have no fixed base.
            _totalFileSize = dirInfo.GetTotalFileSize();
            _transferredSize = 0;
            await CopyDirectoryInnerAsync(dirInfo, dest, cancelToken).ConfigureAwait(false);
        }

        private async Task CopyDirectoryInnerAsync(DirectoryInfo dirInfo, string destDir, CancellationToken cancelToken)
        {
            // Destination directories are created lazily at each recursion level, so nested
            // targets need no pre-existing structure.
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            foreach (var file in dirInfo.GetFiles())
            {
                var filePath = Path.Combine(destDir, file.Name);
                await CopyFileInnerAsync(file, filePath, cancelToken).ConfigureAwait(false);
            }

            foreach (var nextDir in dirInfo.GetDirectories())
            {
                var nextDirPath = Path.Combine(destDir, nextDir.Name);
                await CopyDirectoryInnerAsync(nextDir, nextDirPath, cancelToken).ConfigureAwait(false);
            }
        }

        public async Task CopyFileInnerAsync(FileInfo file, string dest, CancellationToken cancelToken)
        {
            using (var reader = File.OpenRead(file.FullName))
            using (var writer = File.Create(dest))
            {
                // A do-while runs at least once, so an empty file still reads 0 bytes, writes 0
                // bytes and raises one progress event before Position == Length == 0 ends the
                // loop.
                do
                {
                    var readSize = await reader.ReadAsync(_buffer, 0, BufferSize, cancelToken).ConfigureAwait(false);
                    cancelToken.ThrowIfCancellationRequested();

                    await writer.WriteAsync(_buffer, 0, readSize, cancelToken).ConfigureAwait(false);
                    cancelToken.ThrowIfCancellationRequested();

                    // The counter is cumulative across files, e.g. a second 1 MiB chunk in a 4 MiB
                    // tree gives 2097152*100/4194304 = 50.
                    _transferredSize += readSize;
                    // A tree with zero total bytes reports 100 instead of dividing by zero.
                    var progressRate = _totalFileSize == 0 ? 100 : (int)(_transferredSize * 100 / _totalFileSize);
                    var eventArgs = new CopyProgressChangedEventArgs(file.Name, progressRate, _transferredSize, _totalFileSize);
                    CopyProgressChanged?.Invoke(this, eventArgs);
                } while (reader.Position != reader.Length);

                await writer.FlushAsync().ConfigureAwait(false);
            }
        }

        public static List<string> GetFilePathList(string baseDirectory)
        {
            var fileList = new List<string>();

            // Normalizes to exactly one trailing separator, so "base" and "base\" both strip the
            // prefix from "base\sub\a.txt" to leave "sub\a.txt".
            var baseDirPath = baseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var filePath in Directory.GetFiles(baseDirectory, "*", SearchOption.AllDirectories))
            {
                var fileRelative = filePath.Substring(baseDirPath.Length);
                fileList.Add(fileRelative);
            }

            return fileList;
        }
    }
}
