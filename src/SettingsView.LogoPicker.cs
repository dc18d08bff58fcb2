/*
 * Holds the fixed French lookup tables of the settings view and three nested types.
 * PracticeLogoPicker is a control that imports, creates or removes a logo or signature. In that
 * control, a chosen file goes through ImportFile and ApplyLogo, which either saves the result or
 * marks the form dirty. Display then updates Value, raises ValueChanged and refreshes the preview.
 * PracticeCard builds a titled card whose field grid switches layout at a width threshold. ActLine
 * checks one row of the acts editor and turns it into an anonymous object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace CyteRel.Native
{
    public sealed partial class SettingsView : CabinetPage
    {
        /// <summary>
        /// Maps each message event key to the French title shown for it; the keys are snake_case
        /// identifiers.
        /// </summary>
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            {"appointment_created", "Confirmation du rendez-vous"}, {"appointment_updated", "Modification du rendez-vous"},
            {"appointment_cancelled", "Annulation du rendez-vous"}, {"appointment_reminder_24h", "Rappel 24 h avant le rendez-vous"},
            {"queue_arrival_link", "Lien d’arrivée"}, {"queue_arrival_otp", "Code d’arrivée"},
            {"teleconsultation_invitation", "Invitation à la téléconsultation"}, {"invoice_overdue", "Relance de facture"},
            {"treatment_completed", "Traitement terminé"}, {"appointment_no_show", "Rendez-vous manqué"},
            {"teleconsultation_completed", "Téléconsultation terminée"},
        };

        /// <summary>
        /// Each pair holds a stored key and its French label; the table is internal so other types
        /// can read it.
        /// </summary>
        internal static readonly KeyValuePair<string, string>[] types =
        {
            Pair("private_practice", "Cabinet privé"), Pair("dental_clinic", "Clinique dentaire"),
            Pair("dental_center", "Centre dentaire"), Pair("hospital_department", "Service hospitalier"),
            Pair("group_practice", "Cabinet de groupe"),
            Pair("mobile_unit", "Unité dentaire mobile"), Pair("university_clinic", "Clinique universitaire"),
            Pair("public_health_facility", "Établissement public de santé"), Pair("corporate_chain", "Réseau de cliniques dentaires"),
            Pair("community_service", "Service dentaire communautaire"),
        };

        private static readonly KeyValuePair<string, string>[] specialties =
        {
            Pair("general_dentistry", "Dentisterie générale"), Pair("orthodontics", "Orthodontie"),
            Pair("periodontics", "Parodontologie"), Pair("endodontics", "Endodontie"),
            Pair("prosthodontics", "Prothèse dentaire"), Pair("pediatric_dentistry", "Dentisterie pédiatrique"),
            Pair("oral_surgery", "Chirurgie orale et maxillo-faciale"), Pair("oral_pathology", "Pathologie orale"),
            Pair("oral_medicine", "Médecine orale"), Pair("public_health_dentistry", "Santé publique bucco-dentaire"),
            Pair("implantology", "Implantologie"), Pair("aesthetic_dentistry", "Dentisterie esthétique"),
            Pair("laser_dentistry", "Dentisterie au laser"), Pair("forensic_odontology", "Odontologie médico-légale"),
            Pair("geriatric_dentistry", "Dentisterie gériatrique"), Pair("cosmetic_dentistry", "Soins dentaires cosmétiques"),
            Pair("special_care_dentistry", "Soins dentaires adaptés"), Pair("preventive_dentistry", "Dentisterie préventive"),
        };

        /// <summary>
        /// Ten hex colours for medical acts.
        /// </summary>
        private static readonly string[] ActPalette =
        {
            "#35A28B", "#3B82F6", "#F59E0B", "#EF4444", "#8B5CF6",
            "#EC4899", "#10B981", "#06B6D4", "#F97316", "#6366F1",
        };

        private static readonly string[] ActFields =
        {
            "label", "code", "color", "active", "durationMinutes", "price", "updatedAt",
        };

        private static readonly string[] SurveyEvents =
        {
            "treatment_completed", "appointment_no_show", "teleconsultation_completed",
        };

        /// <summary>
        /// Static initializers run in textual order, so SurveyEvents must stay above this line;
        /// otherwise Concat would receive null and the type would fail to initialize. The result
        /// has five entries: the three survey events, then the two extra ones.
        /// </summary>
        private static readonly string[] FeedbackEvents = SurveyEvents.Concat(new[]
        {
            "message_campaign", "cabinet_feedback",
        }).ToArray();

        /// <summary>
        /// Each value holds exactly two strings: a symbol glyph, then a French description of the
        /// section. LocalNetwork and Digital share the same glyph.
        /// </summary>
        private static readonly Dictionary<WorkspacePage, string[]> Sections = new Dictionary<WorkspacePage, string[]>
        {
            {WorkspacePage.Satisfaction, new[] {"☷", "Questionnaires, règles d’envoi et retours des patients."}},
            {WorkspacePage.Messaging, new[] {"✉", "Configurez les canaux de messagerie et consultez leur utilisation."}},
            {WorkspacePage.Practice, new[] {"⌂", "Coordonnées, activité du cabinet, facturation et identité des documents."}},
            {WorkspacePage.LocalNetwork, new[] {"◎", "Détectez les postes CyteRel présents sur le réseau du cabinet."}},
            {WorkspacePage.MedicalActs, new[] {"✎", "Configurez les actes, leur disponibilité et leurs tarifs."}},
            {WorkspacePage.Hours, new[] {"◷", "Définissez les horaires proposés pour les rendez-vous en ligne."}},
            {WorkspacePage.DocumentCenter, new[] {"▤", "Créez et prévisualisez les modèles de vos documents."}},
            {WorkspacePage.AdvancedSettings, new[] {"⚙", "Langue du cabinet, devise et intégrations."}},
            {WorkspacePage.Digital, new[] {"◎", "Site du cabinet, réseaux sociaux et notifications."}},
            {WorkspacePage.Sms, new[] {"▣", "Personnalisez le contenu des SMS transactionnels."}},
            {WorkspacePage.Voice, new[] {"☎", "Configurez l’accueil téléphonique du cabinet."}},
        };

        /// <summary>
        /// Two-letter language codes paired with their French names.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] languageNames =
        {
            Pair("fr", "Français"), Pair("en", "Anglais"), Pair("es", "Espagnol"),
            Pair("de", "Allemand"), Pair("ar", "Arabe"), Pair("zh", "Chinois"),
        };

        /// <summary>
        /// A vertical panel that shows a preview on a white plate above a row of buttons. Value
        /// holds the current logo string, and an empty string means none.
        /// </summary>
        internal sealed class PracticeLogoPicker : StackPanel
        {
            private readonly Border plate;
            private readonly Image preview = new Image {Height = 50, MaxWidth = 180, Stretch = System.Windows.Media.Stretch.Uniform};
            private readonly Button @remove;
            private readonly Button create;
            private readonly SettingsView form;
            private readonly Func<string> practiceName;
            private readonly Func<string, Task> saveLogo;

            /// <summary>
            /// The usage value "signature" selects signature wording and leaves out the Create
            /// button. "cabinet" adds the login-screen note, and any other value uses the document
            /// wording. When saveLogo is null, a change only marks the form dirty and is not saved
            /// at once.
            /// </summary>
            internal PracticeLogoPicker(SettingsView form, string current, Func<string> practiceName, string usage = "cabinet", Func<string, Task> saveLogo = null)
            {
                this.form = form;
                this.saveLogo = saveLogo;
                this.practiceName = practiceName;
                var signature = usage == "signature";
                Children.Add(Label(signature ? "Signature" : usage == "cabinet" ? "Logo du cabinet" : NativeLanguage.Text("Logo du document"), 15, true));
                if (usage == "cabinet") Children.Add(Label(NativeLanguage.Text("Affiché sur l’écran de connexion et sur les documents du cabinet."), 13, false, true));
                AutomationProperties.SetName(preview, signature ? NativeLanguage.Text("Aperçu de la signature") : NativeLanguage.Text("Aperçu du logo"));

                // A logo is usually a white glyph on a clear background; it must read
                // the same in the dark theme, so it stays on white.
                plate = new Border {Child = preview, Background = Brushes.White, Padding = new Thickness(5),
                    CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 3, 0, 3)};
                Children.Add(plate);

                var buttons = new WrapPanel();
                Children.Add(buttons);
                form.Button(buttons, signature ? NativeLanguage.Text("Importer une signature") : NativeLanguage.Text("Importer un logo"), Choose, false);
                if (!signature) create = form.Button(buttons, "Créer un logo", Create, false);
                // Removal sends an empty string through ApplyLogo, so it is saved or marked dirty
                // exactly like an import.
                remove = form.Button(buttons, signature ? NativeLanguage.Text("Retirer la signature") : NativeLanguage.Text("Retirer le logo"), () => form.Run(() => ApplyLogo("")), false, true);
                // Display must run last because it reads plate and remove, which are assigned
                // above; create stays null for signatures.
                Display(current);
            }

            internal string Value { get; private set; }
            internal event Action ValueChanged;
            /// <summary>The largest file an import accepts; the 2 MB of ImportLogo unless lowered.</summary>
            internal int MaximumBytes { get; set; } = 2097152;
            /// <summary>A muted line under the buttons, such as the formats and size accepted.</summary>
            internal string HelperText { set { Children.Add(Label(value, 13, false, true)); } }

            private void Create()
            {
                // Opens the logo studio modally with the current Value and the practice name; the
                // studio reports its result through ApplyLogo.
                new LogoStudioWindow(Window.GetWindow(this), Value, practiceName(), ApplyLogo, form.Expire).ShowDialog();
            }

            private void Choose()
            {
                var dialog = new OpenFileDialog {Filter = "Images PNG, JPEG ou WebP|*.png;*.jpg;*.jpeg;*.webp"};
                // A cancelled or closed dialog returns without changing anything.
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                var path = dialog.FileName;
                form.Run(() => ImportFile(path));
            }

            // The image is imported off the UI thread so a large photograph does not
            // block the window.
            internal async Task ImportFile(string path)
            {
                // The token is captured before any await, so a cancellation during the background
                // import is still seen afterwards. The size check runs before the file is read;
                // with the default limit the message says 2097152 / 1024 = 2048 Ko.
                var token = form.Token;
                Require(new System.IO.FileInfo(path).Length <= MaximumBytes, NativeLanguage.Format("Choisissez une image de {0} Ko maximum.", MaximumBytes / 1024));
                var data = await Task.Run(() => ImportLogo(path));
                // Throws instead of applying a result that arrives after the form's work was
                // cancelled.
                token.ThrowIfCancellationRequested();
                await ApplyLogo(data);
            }

            /// <summary>
            /// With a saveLogo callback, the save is awaited before the preview changes. If the
            /// save throws, Display is skipped and the picker keeps its previous Value.
            /// </summary>
            private async Task ApplyLogo(string data)
            {
                if (saveLogo != null) await saveLogo(data);
                else form.Dirty = true;
                Display(data);
            }

            /// <summary>
            /// Value is set and ValueChanged is raised before the preview is decoded, so handlers
            /// see the new string even when it cannot be shown as an image.
            /// </summary>
            private void Display(string value)
            {
                Value = value;
                if (ValueChanged != null) ValueChanged();
                if (create != null)
                {
                    LogoModel model;
                    string brand, tagline;
                    Color primary, accent;
                    // Only whether LogoArtwork.TryRead succeeds matters here; its outputs are
                    // discarded. A value it recognizes offers "Personnaliser", anything else
                    // offers "Créer".
                    create.Content = LogoArtwork.TryRead(value, out model, out brand, out tagline, out primary, out accent) ? "Personnaliser le logo" : "Créer un logo";
                }
                preview.Source = MainWindow.DecodePracticeLogo(value);
                // The white plate is hidden whenever the value does not decode to an image,
                // including when the value is empty.
                plate.Visibility = DashboardView.Show(preview.Source != null);
                // Remove is offered only when some value is stored, even one that fails to decode.
                remove.Visibility = DashboardView.Show(!string.IsNullOrEmpty(value));
            }
        }

        private sealed partial class PracticeCard
        {
            /// <summary>
            /// Tracks whether the fields are laid out in two columns; it starts false.
            /// </summary>
            private bool wide;
            private readonly Grid fields = new Grid {Margin = new Thickness(20, 16, 20, 2)};
            private readonly System.Collections.Generic.HashSet<UIElement> fullWidth = new System.Collections.Generic.HashSet<UIElement>();
            internal readonly TextBlock Heading;

            /// <summary>
            /// The card is added to view.Body at once, so cards appear in the order they are
            /// constructed. The icon argument is path markup parsed by Geometry.Parse, such as the
            /// constants below. Resource references keep the badge and border colours following the
            /// current theme.
            /// </summary>
            internal PracticeCard(SettingsView view, string title, string icon)
            {
                var panel = new StackPanel();
                var card = new Border {Style = (Style)view.FindResource("DashCard"), Child = panel};
                view.Body.Children.Add(card);

                var badge = new Border {Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
                    Child = new Path {Style = (Style)view.FindResource("DashIcon"), Width = 18, Height = 18, Data = Geometry.Parse(icon)}};
                badge.SetResourceReference(Border.BackgroundProperty, "PatientAccentSurface");
                var head = new DockPanel();
                DockPanel.SetDock(badge, Dock.Left);
                head.Children.Add(badge);
                Heading = Label(NativeLanguage.Text(title), 18, true);
                Heading.VerticalAlignment = VerticalAlignment.Center;
                Heading.Margin = new Thickness(11, 0, 11, 0);
                head.Children.Add(Heading);
                var header = new Border {Child = head, Padding = new Thickness(20, 12, 20, 12), BorderThickness = new Thickness(0, 0, 0, 1)};
                header.SetResourceReference(Border.BorderBrushProperty, "PatientBorder");
                panel.Children.Add(header);
                // Two equal star columns separated by an 18-pixel gutter column.
                fields.ColumnDefinitions.Add(new ColumnDefinition());
                fields.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(18)});
                fields.ColumnDefinitions.Add(new ColumnDefinition());
                fields.SizeChanged += delegate(object sender, SizeChangedEventArgs args)
                {
                    // ArrangeFields runs only when the width crosses 560. For example, resizing
                    // from 600 to 580 does nothing, while 580 to 540 sets wide to false and
                    // rearranges.
                    var fitsTwo = args.NewSize.Width >= 560;
                    if (fitsTwo != wide) {wide = fitsTwo; ArrangeFields();}
                };
                panel.Children.Add(fields);
            }

            /// <summary>
            /// Path markup for the card header badges, passed as the icon argument.
            /// </summary>
            internal const string Clinic = "M3,21 H21 M5,21 V5 L12,2 L19,5 V21 M9,21 V16 H15 V21 M12,6 V12 M9,9 H15";
            internal const string Document = "M5,2 H14 L20,8 V20 Q20,22 18,22 H6 Q4,22 4,20 V4 Q4,2 5,2 Z M14,2 V8 H20 M8,12 H16 M8,16 H14";
            internal const string Credentials = "M4,7 H20 Q22,7 22,9 V19 Q22,21 20,21 H4 Q2,21 2,19 V9 Q2,7 4,7 Z M8,7 V5 Q8,3 10,3 H14 Q16,3 16,5 V7 M2,12 Q12,17 22,12 M10,13 V16 H14 V13";
            internal const string Invoice = "M5,2 L7,4 L9,2 L12,4 L15,2 L17,4 L19,2 V22 L16,20 L13,22 L10,20 L7,22 L5,20 Z M8,8 H16 M8,12 H16 M12,16 H16";
        }

        /// <summary>
        /// One editable act row. Original is null for an act that has not been stored yet, which
        /// makes Value emit a null id.
        /// </summary>
        private sealed class ActLine
        {
            internal DayRow Original;
            internal TextBox Name;
            internal TextBox Code;
            internal TextBox Minutes;
            internal TextBox Price;
            internal ToggleButton Active;
            internal string Color;
            internal bool Changed;

            /// <summary>
            /// The checks run in order: name, duration, then price. The first failure stops through
            /// Require, so only one message is shown at a time.
            /// </summary>
            internal object Value()
            {
                var name = Name.Text.Trim();
                Require(name != "", "Indiquez le nom de chaque acte avant d’enregistrer.");
                int minutes;
                // NumberStyles.None accepts digits only, so "-30" and "30.5" fail. Accepted
                // durations run from 5 to 480 minutes inclusive.
                Require(int.TryParse(Minutes.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out minutes) && minutes >= 5 && minutes <= 480, "Vérifiez la durée de « " + name + " » (5 à 480 minutes).");
                // A comma is turned into a point so French input parses under the invariant
                // culture, for example "12,50" becomes "12.50", which gives 12.50.
                var price = Price.Text.Trim().Replace(',', '.');
                decimal amount = 0;
                // AllowDecimalPoint permits no sign or thousands separator. An empty price skips
                // parsing and is later sent as null, not zero.
                Require(price == "" || (decimal.TryParse(price, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) && amount >= 0), "Vérifiez le tarif de « " + name + " ».");
                // The code is upper-cased with the DayLabels.French culture, and each run of
                // whitespace becomes one hyphen, for example "bilan  initial" becomes
                // "BILAN-INITIAL". An empty code stays empty.
                var code = Regex.Replace(Code.Text.Trim().ToUpper(DayLabels.French), @"\s+", "-");
                // The anonymous object's member names are the camelCase keys the act data uses; an
                // unchecked or indeterminate toggle gives active = false.
                return new {
                    id = Original == null ? null : Original.Id, label = name, code = code,
                    durationMinutes = minutes,
                    active = Active.IsChecked == true,
                    color = Color,
                    price = price == "" ? (decimal?)null : amount,
                };
            }
        }
    }
}
