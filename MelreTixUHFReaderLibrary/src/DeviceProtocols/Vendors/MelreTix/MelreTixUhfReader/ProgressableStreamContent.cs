/*
 * Wraps an in-memory byte array as HTTP content that reports upload progress.
 * SerializeToStreamAsync copies the array to the outgoing stream in chunks of the configured
 * buffer size. After each chunk it calls the progress callback with the bytes sent so far and the
 * total. The length is fixed up front, both in the Content-Length header and through
 * TryComputeLength.
 */
using System.Net;

namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

public class ProgressableStreamContent : HttpContent
{
    private const int DefaultBufferSize = 4096;

    private readonly byte[] _content;
    private readonly int _bufferSize;
    private readonly Action<long, long> _progress;

    public ProgressableStreamContent(byte[] content, Action<long, long> progress, int bufferSize = DefaultBufferSize)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _progress = progress ?? throw new ArgumentNullException(nameof(progress));
        _bufferSize = bufferSize;
        Headers.ContentLength = content.Length;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
        long totalBytes = _content.Length;
        long bytesSent = 0;

        using (var ms = new MemoryStream(_content))
        {
            byte[] buffer = new byte[_bufferSize];
            int bytesRead;

            // Example: a 10000-byte array with the default 4096 buffer is written as 4096, 4096
            // and 1808 bytes, so the callback sees 4096, 8192 and 10000 out of 10000.
            while ((bytesRead = await ms.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                // Scrive i dati nello stream
                await stream.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
                bytesSent += bytesRead;

                // Invoca il callback per il progresso
                _progress(bytesSent, totalBytes);
            }
        }
    }

    /// <summary>
    /// Always reports the array length as known, matching the Content-Length header set in the
    /// constructor.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = _content.Length;
        return true;
    }
}
