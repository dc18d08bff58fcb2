/*
 * Sets the light or dark theme and a colour arrangement by writing frozen brushes and colours into
 * the application's resources under fixed keys. Load reads the Windows app theme setting from the
 * registry, lets a saved appearance.txt override it, reads palette.txt, and then applies. Toggle
 * and SelectPalette apply again and save the choice. Apply writes base colours first;
 * ApplyPalette, ApplyLoginPalette and ApplyMenuPalette then overwrite them or derive from them,
 * and aliases and system colour keys copy the final brushes last, so this order matters.
 * SavePreference writes through a temporary file and is also called by NativeLanguage.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace CyteRel.Native
{
    /// <summary>Light/dark application theme and interface colour palettes.</summary>
    internal static class NativeTheme
    {
        /// <summary>
        /// PreserveSig makes the native result code come back as an int instead of raising an
        /// exception.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);

        private static event Action changed;

        internal static event Action Changed
        {
            add { changed = (Action)Delegate.Combine(changed, value); }
            remove { changed = (Action)Delegate.Remove(changed, value); }
        }

        /// <summary>
        /// Set only in Apply, before any colour is written, because ColorResource and the palette
        /// methods read it.
        /// </summary>
        internal static bool IsDark { get; private set; }

        private static string PreferenceFile()
        {
            string root = Environment.GetEnvironmentVariable("LOCALAPPDATA")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "CyteRel", "appearance.txt");
        }

        internal static void Load()
        {
            bool dark = false;
            try
            {
                // A missing value gives the default 1; a missing key makes GetValue return null.
                // Both leave the light theme.
                object system = Registry.GetValue(
                    "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                    "AppsUseLightTheme", 1);
                dark = system is int && (int)system == 0;
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }

            try
            {
                string file = PreferenceFile();
                if (File.Exists(file))
                {
                    string preference = File.ReadAllText(file).Trim();
                    // A saved "dark" or "light" overrides the system setting; any other text is
                    // ignored.
                    if (preference == "dark" || preference == "light") dark = preference == "dark";
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }

            // Runs before Apply because Apply and its helpers read Palette.
            LoadPalette();
            Apply(dark);
        }

        internal static bool Toggle()
        {
            bool next = !IsDark;
            // Applied before saving, so the display changes even when the save fails; false
            // reports only that the choice was not saved.
            Apply(next);
            try
            {
                string file = PreferenceFile();
                SavePreference(file, next ? "dark" : "light");
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (SecurityException)
            {
                return false;
            }
        }

        /// <summary>
        /// The text goes to a temporary file first. If Move fails because the target exists,
        /// File.Replace swaps it in; if the target is absent, the error is rethrown. Exceptions
        /// reach the caller, and Toggle, SelectPalette and NativeLanguage catch the IO, access and
        /// security ones.
        /// </summary>
        internal static void SavePreference(string file, string preference)
        {
            string directory = Path.GetDirectoryName(file);
            Directory.CreateDirectory(directory);
            // Created in the target's own directory, so Move and Replace stay on one volume.
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, preference);
                try
                {
                    File.Move(temporary, file);
                }
                catch (IOException)
                {
                    if (!File.Exists(file)) throw;
                    File.Replace(temporary, file, null);
                }
            }
            finally
            {
                // Removes the temporary file whenever it was not moved or replaced.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Builds a 12-by-12 tile of the surface colour with a diagonal stripe mixed 20% of the way
        /// from surface to accent. The absolute viewport and viewbox repeat it every 12 units, so
        /// the stripes run on as hatching. The path's second figure fills the opposite corner so
        /// stripes join across tiles.
        /// </summary>
        private static DrawingBrush UncertainAppointmentBrush(SolidColorBrush surface, SolidColorBrush accent)
        {
            Rect tile = new Rect(0, 0, 12, 12);
            SolidColorBrush watermark = new SolidColorBrush(Mix(surface.Color, accent.Color, 0.2));
            DrawingGroup drawing = new DrawingGroup();
            using (DrawingContext context = drawing.Open())
            {
                context.DrawRectangle(surface, null, tile);
                context.DrawGeometry(watermark, null,
                    Geometry.Parse("M0,10.5 L10.5,0 H12 L0,12 Z M10.5,12 L12,10.5 V12 Z"));
            }
            DrawingBrush brush = new DrawingBrush(drawing)
            {
                TileMode = TileMode.Tile,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = tile,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = tile
            };
            brush.Freeze();
            return brush;
        }

        private static void Apply(bool dark)
        {
            Application application = Application.Current;
            application.Dispatcher.VerifyAccess();
            // Set first so every ColorResource below picks its dark or light string.
            IsDark = dark;
            ColorResource("PatientBackground", "#F4F7F8", "#101B24");
            ColorResource("PatientSurface", "#FFFFFF", "#192A35");
            ColorResource("PatientSubtle", "#F4F8F8", "#203440");
            ColorResource("PatientText", "#193746", "#ECF4F7");
            ColorResource("PatientMuted", "#4D626E", "#B1C5CF");
            ColorResource("PatientBorder", "#CEDCDE", "#405864");
            ColorResource("PatientAccent", "#176B5C", "#74DCC7");
            ColorResource("PatientAccentSurface", "#E4F2ED", "#193F41");
            ColorResource("PatientPrimary", "#12695A", "#80DDC8");
            ColorResource("PatientOnPrimary", "#FFFFFF", "#0C342F");
            ColorResource("PatientDanger", "#973E34", "#FFABA0");
            ColorResource("QueueUrgentText", "#A91D36", "#FFB3C0");
            ColorResource("QueueUrgentSurface", "#FFF0F2", "#46242E");
            ColorResource("QueueUrgentBorder", "#EFC0C8", "#75424F");
            ColorResource("QueueAbsentSurface", "#EEF0F2", "#282E36");
            ColorResource("QueueAbsentText", "#505C68", "#C1CAD3");
            ColorResource("PatientWarning", "#744421", "#F3C18E");
            ColorResource("PatientFocus", "#23789C", "#8ED5FF");
            // The patient header's identity lines and the record's quiet borders and captions.
            ColorResource("IdentityInk", "#193746", "#ECF4F7");
            ColorResource("IdentitySecondary", "#4D626E", "#B1C5CF");
            ColorResource("PatientEdge", "#CEDCDE", "#405864");
            ColorResource("PatientTextMuted", "#4D626E", "#B1C5CF");
            // The arguments run: light ink, dark ink, light gradient start and end, dark gradient
            // start and end.
            FeedbackColors("Positive", "#12533C", "#B6F2D1", "#E5F8EC", "#BCEACF", "#173B30", "#215844");
            FeedbackColors("Neutral", "#634500", "#FFE39A", "#FFF6DE", "#FBE4A4", "#43381E", "#634B22");
            FeedbackColors("Negative", "#842739", "#FFCAD0", "#FFF0F2", "#F6C5CD", "#482631", "#643140");
            ColorResource("SignInHeading", "#003C57", "#ECF4F7");
            ColorResource("SignInPrimary", "#23816F", "#80DDC8");
            ColorResource("SignInBorder", "#CBD5E1", "#405864");
            // ApplyPalette overwrites several of the keys above for every arrangement but
            // "classic"; the login and menu steps read Palette and IsDark and write their own
            // keys.
            ApplyPalette();
            ApplyLoginPalette();
            ApplyMenuPalette();
            ResourceDictionary resources = application.Resources;
            ColorResource("AgendaCardBackground", "#F3FCFA", "#14322F");
            // Reads back the brush written just above, to get its colour.
            Color agenda = ((SolidColorBrush)resources["AgendaCardBackground"]).Color;
            // The same RGB at alpha 0xCC, 204 out of 255.
            PaletteBrush("AgendaUncertainBackground", Color.FromArgb(0xCC, agenda.R, agenda.G, agenda.B));
            // Eight-digit strings carry alpha first, as #AARRGGBB.
            ColorResource("ScheduledAppointmentBackground", "#22969CA3", "#204F5965");
            ColorResource("ScheduledAppointmentOutline", "#684D626E", "#73B1C5CF");
            // Reads PatientSurface and PatientAccent after ApplyPalette, so the hatch follows the
            // arrangement's accent.
            resources["UncertainAppointmentBackground"] = UncertainAppointmentBrush(
                (SolidColorBrush)resources["PatientSurface"],
                (SolidColorBrush)resources["PatientAccent"]);
            // Runs at 45 degrees from the surface colour to a fixed colour for "classic", or to
            // the accent surface for the other arrangements.
            LinearGradientBrush teamCard = new LinearGradientBrush(
                ((SolidColorBrush)resources["PatientSurface"]).Color,
                Palette.Id == "classic"
                    ? (Color)ColorConverter.ConvertFromString(dark ? "#123D3A" : "#DFF2ED")
                    : ((SolidColorBrush)resources["PatientAccentSurface"]).Color,
                45);
            teamCard.Freeze();
            resources["TeamCardBrush"] = teamCard;
            // Aliases take the brush stored at this moment, so they must follow every write to
            // their source keys.
            resources["Ink"] = resources["PatientText"];
            resources["Muted"] = resources["PatientMuted"];
            resources["Accent"] = resources["PatientPrimary"];
            // The board behind a pediatric tooth chart.
            resources["PediatricBoard"] = resources["PatientAccentSurface"];
            // Mapping the system colour keys lets standard controls that use system brushes follow
            // the theme.
            resources[SystemColors.WindowBrushKey] = resources["PatientSurface"];
            resources[SystemColors.WindowTextBrushKey] = resources["PatientText"];
            resources[SystemColors.ControlBrushKey] = resources["PatientSubtle"];
            resources[SystemColors.ControlTextBrushKey] = resources["PatientText"];
            resources[SystemColors.MenuBrushKey] = resources["PatientSurface"];
            resources[SystemColors.MenuTextBrushKey] = resources["PatientText"];
            resources[SystemColors.HighlightBrushKey] = resources["PatientPrimary"];
            resources[SystemColors.HighlightTextBrushKey] = resources["PatientOnPrimary"];
            // Only windows already open are updated here.
            foreach (Window window in application.Windows) UpdateTitleBar(window);
            // Raised on every Apply, even when nothing changed.
            if (changed != null) changed();
        }

        /// <summary>Switches the Windows title bar to match the theme.</summary>
        internal static void UpdateTitleBar(Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            // The handle is zero until the window has a native window, so nothing is sent then.
            if (handle == IntPtr.Zero) return;
            int value = IsDark ? 1 : 0;
            // Sends 1 for dark and 0 for light under attribute 20; if that call returns non-zero,
            // the same value is tried under attribute 19.
            if (DwmSetWindowAttribute(handle, 20, ref value, 4) != 0)
                DwmSetWindowAttribute(handle, 19, ref value, 4);
        }

        private static void ColorResource(string key, string light, string dark)
        {
            // ConvertFromString accepts both #RRGGBB and #AARRGGBB strings.
            Color color = (Color)ColorConverter.ConvertFromString(IsDark ? dark : light);
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            Application.Current.Resources[key] = brush;
        }

        private static void FeedbackColors(string tone, string ink, string darkInk, string start, string end,
            string darkStart, string darkEnd)
        {
            ColorResource("Feedback" + tone + "Text", ink, darkInk);
            // The gradient runs at 18 degrees.
            LinearGradientBrush gradient = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(IsDark ? darkStart : start),
                (Color)ColorConverter.ConvertFromString(IsDark ? darkEnd : end), 18);
            gradient.Freeze();
            Application.Current.Resources["Feedback" + tone + "Gradient"] = gradient;
        }

        //  ---------------------------------------------------------------------
        //  Interface arrangements
        //  ---------------------------------------------------------------------
        /// <summary>The original theme followed by the five other palettes.</summary>
        internal static readonly InterfacePalette[] Palettes = new[]
        {
            new InterfacePalette("classic", "Original", "Bleu pétrole et vert menthe, les couleurs de CyteRel.",
                "#f6faff", "#eaf1ff", "#173c82", "#d4e1f5", "#1d4ed8", "#002c40",
                new[] { "#003C57", "#35A28B", "#8bd5c5", "#dff4f0", "#94a3b8", "#f8fafc" }),
            new InterfacePalette("africa", "Africa (6 couleurs)",
                "Six couleurs vives, du bleu cobalt au jaune soleil.",
                "#f6faff", "#eaf1ff", "#173c82", "#d4e1f5", "#1d4ed8", "#102b61",
                new[] { "#2563eb", "#14b8a6", "#8b5cf6", "#ec4899", "#f9735b", "#facc15" }),
            new InterfacePalette("ocean", "Océan", "Bleu profond et cyan, avec une touche d’indigo.",
                "#f4fbff", "#eaf1ff", "#143568", "#c9e2f4", "#1d4ed8", "#0d2850",
                new[] { "#2563eb", "#06b6d4", "#6366f1", "#38bdf8", "#14b8a6", "#a5b4fc" }),
            new InterfacePalette("lagoon", "Lagon", "Verts d’eau et turquoise, relevés de vert citron.",
                "#f4fcfa", "#dff5ed", "#134e4a", "#c5e4db", "#0f766e", "#0c3735",
                new[] { "#0f766e", "#14b8a6", "#22c55e", "#84cc16", "#06b6d4", "#a3e635" }),
            new InterfacePalette("iris", "Iris", "Un camaïeu de violets, du lilas au prune.",
                "#faf8ff", "#f0e9ff", "#3b2377", "#dfd2f4", "#6d28d9", "#291951",
                new[] { "#7c3aed", "#a855f7", "#ec4899", "#6366f1", "#c084fc", "#f0abfc" }),
            new InterfacePalette("coral", "Corail", "Rose corail et pêche, avec des touches dorées.",
                "#fff8fa", "#ffe8ef", "#6d2348", "#f1d1dc", "#ad2945", "#4d1833",
                new[] { "#c93655", "#f9735b", "#f59e0b", "#ec4899", "#fb7185", "#facc15" })
        };

        /// <summary>
        /// Starts at the first entry, "classic"; methods across this class check its Id for
        /// "classic".
        /// </summary>
        internal static InterfacePalette Palette = Palettes[0];

        /// <summary>The chosen arrangement, which outlives a restart.</summary>
        private static string PaletteFile()
        {
            // palette.txt sits next to appearance.txt.
            return Path.Combine(Path.GetDirectoryName(PreferenceFile()), "palette.txt");
        }

        private static void LoadPalette()
        {
            try
            {
                string file = PaletteFile();
                if (File.Exists(file))
                {
                    string id = File.ReadAllText(file).Trim();
                    // An unknown id falls back to the first palette; a missing file keeps the
                    // current one.
                    Palette = System.Linq.Enumerable.FirstOrDefault(Palettes, p => p.Id == id) ?? Palettes[0];
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
        }

        internal static bool SelectPalette(InterfacePalette palette)
        {
            // Applied with the current IsDark and then saved; false means only the save failed,
            // and the palette is still in effect.
            Palette = palette;
            Apply(IsDark);
            try { SavePreference(PaletteFile(), palette.Id); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (SecurityException) { return false; }
        }

        /// <summary>
        /// Re-colours the brand ink, the anchors and the brand teal for every arrangement
        /// but the original one, which keeps its own colours.
        /// </summary>
        private static void ApplyPalette()
        {
            InterfacePalette palette = Palette;
            // "classic" keeps the base colours written in Apply.
            if (palette.Id == "classic") return;
            ColorResource("PatientBackground", palette.Canvas, "#101B24");
            ColorResource("PatientAccentSurface", palette.Soft, "#243846");
            ColorResource("PatientBorder", palette.Border, "#405864");
            ColorResource("PatientText", palette.Heading, "#ECF4F7");
            // Dark mode takes the sixth colour for primary and accent, and fixed values for
            // canvas, soft, border and text.
            ColorResource("PatientPrimary", palette.Colors[0], palette.Colors[5]);
            ColorResource("PatientAccent", palette.Accent, palette.Colors[5]);
            ColorResource("SignInHeading", palette.Heading, "#ECF4F7");
            ColorResource("SignInPrimary", palette.Colors[0], palette.Colors[5]);
        }

        //  ---------------------------------------------------------------------
        //  Palette roles
        //  ---------------------------------------------------------------------
        private static Color Mix(Color from, Color to, double amount)
        {
            // Mixes each channel linearly and returns an opaque colour. With amount 0.2, a red of
            // 0 toward 255 gives 51; amount 0 returns the from colour.
            return Color.FromRgb(
                (byte)Math.Round(from.R + (to.R - from.R) * amount),
                (byte)Math.Round(from.G + (to.G - from.G) * amount),
                (byte)Math.Round(from.B + (to.B - from.B) * amount));
        }

        private static Color PaletteColor(string value)
        {
            return (Color)ColorConverter.ConvertFromString(value);
        }

        /// <summary>
        /// The role reading of each palette's six colours for the menu. The original
        /// arrangement keeps its fixed menu colours.
        /// </summary>
        private static void ApplyMenuPalette()
        {
            // "classic" uses fixed heading and section colours, while Rail and the second colour
            // always come from the palette.
            bool classic = Palette.Id == "classic";
            Color heading = PaletteColor(classic ? "#003C57" : Palette.Heading);
            Color rail = PaletteColor(Palette.Rail);
            Color section = PaletteColor(classic ? "#237B69" : Palette.Colors[0]);
            Color active = PaletteColor(Palette.Colors[1]);
            // Dark mode moves the heading 20% toward black, so a channel of 100 becomes 80.
            PaletteBrush("MenuSurface", IsDark ? Mix(heading, Colors.Black, 0.2) : heading);
            PaletteBrush("MenuRail", IsDark ? Mix(rail, Colors.Black, 0.2) : rail);
            PaletteBrush("MenuSectionActive", section);
            // Outside "classic", the second colour is lightened toward white, by 75% in light mode
            // and 62% in dark.
            PaletteBrush("MenuRowActive", classic ? Mix(heading, active, 0.2) : Mix(active, Colors.White, IsDark ? 0.62 : 0.75));
            // Outside "classic", the icon background is the rail colour at alpha 28.
            PaletteBrush("MenuActiveIcon", classic ? Mix(heading, active, 0.32) : Color.FromArgb(28, rail.R, rail.G, rail.B));
            PaletteBrush("MenuActiveText", classic ? PaletteColor("#9AE2D0") : rail);
            PaletteBrush("MenuText", classic ? PaletteColor("#D5E2E8") : Mix(heading, Colors.White, 0.91));
            PaletteBrush("MenuIcon", classic ? PaletteColor("#CBD5E1") : Mix(PaletteColor(Palette.Soft), Colors.White, 0.22));
            PaletteBrush("MenuFocus", classic ? PaletteColor("#9AE2D0") : Mix(active, Colors.White, 0.62));
            // The same translucent white hover for every arrangement and theme.
            PaletteBrush("MenuHover", Color.FromArgb(32, 255, 255, 255));
        }

        /// <summary>
        /// The login wallpaper ramp and the sign-in card, re-coloured from the arrangement.
        /// The sky falls from a tint of the first colours into a deep shade of the first one,
        /// so every arrangement has its own sky; the original one keeps its fixed sky.
        /// </summary>
        private static void ApplyLoginPalette()
        {
            // The sky and brand stops are stored as Color values, not brushes.
            ResourceDictionary resources = Application.Current.Resources;
            bool classic = Palette.Id == "classic";
            Color first = PaletteColor(Palette.Colors[0]);
            Color second = PaletteColor(Palette.Colors[1]);
            Color third = PaletteColor(Palette.Colors[2]);
            Color heading = PaletteColor(Palette.Heading);
            // Outside "classic", the deep sky is the first colour 78% toward black, so a channel
            // of 200 becomes 44.
            Color deepSky = classic ? PaletteColor("#072632") : Mix(first, Colors.Black, 0.78);
            // Mixes first and second colours 34% toward the second, then darkens the result by
            // 36%.
            Color lightSky = classic
                ? PaletteColor("#164859")
                : Mix(Mix(first, second, 0.34), Colors.Black, 0.36);
            // Dark mode pulls the centre 22% toward the deep sky and the edge 22% toward black.
            resources["LoginSkyCenter"] = IsDark ? Mix(lightSky, deepSky, 0.22) : lightSky;
            resources["LoginSkyMiddle"] = classic
                ? PaletteColor(IsDark ? "#092C39" : "#0C3546")
                : Mix(lightSky, deepSky, IsDark ? 0.7 : 0.57);
            resources["LoginSkyEdge"] = IsDark ? Mix(deepSky, Colors.Black, 0.22) : deepSky;
            // The brand stops are the light sky lightened by 97%, 91% and 79%.
            resources["LoginBrandCenter"] = Mix(lightSky, Colors.White, 0.97);
            resources["LoginBrandMiddle"] = Mix(lightSky, Colors.White, 0.91);
            resources["LoginBrandEdge"] = Mix(lightSky, Colors.White, 0.79);
            Color paleFirst = classic ? PaletteColor("#CCF7F1") : Mix(second, Colors.White, 0.77);
            // A diagonal gradient with five stops, at 0, 0.18, 0.39, 0.66 and 1.
            LinearGradientBrush enamel = new LinearGradientBrush
            {
                StartPoint = new Point(0.12, 0.04),
                EndPoint = new Point(0.82, 0.98)
            };
            enamel.GradientStops.Add(new GradientStop(classic
                ? PaletteColor("#F4FFFC") : Mix(paleFirst, Colors.White, 0.8), 0));
            enamel.GradientStops.Add(new GradientStop(paleFirst, 0.18));
            enamel.GradientStops.Add(new GradientStop(classic
                ? PaletteColor("#88DBD6") : Mix(second, Colors.White, 0.38), 0.39));
            enamel.GradientStops.Add(new GradientStop(classic
                ? PaletteColor("#4DADBD") : Mix(first, second, 0.47), 0.66));
            enamel.GradientStops.Add(new GradientStop(classic
                ? PaletteColor("#2A7291") : Mix(first, heading, 0.43), 1));
            enamel.Freeze();
            resources["LoginEnamel"] = enamel;
            PaletteBrush("LoginRing", classic ? PaletteColor("#2D5662") : Mix(lightSky, paleFirst, 0.19));
            PaletteBrush("LoginFilament", classic ? PaletteColor("#548E9D") : Mix(lightSky, paleFirst, 0.43));
            PaletteBrush("LoginSignal", classic ? PaletteColor("#70ABAD") : Mix(second, paleFirst, 0.48));
            PaletteBrush("LoginSpark", paleFirst);
            PaletteBrush("LoginWordmark", classic ? PaletteColor("#35A28B") : Mix(third, Colors.White, 0.48));
            PaletteBrush("LoginPaper", classic
                ? PaletteColor(IsDark ? "#192A35" : "#FFFFFF")
                : IsDark ? Mix(deepSky, PaletteColor(Palette.Soft), 0.08)
                         : Mix(PaletteColor(Palette.Canvas), Colors.White, 0.3));
            // "classic" keeps the SignInBorder written in Apply.
            if (!classic)
            {
                PaletteBrush("SignInBorder", IsDark
                    ? Mix(deepSky, paleFirst, 0.4)
                    : Mix(PaletteColor(Palette.Border), heading, 0.27));
            }
        }

        /// <summary>
        /// Like ColorResource, but it takes a computed Color instead of a pair of strings.
        /// </summary>
        private static void PaletteBrush(string key, Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            Application.Current.Resources[key] = brush;
        }
    }

    /// <summary>One of the interface arrangements: a heading, an accent, and six colours
    /// whose reading depends on the controls they paint.</summary>
    internal sealed class InterfacePalette
    {
        internal readonly string Id;
        internal readonly string Name;
        internal readonly string Description;
        internal readonly string Canvas;
        internal readonly string Soft;
        internal readonly string Heading;
        internal readonly string Border;
        internal readonly string Accent;
        /// <summary>
        /// Read by ApplyMenuPalette for the menu rail and the active icon and text.
        /// </summary>
        public string Rail { get; private set; }
        /// <summary>
        /// The theme methods index entries 0, 1, 2 and 5, so each array needs at least six colours.
        /// </summary>
        public string[] Colors { get; private set; }

        /// <summary>
        /// Stores the values as given; every string is parsed later by ColorConverter.
        /// </summary>
        internal InterfacePalette(string id, string name, string description,
            string canvas, string soft, string heading, string border, string accent,
            string rail, string[] colors)
        {
            Id = id;
            Name = name;
            Description = description;
            Canvas = canvas;
            Soft = soft;
            Heading = heading;
            Border = border;
            Accent = accent;
            Rail = rail;
            Colors = colors;
        }
    }
}
