using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace CyteRel.Native
{
    /// <summary>Messages read out by screen readers.</summary>
    internal static class NativeAccessibility
    {
        /// <summary>
        /// The element becomes a polite live region named with the message, so a screen reader
        /// reads the message without moving the focus.
        /// </summary>
        internal static void Announce(UIElement element, string message)
        {
            AutomationProperties.SetLiveSetting(element, AutomationLiveSetting.Polite);
            AutomationProperties.SetName(element, message);
            AutomationPeer peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element);
            if (peer != null) peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}
