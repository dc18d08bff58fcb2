/*
 * Runs either as a headless preview worker whose result becomes the exit code, or as the windowed
 * app with theme, language and a title bar hook for every window.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;

namespace CyteRel.Native
{
  public partial class App : System.Windows.Application
  {
    protected override void OnStartup(StartupEventArgs e)
    {
      if (e.Args.Length == 1 && e.Args[0] == "--patient-pdf-preview")
      {
        Shutdown(PatientPdfPreview.RunWorker());
        return;
      }
      StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
      NativeTheme.Load();
      NativeLanguage.Initialize();
      EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(WindowLoaded));
      base.OnStartup(e);
    }

    void WindowLoaded(object sender, RoutedEventArgs e)
    {
      // Loaded bubbles up from children too; only the window's own event restyles its title bar.
      if (sender == e.OriginalSource) NativeTheme.UpdateTitleBar((Window)sender);
    }
  }
}
