/*
 * Keeps the interface language of the WPF application. A saved choice is read at startup and cut
 * down to one of five codes, which picks a string catalog from embedded JSON resources. A fresh
 * NativeUiResources dictionary then holds every label under a "CyteRel.Ui." key. Controls show
 * text through dynamic resource references set by Bind, so when Apply swaps the merged dictionary
 * they are relabelled without each control being touched. Initialize must run first, on the UI
 * thread: it applies the language and hooks the Loaded event of every window, so each window picks
 * up the culture and flow direction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace CyteRel.Native
{
    /// <summary>Interface language resources.</summary>
    internal static class NativeLanguage
    {
        /// <summary>
        /// Loaded once, on first use: a flat map from source text to its Arabic rendering.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> arabic =
            new Lazy<Dictionary<string, string>>(
                () => LoadCatalog<Dictionary<string, string>>("CyteRel.NativeArabic.json"));
        /// <summary>
        /// Keyed first by language code, as Apply indexes it with "en", "es" or "de", and then by
        /// source text.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> translations =
            new Lazy<Dictionary<string, Dictionary<string, string>>>(
                () => LoadCatalog<Dictionary<string, Dictionary<string, string>>>(
                    "CyteRel.NativeTranslations.json"));
        private const string Prefix = "CyteRel.Ui.";
        /// <summary>
        /// Null while French is active, so Text hands back source strings unchanged; otherwise it
        /// is the map for the current code.
        /// </summary>
        private static Dictionary<string, string> activeTranslations;
        /// <summary>
        /// Labels registered by Bind that Fill would not otherwise seed; Fill adds them again on
        /// every rebuild, so they outlast a language change.
        /// </summary>
        private static readonly HashSet<string> additionalLabels = new HashSet<string>(StringComparer.Ordinal);
        private static string code = "fr";
        private static CultureInfo culture = CultureInfo.GetCultureInfo("fr-FR");
        /// <summary>
        /// The dictionary merged into the application's resources at present; Bind adds keys to it
        /// and Apply replaces it.
        /// </summary>
        private static ResourceDictionary resources;

        private static event Action changed;

        private static T LoadCatalog<T>(string resource)
        {
            using (Stream stream = typeof(NativeLanguage).Assembly.GetManifestResourceStream(resource))
            using (StreamReader reader = new StreamReader(stream))
                return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<T>(reader.ReadToEnd());
        }

        internal static string Code { get { return code; } }
        internal static CultureInfo Culture { get { return culture; } }
        /// <summary>
        /// Custom accessors over a private delegate field; Delegate.Combine and Delegate.Remove
        /// handle a null field.
        /// </summary>
        internal static event Action Changed
        {
            add { changed = (Action)Delegate.Combine(changed, value); }
            remove { changed = (Action)Delegate.Remove(changed, value); }
        }

        private static string PreferenceFile
        {
            get
            {
                // The LOCALAPPDATA variable is preferred, and the special folder is used when it
                // is unset.
                string root = Environment.GetEnvironmentVariable("LOCALAPPDATA")
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "CyteRel", "interface-language.txt");
            }
        }

        internal static void Initialize()
        {
            string language = "fr";
            try
            {
                // Any read error keeps "fr"; the trimmed text goes to Apply, which turns unknown
                // values into French.
                if (File.Exists(PreferenceFile)) language = File.ReadAllText(PreferenceFile).Trim();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            Apply(language);
            // A class handler runs for the Loaded event of every Window, including windows opened
            // later.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(WindowLoaded));
        }

        private static void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Acts only when the event began on the window itself.
            if (!ReferenceEquals(sender, e.OriginalSource)) return;
            ConfigureWindow((Window)sender);
        }

        private static void ConfigureWindow(Window window)
        {
            // Resource references rather than fixed values, so replacing the merged dictionary
            // updates Language and FlowDirection on windows that are already open.
            window.SetResourceReference(FrameworkElement.LanguageProperty, "NativeUiCulture");
            window.SetResourceReference(FrameworkElement.FlowDirectionProperty, "NativeUiDirection");
        }

        internal static void UsePracticeLanguage(string language)
        {
            // Applies first, then writes the normalized code only when the file is missing or
            // holds another value. Write errors are swallowed and the language stays applied in
            // memory.
            Apply(language);
            try
            {
                if (!File.Exists(PreferenceFile) || File.ReadAllText(PreferenceFile).Trim() != code)
                    NativeTheme.SavePreference(PreferenceFile, code);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
        }

        internal static void Apply(string language)
        {
            Application application = Application.Current;
            // Throws unless it is called on the application's dispatcher thread.
            application.Dispatcher.VerifyAccess();
            // "en-US" becomes "en" and "de_AT" becomes "de"; "pt-BR" gives "pt", which the next
            // line turns into "fr"; null gives "", and so also "fr".
            string normalized = (language ?? "").Trim().Split(new[] { '-', '_' })[0].ToLowerInvariant();
            if (normalized != "ar" && normalized != "en" && normalized != "es" && normalized != "de") normalized = "fr";
            bool changedLanguage = code != normalized;
            code = normalized;
            // French has no catalog.
            activeTranslations = code == "fr" ? null : code == "ar" ? arabic.Value : translations.Value[code];
            // "ar" is mapped to the specific culture ar-MA; every other code lets
            // CreateSpecificCulture pick the specific culture for that neutral code.
            culture = CultureInfo.CreateSpecificCulture(code == "ar" ? "ar-MA" : code);
            Thread.CurrentThread.CurrentUICulture = Culture;
            var merged = application.Resources.MergedDictionaries;
            // An existing NativeUiResources is replaced at its own index, so its place in the
            // merge order stays the same. The new one's constructor calls Fill, which reads code,
            // culture and activeTranslations, so this step must come after they are set.
            NativeUiResources existing = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<NativeUiResources>(merged)); int index = existing == null ? -1 : merged.IndexOf(existing); resources = new NativeUiResources(); if (index < 0) merged.Add(resources); else merged[index] = resources;
            foreach (Window window in application.Windows) ConfigureWindow(window);
            // Raised only when the code differs, but resources are rebuilt even when the same
            // language is applied again.
            if (changedLanguage && changed != null) changed();
        }

        internal static string Text(string source)
        {
            Dictionary<string, string> localized = activeTranslations;
            // Gives back the source when it is null, when French is active, or when the catalog
            // has no entry for it.
            return source != null && localized != null && localized.TryGetValue(source, out string translation) ? translation : source;
        }

        /// <summary>The translated pattern with its values put in, e.g. "Patient · {0}".</summary>
        internal static string Format(string source, params object[] values) { return string.Format(culture, Text(source), values); }
        /// <summary>French counts 0 and 1 as singular: Plural(2, "{0} caractère", "{0} caractères") gives "2 caractères".</summary>
        internal static string Plural(int count, string one, string many) { return Format(count > 1 ? many : one, count); }

        /// <summary>
        /// Seeds the culture and direction keys, then every known label mapped to its own source
        /// text. Active translations overwrite those values, and Bind-only labels are added last.
        /// In French "CyteRel.Ui.Patient" holds "Patient".
        /// </summary>
        internal static void Fill(ResourceDictionary dictionary)
        {
            dictionary["NativeUiCulture"] = XmlLanguage.GetLanguage(Culture.IetfLanguageTag);
            dictionary["NativeUiDirection"] = code == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            foreach (string key in System.Linq.Enumerable.Union(arabic.Value.Keys, translations.Value["en"].Keys))
                dictionary[Prefix + key] = key;
            if (activeTranslations != null)
                foreach (var pair in activeTranslations) dictionary[Prefix + pair.Key] = pair.Value;
            foreach (string label in additionalLabels)
                dictionary[Prefix + label] = Text(label);
        }

        internal static void Bind(FrameworkElement control, DependencyProperty property, string source)
        {
            var merged = Application.Current.Resources.MergedDictionaries;
            // Covers a Bind before any Apply by reusing a merged NativeUiResources or adding a new
            // one.
            if (resources == null) resources = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<NativeUiResources>(merged));
            if (resources == null) { resources = new NativeUiResources(); merged.Add(resources); }
            // An unknown key is recorded in additionalLabels, so later rebuilds keep it, and it is
            // stored with its current text.
            string key = Prefix + source; if (!resources.Contains(key)) { additionalLabels.Add(source); resources[key] = Text(source); }
            control.SetResourceReference(property, key);
        }
    }

    /// <summary>
    /// Fills itself on construction; Apply and Bind find it among the merged dictionaries by this
    /// type.
    /// </summary>
    public sealed class NativeUiResources : ResourceDictionary
    {
        public NativeUiResources()
        {
            NativeLanguage.Fill(this);
        }
    }
}
