/*
 * Copies a single file to a destination, either from disk or from an entry inside a SharpZipLib
 * ZipFile. It reports progress through FetchProgressChanged and the outcome through
 * FetchFileCompleted. Each FetchFileAsync overload creates a fresh CancellationTokenSource in
 * _cancelSource, which CancelAsync cancels. Each overload resets the counters, records the source
 * size, and hands an open stream to CopyFileAsync, which writes through a shared 1 MiB buffer.
 * FetchFile is a separate synchronous overwrite copy that reports no events.
 */
using ICSharpCode.SharpZipLib.Zip;
using MagicViewerCommon.Events;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MagicViewerCommon.Services
{
    public class InstallService
    {
        private byte[] _buffer;
        private readonly int BufferSize = 1024 * 1024;
        /// <summary>
        /// Replaced by each fetch, so it always refers to the most recently started one.
        /// </summary>
        private CancellationTokenSource _cancelSource;
        private long _totalFileSize;
        private long _transferredSize;

        public event EventHandler<FetchProgressChangedEventArgs> FetchProgressChanged;
        public event EventHandler<AsyncCompletedEventArgs> FetchFileCompleted;

        public InstallService()
        {
            this._buffer = new byte[BufferSize];
        }
        ~InstallService()
        {
            this.Dispose(false);
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// When called from the finalizer (disposing false), the managed token source is left
        /// alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cancelSource?.Dispose();
            }
        }

        public string CombinePath(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        public string GetDirectoryPath(string source)
        {
            return Path.GetDirectoryName(source);
        }

        public void FetchFile(string source, string dest)
        {
            File.Copy(source, dest, true);
        }

        /// <summary>
        /// async void: the caller cannot await this overload, so every exception is caught and
        /// delivered only through FetchFileCompleted.
        /// </summary>
        public async void FetchFileAsync(string source, string dest)
        {
            Exception error = null;
            _cancelSource = new CancellationTokenSource();
            try
            {
                _transferredSize = 0;
                var fileInfo = new FileInfo(source);
                _totalFileSize = fileInfo.Length;
                using (var reader = File.OpenRead(fileInfo.FullName))
                {
                    await CopyFileAsync(reader, dest, _cancelSource.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                // Cancelled reflects the token state at completion, independently of whether error
                // was set.
                FetchFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, _cancelSource.Token.IsCancellationRequested, null));
            }
        }

        /// <summary>
        /// Reports the result twice, as a bool return value and through the completion event; a
        /// missing entry becomes a FileNotFoundException, which yields false.
        /// </summary>
        public async Task<bool> FetchFileAsync(ZipFile sdb, string source, string dest)
        {
            Exception error = null;
            _cancelSource = new CancellationTokenSource();
            try
            {
                _transferredSize = 0;

                var entry = sdb.GetEntry(source);
                if (entry == null)
                {
                    throw new FileNotFoundException(source + "が存在しません。");
                }

                // The destination may sit under folders that do not exist yet, so its parent is
                // created before File.Create runs.
                var parentDir = Path.GetDirectoryName(dest);
                if (!Directory.Exists(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }

                // ZipEntry.Size is the uncompressed size, which matches the bytes read from the
                // decompressing input stream.
                _totalFileSize = entry.Size;
                using (var reader = sdb.GetInputStream(entry))
                {
                    await CopyFileAsync(reader, dest, _cancelSource.Token).ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
            finally
            {
                FetchFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, _cancelSource.Token.IsCancellationRequested, null));
            }
        }

        public void CancelAsync()
        {
            // Cancellation surfaces as OperationCanceledException from the checks in CopyFileAsync
            // and is caught by whichever fetch is running.
            _cancelSource?.Cancel();
        }

        private async Task CopyFileAsync(Stream reader, string dest, CancellationToken cancelToken)
        {
            using (var writer = File.Create(dest))
            {
                while (true)
                {
                    // The loop ends when a read returns 0; the cancellation checks after the read
                    // and the write stop the copy between chunks.
                    var readSize = await reader.ReadAsync(_buffer, 0, BufferSize, cancelToken).ConfigureAwait(false);
                    if (readSize <= 0)
                    {
                        break;
                    }
                    cancelToken.ThrowIfCancellationRequested();

                    await writer.WriteAsync(_buffer, 0, readSize, cancelToken).ConfigureAwait(false);
                    cancelToken.ThrowIfCancellationRequested();

                    _transferredSize += readSize;
                    // For example, a 10 MiB source after three 1 MiB chunks gives
                    // 3145728*100/10485760 = 30.
                    var progressRate = (int)(_transferredSize * 100 / _totalFileSize);
                    var eventArgs = new FetchProgressChangedEventArgs(progressRate, _transferredSize, _totalFileSize);
                    FetchProgressChanged?.Invoke(this, eventArgs);
                }

                await writer.FlushAsync().ConfigureAwait(false);
            }
        }
    }
}
