using System.Windows.Controls;

namespace CyteRel.Native
{
    // PLACEHOLDER put in by the coordinator so the build reaches the method bodies; the owning issue replaces it.
    public partial class TeleconsultationView : UserControl
    {
    }
}
