/*
 * Renders PDF pages to images in a child process that runs this same assembly with the Switch
 * argument, talking to it over redirected standard input and output. The parent side, OpenAsync
 * then PageAsync, sends a 4-byte length and the whole document, reads back the page count, then
 * asks for pages one 4-byte index at a time. Each requested page comes back as a length-prefixed
 * image. The child side, RunWorker and Serve, loads the document with Windows.Data.Pdf and answers
 * page requests until its input ends. OpenAsync must finish before PageAsync, because it creates
 * the process and both streams; Dispose kills the child and is also hooked to every cancellation
 * token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace CyteRel.Native
{
    internal sealed class PatientPdfPreview : IDisposable
    {
        /// <summary>
        /// Passed as the child's only argument.
        /// </summary>
        internal const string Switch = "--patient-pdf-preview";
        internal uint PageCount { get; private set; }
        /// <summary>
        /// Set once by OpenAsync; Dispose swaps it to null and releases it together with both pipe
        /// streams.
        /// </summary>
        private Process worker;
        private Stream input;
        private Stream output;

        internal async Task OpenAsync(Stream data, CancellationToken token)
        {
            var info = new ProcessStartInfo();
            info.FileName = typeof(PatientPdfPreview).Assembly.Location;
            info.Arguments = Switch;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            worker = Process.Start(info);
            input = worker.StandardInput.BaseStream;
            output = worker.StandardOutput.BaseStream;
            // Cancelling disposes the whole preview and kills the child, so a pending pipe read or
            // write fails instead of waiting forever; the object cannot be reused afterwards.
            using (token.Register(Dispose))
            {
                // The checked cast throws for streams above int.MaxValue bytes; the child itself
                // rejects anything above 209715200 bytes (200 MiB).
                await WriteInt(input, checked((int)data.Length), token);
                await data.CopyToAsync(input, 81920, token);
                await input.FlushAsync(token);
                var count = await ReadInt(output, token);
                if (count <= 0)
                    throw new InvalidDataException(NativeLanguage.Text("Le document PDF est illisible."));
                PageCount = (uint)count;
            }
        }

        internal async Task<byte[]> PageAsync(uint index, CancellationToken token)
        {
            using (token.Register(Dispose))
            {
                await WriteInt(input, checked((int)index), token);
                await input.FlushAsync(token);
                var count = await ReadInt(output, token);
                // 33554432 bytes (32 MiB) is the same limit the child applies before sending.
                if (count <= 0 || count > 33554432)
                    throw new InvalidDataException(NativeLanguage.Text("La page PDF est illisible."));
                var page = new byte[count];
                await Fill(output, page, count, token);
                return page;
            }
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes only one caller do the cleanup when a cancellation
            // callback and an explicit Dispose race.
            var child = Interlocked.Exchange(ref worker, null);
            if (child == null) return;
            // Ignores the case where the process exits between the HasExited check and Kill.
            try { if (!child.HasExited) child.Kill(); } catch (InvalidOperationException) { }
            finally
            {
                if (input != null) input.Dispose();
                if (output != null) output.Dispose();
                child.Dispose();
            }
        }

        private static Task WriteInt(Stream dest, int number, CancellationToken token)
        {
            // Uses the machine's native byte order; both ends run the same code on the same
            // machine, so they agree.
            var data = BitConverter.GetBytes(number);
            return dest.WriteAsync(data, 0, 4, token);
        }
        private static async Task<int> ReadInt(Stream source, CancellationToken token)
        {
            var data = new byte[4];
            await Fill(source, data, 4, token).ConfigureAwait(false);
            return BitConverter.ToInt32(data, 0);
        }
        private static async Task Fill(Stream source, byte[] buffer, int count, CancellationToken token)
        {
            // ReadAsync may return fewer bytes than asked, so it loops. A zero return before count
            // is reached means the other side closed the pipe.
            for (var offset = 0; offset < count;)
            {
                var read = await source.ReadAsync(buffer, offset, count - offset, token).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
        }

        /// <summary>
        /// Polls every 10 ms until the WinRT operation leaves Started; callers then call
        /// GetResults, which raises the operation's error if it failed.
        /// </summary>
        private static async Task Ready(Windows.Foundation.IAsyncInfo operation)
        {
            while (operation.Status == Windows.Foundation.AsyncStatus.Started)
                await Task.Delay(10).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns 0 when Serve ends normally and 1 on any exception; the exit also closes the pipe
        /// the parent reads from.
        /// </summary>
        internal static int RunWorker()
        {
            try
            {
                using (var source = Console.OpenStandardInput())
                using (var target = Console.OpenStandardOutput())
                    Task.Run(() => Serve(source, target)).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }
        private static async Task Serve(Stream source, Stream target)
        {
            var token = CancellationToken.None;
            var length = await ReadInt(source, token);
            if (length < 1 || length > 209715200) throw new InvalidDataException();
            using (var document = new InMemoryRandomAccessStream())
            {
                using (var writer = new DataWriter(document))
                {
                    // Copies in chunks of at most 1 MiB, shrinking the last one to the exact
                    // remainder. For example, 2500000 bytes go as 1048576, 1048576, then 402848.
                    var buffer = new byte[Math.Min(length, 1048576)];
                    while (length > 0)
                    {
                        if (buffer.Length > length) buffer = new byte[length];
                        await Fill(source, buffer, buffer.Length, token);
                        writer.WriteBytes(buffer);
                        var op = writer.StoreAsync();
                        await Ready(op);
                        op.GetResults();
                        length -= buffer.Length;
                    }
                    // Detaching keeps the writer's disposal from closing the document stream.
                    writer.DetachStream();
                }
                // Writing left the position at the end, so it rewinds before loading.
                document.Seek(0);
                var loading = PdfDocument.LoadFromStreamAsync(document);
                await Ready(loading);
                var pdf = loading.GetResults();
                await WriteInt(target, checked((int)pdf.PageCount), token);
                await target.FlushAsync();
                for (;;)
                {
                    int index;
                    // End of input on an index boundary is the normal shutdown, when the parent
                    // closes the child's standard input.
                    try { index = await ReadInt(source, token); } catch (EndOfStreamException) { break; }
                    // A bad index ends the worker, so the parent's next read gets
                    // EndOfStreamException.
                    if (index < 0 || index >= pdf.PageCount) throw new InvalidDataException();
                    using (var page = pdf.GetPage((uint)index))
                    using (var image = new InMemoryRandomAccessStream())
                    {
                        var size = page.Size;
                        if (size.Width <= 0 || size.Height <= 0) throw new InvalidDataException();
                        // Fits the page inside 1100×1600 while keeping its aspect ratio. For a
                        // 612×792 page, scale = min(1.797, 2.020) = 1.797, which gives 1100×1424.
                        var scale = Math.Min(1100.0 / size.Width, 1600.0 / size.Height);
                        var options = new PdfPageRenderOptions();
                        options.DestinationWidth = (uint)Math.Max(1, Math.Round(size.Width * scale));
                        options.DestinationHeight = (uint)Math.Max(1, Math.Round(size.Height * scale));
                        var render = page.RenderToStreamAsync(image, options);
                        await Ready(render);
                        render.GetResults();
                        image.Seek(0);
                        // Applies the same 32 MiB limit that PageAsync checks.
                        if (image.Size == 0 || image.Size > 33554432) throw new InvalidDataException();
                        using (var pixels = new DataReader(image))
                        {
                            var loadPixels = pixels.LoadAsync((uint)image.Size);
                            await Ready(loadPixels);
                            var data = new byte[(long)loadPixels.GetResults()];
                            pixels.ReadBytes(data);
                            // Sends a length prefix and then the bytes, the format PageAsync
                            // reads.
                            await WriteInt(target, data.Length, token);
                            await target.WriteAsync(data, 0, data.Length);
                            await target.FlushAsync();
                        }
                    }
                }
            }
        }
    }
}
