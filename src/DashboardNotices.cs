using System;
using System.Windows;

namespace CyteRel.Native
{
    /// <summary>Failures of actions handed to Windows, told to the user.</summary>
    internal static class DashboardNotices
    {
        /// <summary>Shows what could not be done, with the reason Windows gave.</summary>
        internal static void CouldNot(Exception error, string message)
        {
            MessageBox.Show(message + Environment.NewLine + error.Message, NativeLanguage.Text("CyteRel"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
