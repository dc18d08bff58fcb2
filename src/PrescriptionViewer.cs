/*
 * Shows a prescription as a paginated paper sheet in a window, with paging, zoom, printing and PDF
 * export. The constructor builds a FlowDocument through CreatePaper, paginates it once and binds
 * the paginator to PageView. ShowPage and SizePaper keep the page counter, the navigation buttons
 * and the zoom state in step with that paginator and the scroll viewer's width. Print and PDF
 * export each rebuild a fresh document from the same fields. SavePdf writes to a staged file first
 * and then moves it over the destination, so an existing file is only replaced by a complete PDF.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace CyteRel.Native
{
    /// <summary>Plein écran d'aperçu et d'export d'une ordonnance.</summary>
    public partial class PrescriptionViewer : Window
    {
        /// <summary>
        /// Page size in device-independent units, used by LegacyHeader; the themed path gets its
        /// page size from DocumentPaperTheme.
        /// </summary>
        internal const double PaperWidth = 794;
        internal const double PaperHeight = 1123;
        /// <summary>
        /// Flag value passed to MoveFileEx in SavePdf so that an existing destination file is
        /// overwritten.
        /// </summary>
        private const int ReplaceExisting = 1;

        private readonly string patient;
        private readonly string medication;
        private readonly string instructions;
        /// <summary>
        /// Loaded record, or null for a draft; it drives the status label and the date and author
        /// lines.
        /// </summary>
        private readonly DayRow entry;
        /// <summary>
        /// Fallback presentation settings; CreatePaper prefers a presentation dictionary stored in
        /// the record's payload over this one.
        /// </summary>
        private readonly DayRow presentation;
        /// <summary>
        /// Checked before each print or save and again after its modal dialog closes, so nothing is
        /// written once the token is cancelled.
        /// </summary>
        private readonly System.Threading.CancellationToken lifetime;
        /// <summary>
        /// Paginator of the on-screen document only; ShowPage reads its PageCount for the counter
        /// and the button states.
        /// </summary>
        private readonly DocumentPaginator paginator;
        /// <summary>
        /// Zoom as a percentage of the fit-width size, changed in steps of 25; the 50–200 bounds
        /// are kept only by SizePaper disabling the zoom buttons.
        /// </summary>
        private int zoom = 100;

        /// <param name="entry">The loaded record when reopening; null for a plan draft.</param>
        internal PrescriptionViewer(string patient, string medication,
                                  string instructions, DayRow entry,
                                  System.Threading.CancellationToken lifetime,
                                  DayRow presentation = null)
        {
            this.patient = patient;
            this.medication = medication;
            this.instructions = instructions;
            this.entry = entry;
            this.lifetime = lifetime;
            this.presentation = presentation;
            InitializeComponent();

            // Largest preset that fits the work area, so an unusually large (very
            // high-DPI) screen never opens the fullscreen review partly off-screen.
            Width = Math.Min(Width, SystemParameters.WorkArea.Width);
            Height = Math.Min(Height, SystemParameters.WorkArea.Height);

            DocumentStatus.Text = StatusLabel(entry);

            // Printing and saving call CreatePaper again rather than reusing this document.
            var document = CreatePaper();
            paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
            // Forces pagination to finish now, so PageCount is valid when ShowPage(0) runs just
            // below.
            paginator.ComputePageCount();
            PageView.Width = document.PageWidth;
            PageView.Height = document.PageHeight;
            PageView.DocumentPaginator = paginator;
            ShowPage(0);
            // The scroll viewer has no width until layout has run, and SizePaper returns early on
            // a zero width, so the first sizing waits for Loaded.
            Loaded += (sender, e) => SizePaper();
        }

        /// <summary>
        /// Splits value into a Run per line with LineBreaks between them, so typed line breaks
        /// survive in the flow document; for example "a\r\nb" becomes Run "a", LineBreak, Run "b".
        /// The value must not be null.
        /// </summary>
        private static Paragraph Line(string value, double size, bool bold, double bottom)
        {
            var paragraph = new Paragraph
            {
                FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, 0, 0, bottom)
            };
            // Reduces CRLF and lone CR to LF so that one split handles all three line-ending
            // styles.
            string text = value.Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (string part in text.Split('\n'))
            {
                if (paragraph.Inlines.Count > 0)
                {
                    paragraph.Inlines.Add(new LineBreak());
                }
                paragraph.Inlines.Add(new Run(part));
            }
            return paragraph;
        }

        /// <summary>
        /// Three cases: no record means a draft in progress, a record whose Status is anything
        /// other than "finalized" (including missing) is a saved draft, and only "finalized" counts
        /// as validated.
        /// </summary>
        private static string StatusLabel(DayRow entry)
        {
            if (entry != null)
            {
                if (entry.Status != "finalized")
                {
                    return "Brouillon enregistré";
                }
                return NativeLanguage.Text("Ordonnance validée");
            }
            return NativeLanguage.Text("Brouillon en cours");
        }

        // The paper sheet: practice identity, who wrote and when, the medication,
        // the instructions and a footer.
        private FlowDocument CreatePaper()
        {
            return CreatePaper(patient, medication, instructions, entry, presentation);
        }

        internal static FlowDocument CreatePaper(string patient, string medication, string instructions, DayRow entry)
        {
            return CreatePaper(patient, medication, instructions, entry, null);
        }

        /// <summary>
        /// A presentation dictionary stored in the record's payload overrides the presentation
        /// argument. legacyHeader is true only when that stored dictionary has no "template" key. A
        /// passed-in presentation without a template still takes the themed path.
        /// </summary>
        internal static FlowDocument CreatePaper(string patient, string medication, string instructions, DayRow entry, DayRow presentation)
        {
            var payload = entry == null ? null : entry.Child("payload");
            // A record includes the reviewed document settings inside its payload.
            // A stored presentation without a template keeps the simple header below.
            var presentationValue = payload == null ? null : payload.Get("presentation");
            if (presentationValue is System.Collections.Generic.IDictionary<string, object>)
            {
                presentation = new DayRow(presentationValue);
            }
            bool legacyHeader = presentationValue is System.Collections.Generic.IDictionary<string, object>
                && presentation.Get("template") == null;
            // The identity keys, template and pageFormat are copied only when a presentation
            // exists; accentColor and footerText are always set, through the
            // PrescriptionPresentation helpers with a null fallback.
            var identity = new System.Collections.Generic.Dictionary<string, object>();
            if (presentation != null)
            {
                foreach (var key in DocumentStudio.Identity) identity[key] = presentation.Get(key);
                identity["template"] = presentation.Get("template");
                identity["pageFormat"] = presentation.Get("pageFormat");
            }
            identity["accentColor"] = PrescriptionPresentation.Color(presentation, null);
            identity["footerText"] = PrescriptionPresentation.Footer(presentation, null);
            var paper = new DocumentPaperTheme(identity, "template");
            var doc = legacyHeader ? LegacyHeader(presentation)
                : paper.Begin(PrescriptionPresentation.Title(presentation), null);

            // The status line is underlined with a one-unit bottom border. Legacy documents use a
            // fixed colour; themed ones derive it from primaryColor and accentColor, with empty
            // text when either key is absent.
            var status = Line(StatusLabel(entry), 14, true, 22);
            status.BorderBrush = legacyHeader
                ? new SolidColorBrush(Color.FromRgb(35, 129, 111))
                : DocumentStudio.Ink(DocumentStudio.Text(identity, "primaryColor", ""),
                    DocumentStudio.Text(identity, "accentColor", ""));
            status.BorderThickness = new Thickness(0, 0, 0, 1);
            status.Padding = new Thickness(0, 0, 0, 12);
            doc.Blocks.Add(status);

            if (!string.IsNullOrWhiteSpace(patient))
            {
                doc.Blocks.Add(Line("Patient · " + patient, 17, true, 6));
            }
            if (entry != null)
            {
                DateTimeOffset occurredAt;
                // occurredAt is parsed with the invariant culture and shown in local time, as day,
                // full month name and year in French; an unparseable value leaves the date line
                // out.
                if (DateTimeOffset.TryParse(entry.Text("occurredAt"),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out occurredAt))
                {
                    doc.Blocks.Add(Line(occurredAt.ToLocalTime().ToString("d MMMM yyyy",
                        System.Globalization.CultureInfo.GetCultureInfo("fr-FR")), 15, false, 6));
                }
                var author = entry.Text("author");
                if (!string.IsNullOrWhiteSpace(author))
                {
                    doc.Blocks.Add(Line("Praticien · " + author, 15, false, 6));
                }
            }

            // AddSection replaces a blank medication or instructions value with a placeholder, so
            // both sections always appear.
            AddSection(doc, "Médicament ou préparation", medication);
            AddSection(doc, "Instructions", instructions);

            var footer = PrescriptionPresentation.Footer(presentation, null);
            // The themed path calls paper.Finish and adds no footer paragraph here; the legacy
            // path adds the footer only when it is non-empty.
            if (!legacyHeader) paper.Finish(doc);
            else if (footer.Length > 0)
            {
                var footerPara = Line(footer, 13, false, 0);
                footerPara.Margin = new Thickness(0, 24, 0, 0);
                footerPara.Foreground = Brushes.DimGray;
                doc.Blocks.Add(footerPara);
            }

            return doc;
        }

        /// <summary>
        /// Builds a plain white page of fixed size with 56 units of padding, an optional logo and a
        /// large coloured title.
        /// </summary>
        private static FlowDocument LegacyHeader(DayRow presentation)
        {
            var doc = new FlowDocument
            {
                PageWidth = PaperWidth,
                PageHeight = PaperHeight,
                ColumnWidth = PaperWidth,
                PagePadding = new Thickness(56),
                Background = Brushes.White,
                Foreground = Brushes.Black,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 16
            };
            var image = MainWindow.DecodePracticeLogo(presentation == null ? null : presentation.Text("logoUrl"));
            if (image != null)
            {
                // logoPosition "center" or "right" aligns the logo to that side; any other value,
                // including empty, aligns it left.
                var text = presentation.Text("logoPosition");
                doc.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Image
                {
                    Source = image,
                    Width = 130,
                    Height = 72,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = text == "center"
                        ? HorizontalAlignment.Center
                        : text == "right" ? HorizontalAlignment.Right : HorizontalAlignment.Left
                })
                {
                    Margin = new Thickness(0, 0, 0, 14)
                });
            }
            var title = Line(PrescriptionPresentation.Title(presentation), 32, true, 8);
            // The colour text goes through ColorConverter.ConvertFromString, which throws if the
            // string is not a recognised colour.
            title.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(
                    PrescriptionPresentation.Color(presentation, null)));
            doc.Blocks.Add(title);
            return doc;
        }

        /// <summary>
        /// The heading's margin replaces the one set by Line, adding 20 units above it.
        /// KeepWithNext keeps the heading on the same page as its content.
        /// </summary>
        private static void AddSection(FlowDocument doc, string label, string value)
        {
            var title = Line(label, 16, true, 6);
            title.Margin = new Thickness(0, 20, 0, 6);
            title.KeepWithNext = true;
            doc.Blocks.Add(title);
            doc.Blocks.Add(Line(
                string.IsNullOrWhiteSpace(value) ? "Non renseigné" : value, 16, false, 8));
        }

        /// <summary>
        /// number is zero-based while the label is one-based. For example, with 3 pages,
        /// ShowPage(0) shows "Page 1 sur 3", disables Previous and enables Next.
        /// </summary>
        private void ShowPage(int number)
        {
            PageView.PageNumber = number;
            PageCountLabel.Text = string.Format("Page {0} sur {1}", number + 1,
                paginator.PageCount);
            Previous.IsEnabled = number > 0;
            Next.IsEnabled = number + 1 < paginator.PageCount;
            PageScroll.ScrollToTop();
        }

        private void PreviousClick(object sender, RoutedEventArgs e)
        {
            // Relies on Previous being disabled on the first page, since the handler itself does
            // not check bounds.
            ShowPage(PageView.PageNumber - 1);
        }

        private void NextClick(object sender, RoutedEventArgs e)
        {
            ShowPage(PageView.PageNumber + 1);
        }

        private void ZoomOutClick(object sender, RoutedEventArgs e)
        {
            zoom -= 25;
            SizePaper();
        }

        private void ZoomInClick(object sender, RoutedEventArgs e)
        {
            zoom += 25;
            SizePaper();
        }

        private void FitClick(object sender, RoutedEventArgs e)
        {
            zoom = 100;
            SizePaper();
        }

        /// <summary>
        /// Reacts only to width changes, so vertical scrolling does not trigger resizing.
        /// </summary>
        private void ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            if (e.ViewportWidthChange != 0)
            {
                SizePaper();
            }
        }

        // Scale the paper relative to its fit-width size, so 100 % remains the
        // comfortable default and never grows wider than the scroll viewer.
        private void SizePaper()
        {
            // Before layout the viewport width is 0, and sizing would collapse the frame.
            if (PageScroll.ViewportWidth <= 0)
            {
                return;
            }
            // Example: a 1000-unit viewport with 20-unit frame margins on each side gives 960
            // available; at zoom 125 the frame becomes 1200 wide and scrolls horizontally.
            double available = PageScroll.ViewportWidth
                - PageFrame.Margin.Left - PageFrame.Margin.Right;
            // Math.Max keeps the width at least 1 when the margins exceed the viewport.
            PageFrame.Width = Math.Max(1, available * zoom / 100);
            ZoomLabel.Text = zoom + " %";
            ZoomOut.IsEnabled = zoom > 50;
            ZoomIn.IsEnabled = zoom < 200;
        }

        private void ShowError(string message)
        {
            ExportError.Text = message;
            ExportError.Visibility = Visibility.Visible;
        }

        // Opens Windows' own print dialog, so choosing printer, pages and copies
        // uses the standard driver interface.
        private void PrintClick(object sender, RoutedEventArgs e)
        {
            // Returns without any UI if the window's lifetime has already been cancelled.
            if (lifetime.IsCancellationRequested)
            {
                return;
            }
            // Hides any earlier error so that a message only ever refers to the latest attempt.
            ExportError.Visibility = Visibility.Collapsed;
            try
            {
                var printer = new System.Windows.Controls.PrintDialog();
                bool? result = printer.ShowDialog();
                // The token is checked again because it may be cancelled while the modal dialog is
                // open.
                if (result == true && !lifetime.IsCancellationRequested)
                {
                    // Prints a freshly built document, leaving the paginator bound to PageView
                    // untouched.
                    printer.PrintDocument(
                        ((IDocumentPaginatorSource)CreatePaper()).DocumentPaginator,
                        "Ordonnance");
                }
            }
            catch (Exception)
            {
                ShowError(NativeLanguage.Text("L’impression a échoué. Vérifiez l’imprimante et réessayez."));
            }
        }

        // Lets the practitioner choose where the PDF is written, then produces it
        // with the native generator and the current practice identity.
        private void SaveClick(object sender, RoutedEventArgs e)
        {
            if (lifetime.IsCancellationRequested)
            {
                return;
            }
            ExportError.Visibility = Visibility.Collapsed;
            var dialog = new SaveFileDialog
            {
                Title = NativeLanguage.Text("Enregistrer l’ordonnance en PDF"),
                FileName = "Ordonnance.pdf",
                Filter = "Document PDF (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                OverwritePrompt = true
            };
            // Passing this makes the viewer the dialog's owner.
            bool? result = dialog.ShowDialog(this);
            // A cancelled dialog, or a lifetime cancelled while the dialog was open, ends here
            // without writing anything.
            if (result != true || lifetime.IsCancellationRequested)
            {
                return;
            }
            try
            {
                SavePdf(dialog.FileName);
            }
            catch (Exception)
            {
                ShowError(NativeLanguage.Text("Le PDF n’a pas pu être enregistré. Vérifiez le dossier choisi et réessayez."));
            }
        }

        /// <summary>
        /// Callers other than SaveClick receive any IO, Win32 or cancellation exception directly.
        /// The destination's directory must exist and be writable.
        /// </summary>
        internal void SavePdf(string destination)
        {
            // The staged file is placed next to the destination so that the final move stays
            // within one directory; the GUID gives it a fresh name for each save.
            string staged = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(destination),
                "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew fails rather than overwrite if the staged name already exists. The
                // using blocks close both streams before any move is attempted.
                using (var pdf = NativeRecordPdf.Create(CreatePaper()))
                using (var output = new System.IO.FileStream(staged,
                    System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    pdf.CopyTo(output);
                }
                // Cancellation after the PDF is written but before the move leaves the destination
                // untouched; finally then deletes the staged file.
                lifetime.ThrowIfCancellationRequested();
                // Keep any previous file until the replacement PDF has been built
                // completely; then Windows replaces it as one filesystem operation.
                if (System.IO.File.Exists(destination))
                {
                    // MOVEFILE_REPLACE_EXISTING without write-through keeps the
                    // replacement atomic while returning without synchronously waiting
                    // for the filesystem flush, which would freeze the UI thread.
                    // The staged copy is already complete and explicitly closed above.
                    if (!MoveFileEx(staged, destination, ReplaceExisting))
                    {
                        throw new System.IO.IOException(NativeLanguage.Text("Le PDF n’a pas pu être remplacé."),
                            new System.ComponentModel.Win32Exception(
                                System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
                    }
                }
                else
                {
                    // No destination existed, so a plain move is enough.
                    System.IO.File.Move(staged, destination);
                }
            }
            finally
            {
                // After a successful move the staged file no longer exists. It remains only after
                // a failure or a cancellation, and is then removed here.
                if (System.IO.File.Exists(staged))
                {
                    System.IO.File.Delete(staged);
                }
            }
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why the move failed, and the Unicode
        /// CharSet passes the paths as UTF-16.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string destination, int flags);
    }
}
