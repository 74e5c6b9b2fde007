/*
 * Streams the body of an HTTP GET response into a file in 64 KB chunks. It publishes percent
 * complete through Progress, which raises a change notification that a bound view can follow. The
 * caller supplies the HttpClient and a cancellation token, and the token is checked before every
 * read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub.WPF.Utility
{
    public class FileDownloader : NotificationObject
    {
        private int _progress = 0;

        public async Task FileDownload(Uri dlPath, string savePath, HttpClient httpClient, CancellationToken ct)
        {
            // HTTPリクエストを作成
            using var request = new HttpRequestMessage(HttpMethod.Get, dlPath);

            // リクエストを送信し、レスポンスを取得
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // A missing Content-Length becomes 0, and that later skips progress updates entirely
            // instead of dividing by zero.
            var totalSize = response.Content.Headers.ContentLength ?? 0;

            // レスポンスが成功した場合、ファイルをダウンロード
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Reached only for status 200. Any other status returns without creating a file or
                // throwing. FileMode.Create overwrites any existing file at savePath.
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(savePath, FileMode.Create))
                {
                    long nowSize = 0;
                    while (true)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            throw new TaskCanceledException("Download task was canceled.");
                        }

                        ct.ThrowIfCancellationRequested();

                        var buffer = new byte[65536]; // 64 KBの固定バッファを使用
                        int bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);

                        if (bytesRead == 0) // ダウンロード終了
                        {
                            break;
                        }
                        nowSize += bytesRead;
                        if (totalSize > 0)
                        {
                            // The percentage is truncated. For example, 250,000 of 1,000,000 bytes
                            // gives 25 and 999,999 gives 99, so 100 appears only once every byte
                            // has been read.
                            Progress = (int)
                                (((float)nowSize / (float)totalSize) * 100);
                        }
                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    }
                }
            }
        }

        public int Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    RaisePropertyChanged(nameof(Progress));
                }
            }
        }
    }
}
