/*
 * Asks a yes or no question in a modal message box, with the question and title passed through
 * NativeLanguage.Text, and returns the answer as an already finished task that is true only for
 * Yes.
 */
using System.Threading.Tasks;
using System.Windows;

namespace CyteRel.Native
{
    /// <summary>Questions asked by the tooth chart before it writes.</summary>
    internal static class NativeChartElement
    {
        internal static Task<bool> Confirm(FrameworkElement origin, string question)
        {
            var owner = Window.GetWindow(origin);
            var text = NativeLanguage.Text(question);
            var title = NativeLanguage.Text("Odontogramme");
            var answer = owner == null ? MessageBox.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(owner, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return Task.FromResult(answer == MessageBoxResult.Yes);
        }
    }
}
