/*
 * Streams the body of an HTTP GET to a file in 64 KB chunks. It keeps a count of bytes written in
 * Now, the expected length in Total and a whole-number percentage in Progress. Only Progress
 * raises a change notification. FileDownload resets Now and overwrites Total but leaves Progress
 * at its last value, so Reset is what clears all three between downloads.
 */
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Maui.Utility
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class FileDownloader : NotificationObject
    {
        private int _progress = 0;

        private long _total = 0;

        private long _now = 0;

        public async Task FileDownload(Uri downloadUri, string savePath, HttpClient httpClient, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read as a
            // stream instead of being buffered whole; ct is not passed here, so cancellation only
            // acts inside the loop.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // Without a Content-Length header Total becomes 0, which turns off the percentage
            // updates below.
            this.Total = response.Content.Headers.ContentLength ?? 0;
            // Any status other than 200 returns normally without creating the file.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                using (var stream = await response.Content.ReadAsStreamAsync())
                {

                    // FileMode.Create replaces any file already at savePath.
                    using (var fileStream = new FileStream(savePath, FileMode.Create))
                    {
                        this.Now = 0;
                        var bufferSize = 1024 * 64;
                        while (true)
                        {
                            if (ct.IsCancellationRequested)
                            {
                                throw new TaskCanceledException("Download task was canceled.");
                            }

                            ct.ThrowIfCancellationRequested();

                            var buffer = new byte[bufferSize];
                            var readAsyncLength = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                            // A zero-length read marks the end of the stream.
                            if (readAsyncLength == 0)
                            {
                                break;
                            }
                               
                            this.Now += readAsyncLength;
                            if (this.Total > 0)
                            {
                                // Float division is truncated to an int, e.g. 32768 of 131072
                                // bytes gives 25.
                                this.Progress = (int)(((float)this.Now / (float)this.Total) * 100);
                            }

                            // Only the bytes actually read are written, so a short final chunk
                            // adds no padding.
                            await fileStream.WriteAsync(buffer.AsMemory(0, readAsyncLength), ct);
                        }
                    }
                }
            }

        }

        public int Progress
        {
            get { return this._progress; }
            set
            {
                if( this._progress != value )
                {
                    this._progress = value;
                    this.RaisePropertyChanged(nameof(this.Progress));
                }
            }
        }

        public long Total
        {
            get { return this._total; }
            set
            {
                if (this._total != value)
                {
                    this._total = value;
                }
            }
        }

        public long Now
        {
            get { return this._now; }
            set
            {
                if (this._now != value)
                {
                    this._now = value;
                }
            }
        }

        public void Reset()
        {
            this.Progress = 0;
            this.Total = 0;
            this.Now = 0;
        }
    }
}
