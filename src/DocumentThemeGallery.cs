/*
 * Builds a grid of radio tiles, one per entry in DocumentStudio.Themes, each holding a thumbnail
 * of that theme's example document and a caption from its layout name. Picking a tile passes its
 * theme key to the choose callback. Select checks a tile from code under the syncing flag, so the
 * callback does not fire for it. Draw renders every thumbnail from the example function and, when
 * a page view was given, shows the checked theme's example there at full size. Thumbnails stay
 * empty until Draw runs, either directly, through Update, or through Select once a view is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace CyteRel.Native {
    internal sealed class DocumentThemeGallery : UniformGrid {
        /// <summary>
        /// Keyed by theme key; choices drives selection and previews holds the thumbnail slots Draw
        /// fills.
        /// </summary>
        readonly Dictionary<string, RadioButton> choices = new Dictionary<string, RadioButton>();
        readonly Dictionary<string, ContentControl> previews = new Dictionary<string, ContentControl>();
        readonly Func<string, FlowDocument> example;
        readonly DocumentPageView view;
        /// <summary>
        /// True while Select checks a tile from code, so the Checked handler skips choose.
        /// </summary>
        bool syncing;
        internal DocumentThemeGallery(string selected, Action<string> choose, Func<string, FlowDocument> example, bool invoice = false) {
            this.example = example;
            Columns = 3;
            Margin = new Thickness(0, 6, 0, 4);
            // Example: 300 pixels wide gives 2 columns, 400 gives 3 and 200 gives 1.
            SizeChanged += (_, __) => Columns = ActualWidth >= 360 ? 3 : ActualWidth >= 220 ? 2 : 1;
            // A fresh group name keeps these radio buttons from unchecking those of any other
            // gallery in the same window.
            var group = Guid.NewGuid().ToString();
            foreach (var item in DocumentStudio.Themes) {
                var key = item["key"];
                var layout = DocumentPaperTheme.Layouts[key];
                var name = NativeLanguage.Text(layout.Name);
                // Neither focusable nor hit-testable, so clicks and keyboard focus go to the
                // surrounding radio tile.
                var miniature = new ContentControl { Focusable = false, IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Center };
                previews.Add(key, miniature);
                var stack = new StackPanel();
                stack.Children.Add(miniature);
                var caption = CabinetPage.Label(name, 12, true, false);
                caption.TextAlignment = TextAlignment.Center;
                stack.Children.Add(caption);
                var radio = new RadioButton { GroupName = group, Content = stack, Style = (Style)FindResource("DentalRadioTile"),
                    Margin = new Thickness(3) };
                // Only invoice galleries show the layout detail as a tooltip.
                if (invoice) radio.ToolTip = NativeLanguage.Text(layout.Detail);
                radio.Checked += (_, __) => { if (!syncing) choose(key); };
                AutomationProperties.SetName(radio, name);
                choices.Add(key, radio); Children.Add(radio);
            }
            Select(selected);
        }
        /// <summary>
        /// A gallery added to <paramref name="parent"/> that also shows the chosen theme's example
        /// on <paramref name="view"/>; each selection then redraws it all.
        /// </summary>
        internal DocumentThemeGallery(Panel parent, DocumentPageView view, Func<string, FlowDocument> example, Action<string> choose) : this("modern", choose, example) {
            // Assigned after the chained constructor's Select has run, so the initial modern
            // selection draws nothing until a later Select, Update or Draw.
            this.view = view;
            parent.Children.Add(this);
        }
        /// <summary>A gallery that is not enabled shows its thumbnails but takes no choice.</summary>
        internal bool Enabled { get { return IsEnabled; } set { IsEnabled = value; } }
        /// <summary>Shows <paramref name="key"/> as chosen and redraws the thumbnails.</summary>
        internal void Update(string key) {
            Select(key);
            Draw();
        }
        internal void Select(string key) {
            syncing = true;
            // An unknown key falls back to modern, and finally resets syncing even if the lookup
            // throws.
            try { choices[DocumentPaperTheme.Layouts.ContainsKey(key) ? key : "modern"].IsChecked = true; }
            finally { syncing = false; }
            // With a view, every Select redraws both the thumbnails and the view.
            if (view != null) Draw();
        }
        internal void Draw() {
            foreach (var item in previews) {
                var document = example(item.Key);
                // Sizing the page view to the full page lets the Viewbox shrink the whole first
                // page uniformly into the 80 by 113 frame.
                var page = new DocumentPageView { DocumentPaginator = ((IDocumentPaginatorSource)document).DocumentPaginator,
                    PageNumber = 0, Width = document.PageWidth, Height = document.PageHeight };
                item.Value.Content = new System.Windows.Controls.Border { Width = 80, Height = 113,
                    Background = Brushes.White, BorderThickness = new Thickness(1), BorderBrush = Brushes.LightGray,
                    Child = new Viewbox { Child = page, Stretch = Stretch.Uniform, IsHitTestVisible = false } };
            }
            // Without a view only the thumbnails are drawn.
            if (view == null) return;
            // The checked key's example document is built again rather than taken from its
            // thumbnail, then shown at full page size.
            var shown = example(choices.First(item => item.Value.IsChecked == true).Key);
            view.DocumentPaginator = ((IDocumentPaginatorSource)shown).DocumentPaginator;
            view.Width = shown.PageWidth; view.Height = shown.PageHeight;
        }
    }
}
