using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CyteRel.Native {
  public partial class DashboardView : UserControl {
  }
}
