using System;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CyteRel.Native
{
    /// <summary>
    /// The outcome of one service call: Ok with the answer in Value, or the service's refusal in
    /// Error. An expired session (UnauthorizedAccessException) and a cancelled call are not
    /// outcomes and still throw.
    /// </summary>
    internal class ClinicResult
    {
        internal bool Ok { get; private set; }
        internal object Value { get; private set; }
        internal string Error { get; private set; } = "";

        internal static async Task<ClinicResult<T>> Of<T>(Task<object> call)
        {
            try
            {
                object value = await call;
                // Data is the answer read as T (an object[] list becomes a List<object>, for
                // example); an answer that cannot be read so is a refusal like any other.
                return new ClinicResult<T> { Ok = true, Value = value, Data = value is T same ? same : new JavaScriptSerializer().ConvertToType<T>(value) };
            }
            catch (Exception error) when (error is InvalidOperationException || error is ArgumentException)
            {
                return new ClinicResult<T> { Error = error.Message };
            }
        }
    }

    internal sealed class ClinicResult<T> : ClinicResult
    {
        internal T Data { get; set; }
    }
}
