/*
 * Holds the page's shared state: callbacks set by the host, the network discovery handle and the
 * current section.
 */
using System;
using System.Windows;

namespace CyteRel.Native;

// Préférences du cabinet : apparence, modèles SMS, messageries et
// modèles de messages.
public sealed partial class SettingsView : CabinetPage
{
    private const string MessageLibrary = "communications/campaign-templates";

    internal event Action OpenPayroll;

    internal LocalNetworkDiscovery Network;

    private Action networkChanged;
    private Action<WorkspacePage> pageRequested;
    private Action<string> moduleRequested;
    private Action appearanceChanged;
    private Action refreshRequested;
    private WebModule section;

    public SettingsView()
    {
        // The constructor merges the appearance dictionary so that FindResource finds
        // PalettePreview and SettingsThemeChoice.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/CyteRel.Native;component/SettingsAppearance.xaml",
                UriKind.Relative)
        });
    }
}
