/*
 * Copies an input stream to an output stream asynchronously with Begin/End calls, through one
 * buffer and one read or write at a time. Pump starts a read, and each finished write schedules
 * the next Pump. A zero-byte read or any exception ends the loop through Finish, which posts the
 * callback with Delivered or Aborted and releases the semaphore. Wait blocks a caller until that
 * release or until its timeout runs out.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace aTubeCatcher
{
    public sealed class StreamPump : IDisposable
    {
        private readonly byte[] buffer;
        /// <summary>
        /// Starts at 0 with a maximum of 1, so Wait blocks until Finish releases. A second release
        /// throws SemaphoreFullException, which Finish catches.
        /// </summary>
        private readonly SemaphoreSlim sem = new SemaphoreSlim(0, 1);

        public StreamPump(Stream inputStream, Stream outputStream, int bufferSize)
        {
            // The one buffer serves every read and write, so the next read may begin only after
            // EndWrite; the Pump chain keeps that order.
            this.buffer = new byte[bufferSize];
            this.Input = inputStream;
            this.Output = outputStream;
        }

        public Stream Input { get; }

        public Stream Output { get; }

        /// <summary>
        /// Only the semaphore is disposed; the streams stay with whoever passed them in.
        /// </summary>
        public void Dispose()
        {
            this.sem.Dispose();
        }

        private void Finish(StreamPumpResult result, StreamPumpCallback callback)
        {
            // The callback runs on the thread pool and is not awaited, so it can still be running
            // after Wait has returned.
            if (callback != null)
                Task.Run(() => callback(this, result));

            try
            {
                this.sem.Release();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
            }
        }

        public void Pump(StreamPumpCallback callback)
        {
            try
            {
                this.Input.BeginRead(this.buffer, 0, this.buffer.Length, readResult =>
                {
                    try
                    {
                        int read = this.Input.EndRead(readResult);
                        // A read of zero bytes marks the end of the input, which counts as a full
                        // delivery.
                        if (read <= 0)
                            this.Finish(StreamPumpResult.Delivered, callback);
                        else
                        {
                            try
                            {
                                this.Output.BeginWrite(this.buffer, 0, read, writeResult =>
                                {
                                    try
                                    {
                                        this.Output.EndWrite(writeResult);
                                        // The next read starts on the thread pool, so the stack
                                        // does not grow with the size of the stream even when the
                                        // Begin calls complete at once and run their callbacks
                                        // inline.
                                        Task.Run(() => this.Pump(callback));
                                    }
                                    catch (Exception ex)
                                    {
                                        this.Finish(StreamPumpResult.Aborted, callback);
                                    }
                                }, null);
                            }
                            catch (Exception ex)
                            {
                                this.Finish(StreamPumpResult.Aborted, callback);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Finish(StreamPumpResult.Aborted, callback);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                this.Finish(StreamPumpResult.Aborted, callback);
            }
        }

        /// <summary>
        /// Returns true if the pump finished within timeout milliseconds; Timeout.Infinite (-1)
        /// waits with no limit.
        /// </summary>
        public bool Wait(int timeout)
        {
            return this.sem.Wait(timeout);
        }
    }
}
