// Stand-in for Windows.Storage.Streams (WinRT): a random-access stream, writer and reader over memory,
// with only the members that PatientPdfPreview calls.
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Data = new MemoryStream();

        /// <summary>
        /// Size can only be read here, while the real stream also lets it be set.
        /// </summary>
        public ulong Size { get { return (ulong)Data.Length; } }

        public void Seek(ulong position) { Data.Position = (long)position; }

        public void Dispose() { Data.Dispose(); }
    }

    public sealed class DataWriter : IDisposable
    {
        private InMemoryRandomAccessStream stream;
        private readonly MemoryStream pending = new MemoryStream();

        public DataWriter(InMemoryRandomAccessStream stream) { this.stream = stream; }

        public void WriteBytes(byte[] value) { pending.Write(value, 0, value.Length); }

        /// <summary>Commits the buffered bytes to the stream and gives their count.</summary>
        public Completed<uint> StoreAsync()
        {
            return new Completed<uint>(() =>
            {
                var count = (uint)pending.Length;
                pending.WriteTo(stream.Data);
                pending.SetLength(0);
                return count;
            });
        }

        public InMemoryRandomAccessStream DetachStream()
        {
            var detached = stream;
            stream = null;
            return detached;
        }

        public void Dispose()
        {
            pending.Dispose();
            if (stream != null) stream.Dispose();
        }
    }

    public sealed class DataReader : IDisposable
    {
        private InMemoryRandomAccessStream stream;
        private byte[] loaded = new byte[0];
        private int offset;

        public DataReader(InMemoryRandomAccessStream stream) { this.stream = stream; }

        /// <summary>Reads up to count bytes from the stream's position and gives how many arrived.</summary>
        public Completed<uint> LoadAsync(uint count)
        {
            // Each load replaces the loaded bytes and drops any left unread, whereas the real
            // reader keeps them and adds the new bytes after them.
            return new Completed<uint>(() =>
            {
                var buffer = new byte[count];
                var read = stream.Data.Read(buffer, 0, buffer.Length);
                Array.Resize(ref buffer, read);
                loaded = buffer;
                offset = 0;
                return (uint)read;
            });
        }

        public void ReadBytes(byte[] value)
        {
            if (loaded.Length - offset < value.Length) throw new InvalidOperationException("Not enough loaded data.");
            Buffer.BlockCopy(loaded, offset, value, 0, value.Length);
            offset += value.Length;
        }

        public void Dispose()
        {
            if (stream != null) stream.Dispose();
            stream = null;
        }
    }
}
