// Stand-in for Windows.Foundation (WinRT): the asynchronous-operation shapes that PatientPdfPreview polls.
// The operations here finish before they are returned, so Status is already final when the caller polls it.
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>An operation that has already run; GetResults rethrows the error it ended with.</summary>
    public class Completed<T> : IAsyncInfo
    {
        private readonly T result;
        private readonly Exception error;

        internal Completed(Func<T> work)
        {
            try { result = work(); }
            catch (Exception e) { error = e; }
        }

        public AsyncStatus Status { get { return error == null ? AsyncStatus.Completed : AsyncStatus.Error; } }

        public T GetResults()
        {
            if (error != null) throw error;
            return result;
        }
    }
}
