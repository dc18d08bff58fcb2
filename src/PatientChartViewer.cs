/*
 * Shows one tooth beside its observation form. The preview switches between a top or side drawing
 * from the caller's render delegate and an attached radiograph review that supplies its own
 * picture, inspector and zoom handling. Width changes flip the layout between side-by-side and
 * stacked.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteRel.Native
{
  public partial class PatientChartViewer : UserControl
  {
    readonly Func<bool, FrameworkElement> render;
    bool? compact;
    PatientChartRadioReview review;
    readonly FrameworkElement observations;

    internal PatientChartViewer(int fdi, string label, bool occlusal, FrameworkElement form, Func<bool, FrameworkElement> renderTooth)
    {
      InitializeComponent();
      render = renderTooth;
      // The tens digit picks the quadrant. For example, 36 gives 3, so the label reads lower arch,
      // left side; quadrants 1 and 2 are upper, and 1 and 4 are right.
      var quadrant = fdi/10;
      Anatomy.Text = (quadrant <= 2 ? NativeLanguage.Text("Arcade supérieure") : NativeLanguage.Text("Arcade inférieure")) + (quadrant == 1 || quadrant == 4 ? NativeLanguage.Text(" · Côté droit") : NativeLanguage.Text(" · Côté gauche"));
      AutomationProperties.SetName(Drawing, NativeLanguage.Text("Aperçu de la dent ") + label);
      Editor.Content = observations = form;
      // Top view is offered only when the units digit is 4 or more, e.g. 36 but not 13.
      Top.Visibility = fdi % 10 >= 4 ? Visibility.Visible : Visibility.Collapsed;
      (occlusal ? Top : Side).IsChecked = true;
    }

    internal void RefreshTooth()
    {
      if (render == null) return;
      bool top = Top.IsChecked == true;
      var view = render(top);
      view.Width = top ? 44 : 54;
      Drawing.Child = view;
      SizeDrawing();
    }

    internal void SetRadio(PatientChartRadioReview value, bool attached)
    {
      review = value;
      Radiograph.Visibility = attached ? Visibility.Visible : Visibility.Collapsed;
      // If the radiograph is detached while selected, the side view is checked instead, so the
      // preview doesn't stay on a hidden option.
      if (!attached && Radiograph.IsChecked == true) Side.IsChecked = true;
      if (attached && Radiograph.IsChecked == true) ShowView();
    }

    void ViewChanged(object sender, RoutedEventArgs e)
    {
      ShowView();
    }

    async void ShowView()
    {
      if (render == null) return;
      // Radiograph mode needs a review plus a checked, visible toggle; otherwise the review is
      // closed and the form is restored.
      bool radio = review != null && Radiograph.IsChecked == true && Radiograph.Visibility == Visibility.Visible;
      Lens.Visibility = radio ? Visibility.Collapsed : Visibility.Visible;
      RadioPicture.Visibility = radio ? Visibility.Visible : Visibility.Collapsed;
      if (radio)
      {
        RadioPicture.Content = review.Picture;
        Editor.Content = review.Inspector;
        review.ResizeImage(Zoom.Value);
        await review.Open();
      }
      else
      {
        if (review != null) review.Close();
        Editor.Content = observations;
        RefreshTooth();
      }
    }

    void LensChanged(object sender, SizeChangedEventArgs e)
    {
      SizeDrawing();
    }

    void ZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      if (review != null && Radiograph.IsChecked == true)
        review.ResizeImage(e.NewValue);
      else
        SizeDrawing();
    }

    void SizeDrawing()
    {
      if (Zoom == null || Drawing == null || Lens.ActualHeight <= 0 || Lens.ActualWidth <= 0) return;
      double ratio = Top.IsChecked == true ? 1 : .72;
      // Side views are 0.72 as wide as tall. Example: a 300 by 200 lens in side view gives
      // min(250, 164, 227.8) = 164, so the drawing is 164×zoom high and 118×zoom wide.
      double diameter = Math.Min(250, Math.Min(Lens.ActualHeight * .82, Lens.ActualWidth * .82 / ratio));
      Drawing.Height = diameter * Zoom.Value;
      Drawing.Width = Drawing.Height * ratio;
    }

    void ViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
      bool narrow = ActualWidth < 680;
      // compact starts null, so the first size change always applies a layout; later ones act only
      // when the width crosses 680.
      if (compact == narrow) return;
      compact = narrow;
      PreviewColumn.Width = new GridLength(narrow ? 1 : .9, GridUnitType.Star);
      FormColumn.Width = narrow ? new GridLength(0) : new GridLength(1.1, GridUnitType.Star);
      Grid.SetRowSpan(PreviewPanel, narrow ? 1 : 2);
      Grid.SetColumn(EditorScroll, narrow ? 0 : 1);
      Grid.SetRow(EditorScroll, narrow ? 1 : 0);
      Grid.SetRowSpan(EditorScroll, narrow ? 1 : 2);
      PreviewPanel.Height = narrow ? 235 : double.NaN;
      EditorScroll.Margin = narrow ? new Thickness(0, 12, 0, 0) : new Thickness(16, 0, 0, 0);
      EditorScroll.VerticalScrollBarVisibility = narrow ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
      // In wide mode the control's height follows the nearest enclosing ScrollViewer's viewport;
      // stacked mode lets it grow freely.
      if (narrow)
        ClearValue(HeightProperty);
      else
        SetBinding(HeightProperty, new System.Windows.Data.Binding("ViewportHeight") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ScrollViewer), 1) });
    }
  }
}
