using System.Text;
using Airlock.Control.Redundancy;

namespace Airlock.Control;

/// <summary>
/// Video-encoder previews for the panel display as an MJPEG stream (multipart/x-mixed-replace):
/// each part is the encoder's latest single-frame JPEG, sent again whenever the encoder rewrites it.
/// </summary>
public static class RemotePreviewProxy
{
    private const string Boundary = "frame";
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(200);

    /// <summary>The stream of encoder <paramref name="encoderId"/>'s preview until the client goes away or
    /// <paramref name="stopping"/> fires; 404 while the encoder has written no preview. The encoder writes its
    /// preview next to this controller, so <paramref name="redundancy"/> is not asked for a remote copy.</summary>
    public static IResult VideoEncoder(int encoderId, RedundancyService redundancy, CancellationToken stopping) =>
        File.Exists(EncodeService.PreviewPath(encoderId))
            ? new MjpegResult(EncodeService.PreviewPath(encoderId), stopping)
            : Results.NotFound();

    private sealed class MjpegResult(string path, CancellationToken stopping) : IResult
    {
        public async Task ExecuteAsync(HttpContext http)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, stopping);
            http.Response.ContentType = $"multipart/x-mixed-replace; boundary={Boundary}";
            var last = DateTime.MinValue;
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    var written = File.GetLastWriteTimeUtc(path);
                    // A frame is sent only when the file changed and holds a whole JPEG (SOI..EOI); one
                    // caught mid-write is read again on the next poll.
                    if (written != last && ReadJpeg() is { } jpeg)
                    {
                        last = written;
                        var head = Encoding.ASCII.GetBytes(
                            $"--{Boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                        await http.Response.Body.WriteAsync(head, cts.Token);
                        await http.Response.Body.WriteAsync(jpeg, cts.Token);
                        await http.Response.Body.WriteAsync("\r\n"u8.ToArray(), cts.Token);
                        await http.Response.Body.FlushAsync(cts.Token);
                    }
                    await Task.Delay(Poll, cts.Token);
                }
            }
            catch (OperationCanceledException) { }
        }

        private byte[]? ReadJpeg()
        {
            try
            {
                var b = File.ReadAllBytes(path);
                return b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8 && b[^2] == 0xFF && b[^1] == 0xD9 ? b : null;
            }
            catch (IOException) { return null; }
        }
    }
}
