using System.Windows;
using System.Windows.Controls;
namespace CyteRel.Native { public partial class DashboardView : UserControl {
}}
