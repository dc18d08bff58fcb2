/*
 * Shows a radiograph review panel: a zoomable picture in which the user can draw ink strokes over
 * a loaded bitmap, and an inspector column with the dentist's note, an AI suggestion box, a status
 * line and buttons. Restore fills the note, the suggestion and the saved base64 ink text and drops
 * the picture. Open then loads the bitmap through the supplied delegate, decodes the saved ink and
 * sizes the drawing surface. Analyse sends a base64 JPEG of the bitmap to the analysis delegate
 * and puts the reply in the suggestion box. Snapshot returns note, suggestion and ink as a
 * dictionary. Open and Analyse share one cancellation source that Close cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Imaging;

namespace CyteRel.Native
{
    internal sealed class PatientChartRadioReview
    {
        private readonly TextBox note;
        private readonly TextBox suggestion;
        private readonly TextBlock status;
        private readonly Button draw;
        private readonly Button undo;
        private readonly Button ai;
        private readonly Button retry;
        private readonly bool readOnly;
        private readonly Func<CancellationToken, Task<BitmapSource>> load;
        private readonly Func<string> fileId;
        private readonly Func<string, CancellationToken, Task<string>> analyse;
        private readonly CancellationToken lifetime;
        /// <summary>
        /// Created by Open and kept until Close. While it is set, another Open does nothing, and
        /// Analyse needs it to get a token.
        /// </summary>
        private CancellationTokenSource pending;
        private BitmapSource bitmap;
        /// <summary>
        /// Stops the note's TextChanged handler from setting Changed while Restore writes the saved
        /// text.
        /// </summary>
        private bool restoring;
        /// <summary>
        /// Toggled by the draw button. The canvas takes strokes only while this is true and an
        /// editable review has a bitmap.
        /// </summary>
        private bool inking;
        /// <summary>
        /// True while an analysis is running, so that UpdateControls keeps the AI button disabled.
        /// </summary>
        private bool busy;
        internal bool Changed { get; private set; }
        internal readonly Grid Picture = new Grid { FlowDirection = FlowDirection.LeftToRight, ClipToBounds = true };
        internal readonly StackPanel Inspector = new StackPanel();
        private readonly InkCanvas ink = new InkCanvas { Background = System.Windows.Media.Brushes.Transparent, EditingMode = InkCanvasEditingMode.None };
        private readonly Image image = new Image { Stretch = System.Windows.Media.Stretch.Fill };
        private readonly Grid plane = new Grid { ClipToBounds = true };
        private readonly Viewbox fit = new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform };
        /// <summary>
        /// Last zoom given to ResizeImage. It is applied again when the host is resized and after a
        /// load.
        /// </summary>
        private double magnification = 1;
        /// <summary>
        /// Base64 stroke data from Restore. Open decodes it, and Snapshot returns it unchanged
        /// while no bitmap is shown.
        /// </summary>
        private string savedInk = "";

        internal PatientChartRadioReview(bool historical, CancellationToken token,
            Func<CancellationToken, Task<BitmapSource>> read, Func<string> documentId,
            Func<string, CancellationToken, Task<string>> analysis)
        {
            readOnly = historical;
            lifetime = token;
            load = read;
            fileId = documentId;
            analyse = analysis;
            // The Uniform Viewbox scales the fixed-size plane that holds both the image and the
            // ink. Strokes therefore keep plane coordinates at every zoom level.
            fit.Child = plane;
            var scroll = new System.Windows.Controls.ScrollViewer
            {
                Content = fit, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            };
            scroll.SetResourceReference(FrameworkElement.StyleProperty, "ChartScrollViewer");
            plane.Children.Add(image); plane.Children.Add(ink); Picture.Children.Add(scroll);
            Picture.SizeChanged += (sender, args) => ResizeImage(magnification);
            ink.DefaultDrawingAttributes = new System.Windows.Ink.DrawingAttributes
            {
                Color = System.Windows.Media.Color.FromRgb(255, 165, 54), Width = 3, Height = 3,
                FitToCurve = true, IgnorePressure = true
            };
            // Each finished stroke marks the review as changed and refreshes the enabled state of
            // the undo button.
            ink.StrokeCollected += (sender, args) => { Changed = true; UpdateControls(); };

            Inspector.Children.Add(PatientWorkspace.Text(NativeLanguage.Text("Lecture de la radiographie"), 17, true));
            var tools = new WrapPanel();
            Inspector.Children.Add(tools);
            draw = Action(tools, "Dessiner", () => { inking = !inking; UpdateControls(); });
            undo = Action(tools, "Annuler le dernier trait", () =>
            {
                // Removes only the latest stroke. If there are no strokes, the click does nothing.
                if (ink.Strokes.Count > 0) { ink.Strokes.RemoveAt(ink.Strokes.Count - 1); Changed = true; UpdateControls(); }
            });
            note = PatientPaneControls.Input(Inspector, NativeLanguage.Text("Analyse du dentiste"), true);
            note.MaxLength = 4000; note.IsReadOnly = readOnly;
            note.TextChanged += (sender, args) => { if (!restoring) Changed = true; };
            suggestion = PatientPaneControls.Input(Inspector, NativeLanguage.Text("Lecture proposée par l’IA · à vérifier"), true);
            suggestion.IsReadOnly = true; suggestion.MinHeight = 65;
            if (!readOnly) Inspector.Children.Add(PatientWorkspace.Text(NativeLanguage.Text("L’analyse envoie l’image affichée à OpenAI. Vérifiez les identifiants visibles sur le cliché avant l’envoi."), 13, false));
            ai = Action(Inspector, "Analyser le cliché avec l’IA", async () => await Analyse());
            status = PatientWorkspace.Text("", 14, false);
            Inspector.Children.Add(status);
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            // Runs Open again. The button is shown only after a failed load, when Close has
            // cleared pending.
            retry = Action(Inspector, "Recharger l’image", async () => await Open());
            retry.Visibility = Visibility.Collapsed;
            // Historical reviews hide the drawing and AI buttons. Their note is already read-only.
            draw.Visibility = undo.Visibility = ai.Visibility = readOnly ? Visibility.Collapsed : Visibility.Visible;
            UpdateControls();
        }

        private static Button Action(Panel parent, string label, Action click)
        {
            var button = new Button { Content = NativeLanguage.Text(label), Margin = new System.Windows.Thickness(0, 3, 6, 5) };
            button.SetResourceReference(FrameworkElement.StyleProperty, "DashButton");
            button.Click += (sender, args) => click();
            parent.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Fits the bitmap's aspect ratio inside the host and then multiplies by the zoom. For
        /// example, with an 800×600 host, a 2000×1000 bitmap (aspect 2) and zoom 1.5: min(800,
        /// 1200) = 800, so the width is 1200 and the height 600. If there is no bitmap or no
        /// laid-out size yet, the method returns early but still keeps the zoom.
        /// </summary>
        internal void ResizeImage(double zoom)
        {
            magnification = zoom;
            if (bitmap == null || Picture.ActualWidth <= 0 || Picture.ActualHeight <= 0) return;
            double aspect = (double)bitmap.PixelWidth / bitmap.PixelHeight;
            double width = Math.Min(Picture.ActualWidth, Picture.ActualHeight * aspect) * zoom;
            fit.Width = width;
            fit.Height = width / aspect;
        }

        private void UpdateControls()
        {
            // True only when an editable review has a loaded bitmap. The AI button also needs no
            // running analysis and a non-empty file id.
            bool hasImage = bitmap != null && !readOnly;
            ink.EditingMode = hasImage && inking ? InkCanvasEditingMode.Ink : InkCanvasEditingMode.None;
            ink.IsHitTestVisible = hasImage && inking;
            draw.Content = NativeLanguage.Text(inking ? "Terminer le dessin" : "Dessiner");
            draw.IsEnabled = hasImage;
            undo.IsEnabled = hasImage && ink.Strokes.Count > 0;
            ai.IsEnabled = hasImage && !busy && fileId() != "";
        }

        /// <summary>
        /// Cancels any load or analysis in progress and clears pending so that Open can start
        /// again. It does not refresh the controls.
        /// </summary>
        internal void Close()
        {
            if (pending != null) { pending.Cancel(); pending.Dispose(); pending = null; }
            busy = false;
        }

        internal void Restore(IDictionary<string, object> review)
        {
            // Calling Close first cancels the previous token, so a load or analysis that finishes
            // late finds its token cancelled and discards its result.
            Close(); restoring = true;
            try
            {
                var row = new DayRow(review ?? new Dictionary<string, object>());
                note.Text = row.Text("note"); suggestion.Text = row.Text("ai"); savedInk = row.Text("ink");
                // The bitmap is dropped here, so Open must run again to show the image and decode
                // savedInk.
                bitmap = null; image.Source = null; ink.Strokes = new StrokeCollection(); inking = false;
                status.Text = ""; retry.Visibility = Visibility.Collapsed; Changed = false;
            }
            finally { restoring = false; UpdateControls(); }
        }

        internal async Task Open()
        {
            // After a successful load, pending stays set, so repeated calls stop here until Close
            // or Restore runs.
            if (pending != null || lifetime.IsCancellationRequested) return;
            pending = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            var token = pending.Token;
            // When the bitmap is still loaded after a Close, only the token source is renewed.
            // Analyse needs that token.
            if (bitmap != null) { UpdateControls(); return; }
            status.Text = NativeLanguage.Text("Chargement de l’aperçu…");
            retry.Visibility = Visibility.Collapsed;
            try
            {
                var source = await load(token);
                token.ThrowIfCancellationRequested();
                if (source == null) throw new InvalidDataException();
                var strokes = new StrokeCollection();
                if (savedInk.Length > 0)
                {
                    // Snapshot limits the stroke data to 65536 bytes, which is at most 87384
                    // base64 characters. A longer string is reported as an unavailable preview.
                    if (savedInk.Length > 90000) throw new InvalidDataException();
                    using (var stored = new MemoryStream(Convert.FromBase64String(savedInk))) strokes = new StrokeCollection(stored);
                }
                double aspect = (double)source.PixelWidth / source.PixelHeight;
                // Sizes the plane so that its longer side is 1000 units. A 2000×1000 source gives
                // 1000×500, and a 1000×2000 source gives 500×1000. The image fills this plane, so
                // the ink lines up with it.
                plane.Width = 1000 * Math.Min(1, aspect); plane.Height = 1000 * Math.Min(1, 1 / aspect);
                image.Source = bitmap = source; ink.Strokes = strokes; ResizeImage(magnification);
                // An editable review without a file id shows a hint, because the AI button stays
                // disabled until an id exists.
                status.Text = fileId() == "" && !readOnly ? NativeLanguage.Text("Enregistrez la radio dans l’odontogramme pour activer l’analyse IA.") : "";
                UpdateControls();
            }
            catch (Exception exception)
            {
                // If the failure came from cancellation, the UI is left as it is. Otherwise Close
                // clears pending so that the retry button can start a new Open.
                if (token.IsCancellationRequested) return;
                Close(); status.Text = exception is UnauthorizedAccessException ? NativeLanguage.Text("Votre session a expiré.") : NativeLanguage.Text("Aperçu indisponible. Vérifiez le fichier et son format."); retry.Visibility = Visibility.Visible;
            }
        }

        private async Task Analyse()
        {
            // Runs only after Open has loaded a bitmap in an editable review. The captured token
            // lets Close abandon the run.
            if (pending == null || bitmap == null || busy || readOnly || fileId() == "") return;
            var token = pending.Token; busy = true; UpdateControls();
            status.Text = NativeLanguage.Text("Analyse du cliché en cours…");
            try
            {
                var source = bitmap;
                // Encodes off the UI thread. It uses the local copy of the bitmap, so a later
                // Restore that clears the field does not change the input.
                var encoded = await Task.Run(() => Encode(source), token);
                token.ThrowIfCancellationRequested();
                var result = await analyse(encoded, token);
                token.ThrowIfCancellationRequested();
                suggestion.Text = result; Changed = true; status.Text = "";
            }
            catch (OperationCanceledException) { if (!token.IsCancellationRequested) status.Text = NativeLanguage.Text("Le service local met trop de temps à répondre."); }
            catch (Exception exception) { if (!token.IsCancellationRequested) status.Text = exception.Message; }
            finally { if (!token.IsCancellationRequested) { busy = false; UpdateControls(); } }
        }

        /// <summary>
        /// Scales the image so its longer side is at most 1400 pixels. For example, 2800×1400
        /// becomes 1400×700 at scale 0.5, while smaller images stay as they are. It then converts
        /// the image to 24-bit BGR and encodes it as JPEG at quality 82. Output over 1,100,000
        /// bytes throws, and Analyse shows that message.
        /// </summary>
        private static string Encode(BitmapSource input)
        {
            double scale = Math.Min(1, 1400.0 / Math.Max(input.PixelWidth, input.PixelHeight));
            BitmapSource sized = scale < 1 ? new TransformedBitmap(input, new System.Windows.Media.ScaleTransform(scale, scale)) : input;
            var formatted = new FormatConvertedBitmap(sized, System.Windows.Media.PixelFormats.Bgr24, null, 0);
            var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
            encoder.Frames.Add(BitmapFrame.Create(formatted));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                if (stream.Length > 1100000) throw new InvalidOperationException(NativeLanguage.Text("L’image est trop volumineuse pour l’analyse IA."));
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        internal object Snapshot()
        {
            // Without a loaded bitmap the canvas does not hold the stored strokes, so the restored
            // ink text is returned unchanged.
            string serializedInk = savedInk;
            if (bitmap != null)
            {
                using (var stream = new MemoryStream())
                {
                    ink.Strokes.Save(stream);
                    // Stroke data over 65536 bytes throws to the caller. No strokes give an empty
                    // string.
                    if (stream.Length > 65536) throw new InvalidOperationException(NativeLanguage.Text("Le dessin est trop détaillé. Retirez quelques traits avant d’enregistrer."));
                    serializedInk = ink.Strokes.Count == 0 ? "" : Convert.ToBase64String(stream.ToArray());
                }
            }
            return new Dictionary<string, object> { { "note", note.Text }, { "ai", suggestion.Text }, { "ink", serializedInk } };
        }
    }
}
