/*
 * Builds WPF FlowDocument pages for practice documents from loose settings dictionaries, reading
 * every value through the DocumentStudio key helpers. Render drives a DocumentPaperTheme in a
 * fixed order: Begin, then AddSubject, then one paragraph per body line, then an optional
 * illustrations callback, then Finish. Example fills in sample patient content for each document
 * kind and passes it to Render, except invoices and quotes, which go to InvoicePaper. StudioFamily
 * describes where a family's settings live and how to pull them out of a response.
 * PrescriptionPresentation turns a prescription template and practice defaults into one snapshot
 * dictionary, falling back to fixed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Web.Script.Serialization;
using System.Speech.Synthesis;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using UserControl = System.Windows.Controls.UserControl;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace CyteRel.Native
{
    internal static class StudioPaper
    {
        /// <summary>
        /// Keys are tried in priority order and the first non-empty one wins; with an empty
        /// titleText and headerTitle "Bilan", the result is "Bilan" even when title is also set.
        /// </summary>
        internal static string Title(Dictionary<string, object> data, string fallback)
        {
            foreach (var key in new[] { "documentOptions.titleText", "headerTitle", "title", "reportTitle" })
            {
                if (DocumentStudio.Text(data, key, "") != "") return DocumentStudio.Text(data, key, "");
            }
            return fallback;
        }

        /// <summary>
        /// Shared paragraph builder for header and footer lines, with a fixed 8-unit gap below each
        /// one.
        /// </summary>
        static Paragraph Line(string value, double size, Brush brush, bool bold = false)
        {
            return new Paragraph(new Run(value))
            {
                FontSize = size,
                Foreground = brush,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        internal static FlowDocument CreatePage(Dictionary<string, object> data, string theme, Brush text)
        {
            var format = DocumentStudio.Text(data, "pageFormat", "A4");
            // An explicit documentOptions.font always wins; without one, the classic and elegant
            // themes default to serif and every other theme to sans.
            var serif = DocumentStudio.Text(data, "documentOptions.font", theme == "classic" || theme == "elegant" ? "serif" : "sans") == "serif";
            var compact = DocumentStudio.Text(data, "documentOptions.density", "") == "compact";
            // Page sizes are device-independent units at 96 per inch. Any format other than A5 or
            // Letter, including an unknown one, gets the A4 size of 794 by 1123. A ColumnWidth
            // wider than the page keeps the content in a single column.
            return new FlowDocument
            {
                PageWidth = format == "A5" ? 560 : format == "Letter" ? 816 : 794,
                PageHeight = format == "A5" ? 794 : format == "Letter" ? 1056 : 1123,
                PagePadding = new Thickness(compact ? 32 : 48),
                ColumnGap = 0,
                ColumnWidth = 1000,
                FontSize = compact ? 14 : 16,
                FontFamily = new FontFamily(serif ? "Georgia" : "Segoe UI"),
                Foreground = text,
                Background = Brushes.White
            };
        }

        /// <summary>
        /// Appends the header blocks in a fixed order: the logo, then the practice name, then a
        /// contact line. Each block is skipped when its source value is empty.
        /// </summary>
        internal static void AddPractice(FlowDocument flow, Dictionary<string, object> data, bool centered, Brush accent, Brush text, Size? logoBounds = null)
        {
            var logo = MainWindow.DecodePracticeLogo(DocumentStudio.Text(data, "logoUrl", ""));
            if (logo != null)
            {
                var position = DocumentStudio.Text(data, "logoPosition", "");
                var image = new Image
                {
                    Source = logo,
                    Width = 112,
                    Height = 54,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = position == "center" ? HorizontalAlignment.Center : position == "right" ? HorizontalAlignment.Right : HorizontalAlignment.Left
                };
                // With bounds given, the fixed 112 by 54 box is replaced by a uniform fit. A 200
                // by 100 logo in 112 by 54 bounds gives ratio min(0.56, 0.54) = 0.54, so the image
                // is 108 by 54.
                if (logoBounds != null)
                {
                    var ratio = Math.Min(logoBounds.Value.Width / logo.Width, logoBounds.Value.Height / logo.Height);
                    image.Width = logo.Width * ratio;
                    image.Height = logo.Height * ratio;
                }
                flow.Blocks.Add(new BlockUIContainer(image));
            }
            var practice = DocumentStudio.Text(data, "practiceName", "");
            if (practice != "")
            {
                var p = Line(practice, 16, accent, true);
                p.TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left;
                flow.Blocks.Add(p);
            }
            // The contact line is shown unless showClinicContact is turned off. Empty parts are
            // dropped before joining, so an address and a phone alone give "address   ·   phone"
            // with no stray separators.
            if (DocumentStudio.Flag(data, "showClinicContact", true))
            {
                var contact = string.Join("   ·   ", new[] { "practiceAddress", "practiceCity", "practicePhone", "practiceEmail" }
                    .Select(key => DocumentStudio.Text(data, key, "")).Where(v => v != ""));
                if (contact != "")
                {
                    var p = Line(contact, 12, text);
                    p.TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left;
                    flow.Blocks.Add(p);
                }
            }
        }

        /// <summary>
        /// Each option is applied only when it is set, so anything left out keeps the heading's
        /// existing styling.
        /// </summary>
        internal static void ApplyTitleStyle(Paragraph heading, Dictionary<string, object> data)
        {
            var align = DocumentStudio.Text(data, "documentOptions.titleStyle.align");
            // "center" maps to Center and "end" maps to Right. Any other non-empty value falls
            // back to Left.
            if (align != "") heading.TextAlignment = align == "center" ? TextAlignment.Center : align == "end" ? TextAlignment.Right : TextAlignment.Left;
            // Bold is checked for presence first, so an explicit false can remove bold, while a
            // missing key leaves the weight unchanged.
            if (DocumentStudio.Get(data, "documentOptions.titleStyle.bold") != null)
                heading.FontWeight = DocumentStudio.Flag(data, "documentOptions.titleStyle.bold") ? FontWeights.Bold : FontWeights.Normal;
            if (DocumentStudio.Flag(data, "documentOptions.titleStyle.italic")) heading.FontStyle = FontStyles.Italic;
            if (DocumentStudio.Flag(data, "documentOptions.titleStyle.underline")) heading.TextDecorations = TextDecorations.Underline;
            // The size is clamped to the range 12 to 72, so 100 becomes 72 and 8 becomes 12. Text
            // that does not parse as an integer is ignored.
            if (int.TryParse(DocumentStudio.Text(data, "documentOptions.titleStyle.fontSize"), out int size)) heading.FontSize = Math.Max(12, Math.Min(72, size));
            var color = DocumentStudio.Text(data, "documentOptions.titleStyle.color");
            // Only a #RRGGBB value passes ValidColor, so a malformed color leaves the foreground
            // untouched.
            if (PrescriptionPresentation.ValidColor(color)) heading.Foreground = DocumentStudio.Ink(color, "#003C57");
        }

        internal static void AddFooter(FlowDocument flow, Dictionary<string, object> data, Brush primary, Brush text)
        {
            // A top-level signature takes precedence, and documentOptions.signature is read only
            // when it is empty.
            var signature = MainWindow.DecodePracticeLogo(DocumentStudio.Text(data, "signature", DocumentStudio.Text(data, "documentOptions.signature", "")));
            if (signature != null)
                flow.Blocks.Add(new BlockUIContainer(new Image { Source = signature, Width = 126, Height = 52, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Right }));
            if (DocumentStudio.Text(data, "doctorName", "") != "")
                flow.Blocks.Add(Line(DocumentStudio.Text(data, "doctorName", ""), 13, text));
            // The footer parts that are present are stacked on separate lines. The block gets a
            // top rule in the primary brush, with 18 units of space above it and 8 of padding
            // inside it.
            var footer = string.Join("\n", new[] { "footer.title", "footer.description", "footerText" }
                .Select(key => DocumentStudio.Text(data, key)).Where(s => s != ""));
            if (footer != "")
            {
                var p = Line(footer, 12, text);
                p.Margin = new Thickness(0, 18, 0, 0);
                p.BorderThickness = new Thickness(0, 1, 0, 0);
                p.BorderBrush = primary;
                p.Padding = new Thickness(0, 8, 0, 0);
                flow.Blocks.Add(p);
            }
        }

        internal static FlowDocument PracticeDocument(Dictionary<string, object> settings, string title, string subject, string body)
        {
            // General practice documents reuse the same rendering path as the studio previews,
            // with the "general" family's template field.
            return Render(DocumentStudio.Family("general"), settings, title, subject, body);
        }

        internal static FlowDocument Render(StudioFamily family, Dictionary<string, object> data, string title, string subject, string body, Action<FlowDocument> illustrations = null)
        {
            var paper = new DocumentPaperTheme(data, family.templateField);
            var flow = paper.Begin(title);
            paper.AddSubject(flow, subject);
            // Line endings are normalised first so CRLF text does not leave a stray carriage
            // return in each run. Blank lines still become empty paragraphs, so an empty body
            // yields one empty paragraph.
            foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
                flow.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0, 0, 0, 8) });
            // The callback runs after the body and before Finish, so its charts sit under the text
            // and above whatever Finish appends.
            illustrations?.Invoke(flow);
            paper.Finish(flow);
            return flow;
        }

        internal static FlowDocument Example(string kind, StudioFamily family, string variant, Dictionary<string, object> data)
        {
            var practice = DocumentStudio.Map(data);
            // A missing practice name is filled with a sample name so the preview header is never
            // blank.
            if (DocumentStudio.Text(practice, "practiceName") == "") practice["practiceName"] = "Cabinet dentaire";
            if (kind == "invoice") return InvoicePaper.Example(practice);
            // Subject used by most kinds; the medical certificate and identity-hiding branches
            // below replace it.
            var subject = kind == "statistics" ? "Période · " + Period(DocumentStudio.Text(data, "period")) : "Alex Martin   ·   Dossier d’exemple";
            var title = Title(data, kind == "general" ? "Document du cabinet" : family.title);
            var lines = new List<string>();
            foreach (var key in new[] { "headerSubtitle", "subtitle", "reportSubtitle", "patientMessage" })
                if (DocumentStudio.Text(data, key) != "") lines.Add(DocumentStudio.Text(data, key));
            if (kind == "medical-certificate")
            {
                var values = new Dictionary<string, string>
                {
                    {"patient.nom_complet","Alex Martin"},{"patient.prenom","Alex"},{"patient.nom","Martin"},{"patient.date_naissance","14 avril 1990"},{"praticien.nom","Dr Camille Laurent"},{"cabinet.nom",DocumentStudio.Text(practice, "practiceName")},{"cabinet.ville","Ville d’exemple"},{"document.date","10 juin 2026"},{"consultation.date","10 juin 2026"}
                };
                // Replaces each {{ key }} placeholder, ignoring the spaces inside the braces, with
                // a sample value. "{{ patient.prenom }}" becomes "Alex", and an unknown key
                // becomes "[…]".
                var rendered = Regex.Replace(DocumentStudio.Text(data, "body"), "\\{\\{\\s*([^{}]+?)\\s*\\}\\}", m => values.TryGetValue(m.Groups[1].Value, out var value) ? value : "[…]");
                lines.Add(rendered);
                // The subject is rebuilt from only the identity parts whose include flags are set.
                // It is empty when no flag is set.
                subject = string.Join("   ·   ", new[] { DocumentStudio.Flag(data, "includePatientName") ? "Alex Martin" : null, DocumentStudio.Flag(data, "includePatientBirthdate") ? "14 avril 1990" : null,
                    DocumentStudio.Flag(data, "includePatientCin") ? "EX-001" : null, DocumentStudio.Flag(data, "includeDocumentCity") ? "Ville d’exemple" : null, DocumentStudio.Flag(data, "includeDocumentDate") ? "10 juin 2026" : null }.Where(s => s != null));
            }
            else if (kind == "quote") return InvoicePaper.Quote(practice, Title(data, "Devis"), "Alex Martin", "10 juin 2026", "DEV-2026-001", new[] { new Dictionary<string, object>{ { "name", "Consultation" }, { "qty", 1 }, { "price", 150 } }, new Dictionary<string, object>{ { "name", "Soins dentaires" }, { "qty", 1 }, { "price", 300 } } }, "MAD");
            else if (kind == "statistics")
            {
                if (DocumentStudio.Flag(data, "selectedCharts.revenue_total")) lines.Add("Chiffre d’affaires   ·   24 500");
                if (DocumentStudio.Flag(data, "selectedCharts.acts_per_period")) lines.Add("Actes réalisés   ·   82");
            }
            else if (kind == "general") lines.Add("Objet du document\n\nLe texte du cabinet apparaît ici.\n\nSignature du praticien");
            else
            {
                // For template-driven kinds, the identity subject is hidden only when showIdentity
                // is explicitly off. Each enabled "show…" toggle adds a labelled blank rule as a
                // placeholder.
                if (!DocumentStudio.Flag(data, "showIdentity", true)) subject = "";
                foreach (var field in family.content.Where(f => f.type == "toggle" && f.key.StartsWith("show") && DocumentStudio.Flag(data, f.key)))
                    lines.Add(field.label + "    ───────────────────");
            }
            return Render(family, practice, title, subject, string.Join("\n", lines), flow =>
            {
                // The sample chart has a single tooth, 16, with occlusal caries. It is drawn for
                // odontogram previews and for patient previews that ask for an odontogram.
                if (kind == "odontogram" || (kind == "patient" && DocumentStudio.Flag(data, "showOdontogram"))) {
                    var chart = new Dictionary<string, object> {
                        {"dentition","PERMANENT"}, {"version","1"}, {"updatedAt","2026-06-10"},
                        {"chartData", new Dictionary<string, object> { {"teeth", new Dictionary<string, object> { {"16", new Dictionary<string, object> { {"caries", new[] { "caries-occlusal" } } } } } } }}
                    };
                    // Unless the explanation is turned off, the odontogram preview compares the
                    // chart against no earlier state, so the whole chart is reported as new. That
                    // report is appended in place of the bare arcade drawing.
                    if (kind == "odontogram" && DocumentStudio.Flag(data, "showExplanation", true)) {
                        var history = new PatientChart.DocumentHistory(chart);
                        history.Compare(null, chart);
                        history.Append(flow);
                    }
                    else flow.Blocks.Add(new BlockUIContainer(PatientChart.DocumentArcades(chart)));
                }
                if (kind == "statistics")
                {
                    foreach (var key in new[] { "revenue_total", "acts_per_period" })
                        if (DocumentStudio.Flag(data, "selectedCharts." + key))
                        {
                            // Each selected chart becomes a row of six fixed-height bars aligned
                            // to the bottom of an 88-unit band. A missing or invalid chart color
                            // falls back to the default ink.
                            var row = new StackPanel { Orientation = Orientation.Horizontal, Height = 88, Margin = new Thickness(0,4,0,14) };
                            var color = DocumentStudio.Ink(DocumentStudio.Text(data, "chartColors." + key), "#35A28B");
                            foreach (var height in key == "revenue_total" ? new[] { 32, 57, 44, 74, 70, 83 } : new[] { 48, 35, 52, 67, 60, 79 })
                                row.Children.Add(new Border { Background = color, CornerRadius = new CornerRadius(3,3,0,0), Width = 32, Height = height, Margin = new Thickness(0,0,14,0), VerticalAlignment = VerticalAlignment.Bottom });
                            flow.Blocks.Add(new BlockUIContainer(row));
                        }
                }
            });
        }

        /// <summary>
        /// Any value other than "year" or "quarter", including an empty one, is labelled as a
        /// month.
        /// </summary>
        static string Period(string value) => value == "year" ? "Année" : value == "quarter" ? "Trimestre" : "Mois";
    }

    /// <summary>
    /// One editable setting in a studio form. The public parameterless constructor and settable
    /// properties let JavaScriptSerializer fill it in from JSON.
    /// </summary>
    sealed class StudioField
    {
        public string key { get; set; }
        public string type { get; set; }
        public string label { get; set; }
        public string[] options { get; set; }
        public int min { get; set; }
        public int max { get; set; }

        public StudioField() { }
        /// <summary>
        /// Code-built fields default to the "text" type.
        /// </summary>
        internal StudioField(string name, string caption, string kind = "text") { key = name; label = caption; type = kind; }
    }

    /// <summary>
    /// Describes one document family: its settings endpoint, the HTTP method, the optional
    /// per-variant paths, and the form fields. Example reads the fields in content to build
    /// placeholder lines.
    /// </summary>
    sealed class StudioFamily
    {
        public string title { get; set; }
        public string path { get; set; }
        public string method { get; set; }
        public bool map { get; set; }
        public string templateField { get; set; }
        public Dictionary<string, string> variantPaths { get; set; }
        public Dictionary<string, Dictionary<string, object>> seeds { get; set; }
        public StudioField[] content { get; set; }

        /// <summary>
        /// When variantPaths is set, the variant must be one of its keys, or the indexer throws.
        /// The "/api/" segment is stripped, so "/api/practice-configurations/x" becomes
        /// "practice-configurations/x".
        /// </summary>
        internal string PathFor(string variant)
        {
            return (variantPaths == null ? path : variantPaths[variant]).Replace("/api/", "");
        }

        /// <summary>
        /// PUT responses are unwrapped from "value" first, and this takes priority over map. Mapped
        /// families keep one section per variant. Anything else uses the payload as it is.
        /// </summary>
        internal Dictionary<string, object> Extract(object response, string variant)
        {
            var payload = DocumentStudio.Map(response);
            if (method == "PUT") return DocumentStudio.Map(DocumentStudio.Get(payload, "value"));
            return map ? DocumentStudio.Map(DocumentStudio.Get(payload, variant)) : payload;
        }
    }

    internal static class PrescriptionPresentation
    {
        /// <summary>
        /// Settings path and key under which practice defaults hold the prescription template.
        /// </summary>
        internal const string Path = "practice-configurations/document-defaults";
        internal const string Key = "prescriptionTemplate";

        /// <summary>
        /// A trimmed title of 1 to 80 characters is kept. A longer one is replaced by the default
        /// rather than truncated.
        /// </summary>
        internal static string Title(DayRow template)
        {
            var candidate = template == null ? null : template.Text("title").Trim();
            return !string.IsNullOrEmpty(candidate) && candidate.Length <= 80 ? candidate : "Ordonnance";
        }

        internal static bool ValidColor(string value)
        {
            // \z requires the end of the string exactly, so "#AABBCC\n" fails, as do "#abc" and
            // "AABBCC".
            return value != null && Regex.IsMatch(value, "^#[0-9a-fA-F]{6}\\z");
        }

        /// <summary>
        /// The template's own color comes first, then the practice accent color, then the fixed
        /// default. Each candidate is used only if it is a valid #RRGGBB value.
        /// </summary>
        internal static string Color(DayRow template, DayRow defaults = null)
        {
            var own = template == null ? null : template.Text("color");
            var accent = defaults == null ? null : defaults.Text("accentColor");
            return ValidColor(own) ? own : ValidColor(accent) ? accent : "#003C57";
        }

        internal static string Footer(DayRow template, DayRow defaults = null)
        {
            // The template footer counts only when it is a string. An empty string still wins,
            // because ?? skips only null. The result is trimmed and cut to 240 characters.
            var value = (template == null ? null : template.Get("footer")) as string ?? (defaults == null ? null : defaults.Text("footerText")) ?? "";
            value = value.Trim();
            return value.Length > 240 ? value.Substring(0, 240) : value;
        }

        /// <summary>
        /// Builds the flat settings map used to render a prescription. Without an explicit
        /// template, the one stored under prescriptionTemplate in the defaults is used.
        /// </summary>
        internal static Dictionary<string, object> Snapshot(DayRow defaults, DayRow template = null)
        {
            template = template ?? (defaults == null ? null : defaults.Child(Key));
            var layout = template == null ? "" : template.Text("template");
            // The layout must be a known DocumentPaperTheme layout. It falls back to the defaults'
            // template and then to "modern".
            if (!DocumentPaperTheme.Layouts.ContainsKey(layout)) layout = defaults == null ? "" : defaults.Text("template");
            var snapshot = new Dictionary<string, object>
            {
                {"template", DocumentPaperTheme.Layouts.ContainsKey(layout) ? layout : "modern"},
                {"title", Title(template)},
                {"color", Color(template, defaults)},
                {"footer", Footer(template, defaults)},
                {"logoUrl", (template == null ? null : template.Get("showLogo")) is bool logo && !logo ? "" : (defaults == null ? null : defaults.Text("logoUrl")) ?? ""},
                {"logoPosition", (defaults == null ? null : defaults.Text("logoPosition")) ?? "left"}
            };
            // Identity keys and the page format are copied from the defaults only when they are
            // non-null and not already set above, so the six computed entries are never
            // overwritten.
            if (defaults != null)
                foreach (var key in DocumentStudio.Identity.Concat(new[] { "pageFormat" }))
                    if (!snapshot.ContainsKey(key) && defaults.Get(key) != null) snapshot[key] = defaults.Get(key);
            return snapshot;
        }
    }
}
