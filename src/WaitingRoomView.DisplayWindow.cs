/*
 * Builds the waiting-room display: a window that hosts a board, and the board that lays out the
 * room name, clock, current call, queue and footer status. The window owns the user-facing
 * controls (sound switch, sound test, theme, full screen, close), keeps the theme preference in a
 * local text file and speaks each newly called patient once. Each snapshot passed to the window's
 * Load goes on to the board's Load, which re-renders and scrolls up on a new call. The board
 * recomputes its whole grid layout from its size and the snapshot's template on every resize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyteRel.Native
{
    public sealed partial class WaitingRoomView
    {
        sealed partial class QueueDisplayWindow : Window
        {
            /// <summary>
            /// A null setSound means the window shows no sound switch or test button. Otherwise the
            /// switch callback receives the opposite of the current soundEnabled, and the window
            /// changes its own state only when a later snapshot carries the new value.
            /// </summary>
            internal QueueDisplayWindow(Action<QueueDisplayWindow, bool> setSound)
            {
                // Temporary title; Load replaces it with the room name from the first snapshot.
                Title = "CyteRel · " + NativeLanguage.Text("Salle d’attente");
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Width = 1180;
                Height = 790;
                MinWidth = 500;
                MinHeight = 580;
                Content = Board;
                audio = new QueueCallAudio(Dispatcher);
                // Playback errors are shown as a notice under the header controls instead of being
                // thrown.
                audio.PlaybackFailed += () => Board.ShowSoundNotice(NativeLanguage.Text("Lecture audio impossible. Vérifiez la sortie audio de ce poste."));
                dark = ReadDisplayDarkMode();
                if (setSound != null)
                {
                    Board.ShowSoundInHeader();
                    // The empty caption is filled by UpdateSoundButton at the end of this block.
                    soundSwitch = Board.AddControl("", () => setSound(this, !soundEnabled));
                    Button test = Board.AddControl("", () =>
                    {
                        // Clears any earlier failure notice so that a new failure is the only
                        // message shown.
                        Board.ShowSoundNotice("");
                        audio.Play(NativeLanguage.Text("Test du son de la salle d’attente."));
                    });
                    NativeLanguage.Bind(test, ContentControl.ContentProperty, "Tester le son");
                    UpdateSoundButton();
                }
                // Controls appear in the header in the order they are added here, since AddControl
                // appends to a WrapPanel.
                theme = Board.AddControl(NativeLanguage.Text("Mode sombre"), ToggleDarkMode);
                UpdateThemeButton();
                fullscreen = Board.AddControl(NativeLanguage.Text("Plein écran"), ToggleFullScreen);
                Button close = Board.AddControl("", Close);
                NativeLanguage.Bind(close, ContentControl.ContentProperty, "Fermer");
                NativeLanguage.Changed += RefreshLanguage;
                clock.Tick += (a, b) => Board.UpdateClock();
                clock.Start();
                // Unsubscribing from the shared language event stops it from calling
                // RefreshLanguage on a closed window, and the clock and audio stop with the
                // window.
                Closed += (a, b) =>
                {
                    NativeLanguage.Changed -= RefreshLanguage;
                    clock.Stop();
                    audio.Dispose();
                };
                PreviewKeyDown += (sender, args) =>
                {
                    // F11 always toggles, but Escape only leaves full screen and is otherwise
                    // passed on.
                    if (args.Key == Key.F11 || (fullScreen && args.Key == Key.Escape))
                    {
                        ToggleFullScreen();
                        args.Handled = true;
                    }
                };
            }

            /// <summary>
            /// Rebuilds every caption set from translated text. SetDarkMode re-renders the board
            /// when it already holds a snapshot, which also picks up the new language.
            /// </summary>
            void RefreshLanguage()
            {
                UpdateThemeButton();
                UpdateSoundButton();
                fullscreen.Content = NativeLanguage.Text(fullScreen ? "Quitter le plein écran" : "Plein écran");
                Board.SetDarkMode(dark);
            }

            void ToggleFullScreen()
            {
                // The prior state is saved only on entry, so leaving full screen restores it: a
                // window that was maximized before comes back maximized.
                fullScreen = !fullScreen;
                if (fullScreen) previousWindowState = WindowState;
                // Dropping to Normal before changing the style and maximizing again makes the
                // maximized window be sized for the borderless style rather than keep its framed
                // bounds.
                WindowState = WindowState.Normal;
                WindowStyle = fullScreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
                ResizeMode = fullScreen ? ResizeMode.NoResize : ResizeMode.CanResize;
                WindowState = fullScreen ? WindowState.Maximized : previousWindowState;
                fullscreen.Content = fullScreen ? NativeLanguage.Text("Quitter le plein écran") : NativeLanguage.Text("Plein écran");
                // Scrolls the board to the top so the current call is visible when full screen
                // starts.
                if (fullScreen) Board.RevealCall();
            }

            void ToggleDarkMode()
            {
                dark = !dark;
                Board.SetDarkMode(dark);
                UpdateThemeButton();
                // A failed save is ignored. The theme still changes for this window, and the next
                // window reads whatever the file last held.
                try { NativeTheme.SavePreference(DisplayPreferenceFile(), dark ? "dark" : "light"); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (SecurityException) { }
            }

            void UpdateThemeButton() { theme.Content = NativeLanguage.Text(dark ? "Mode clair" : "Mode sombre"); }

            /// <summary>
            /// Runs for each snapshot. The board is rendered before the sound state is checked, so
            /// the display updates even when audio is off.
            /// </summary>
            internal void Load(DisplaySnapshot snapshot, Action<DayRow> checkIn)
            {
                Title = snapshot.Room + " · CyteRel";
                Board.Load(snapshot, dark, checkIn);
                if (snapshot.Sound != soundEnabled)
                {
                    soundEnabled = snapshot.Sound;
                    UpdateSoundButton();
                    // Turning sound off also cuts an announcement that is already playing.
                    if (!soundEnabled) audio.Stop();
                }
                // The announcement runs only if sound is on, a patient is called and Add reports
                // the id as new, so each call is spoken at most once per window. Short-circuiting
                // skips Add while muted, so a call that arrives with sound off is still announced
                // if sound comes on while it is current.
                if (!soundEnabled || snapshot.Called == null || !announced.Add(snapshot.Called.Id)) return;
                audio.Play(DisplayName(snapshot.Called) + NativeLanguage.Text(", vous êtes attendu en salle."));
            }

            /// <summary>
            /// While a sound change is being saved, the switch is disabled and shows a saving
            /// caption until the caller passes false.
            /// </summary>
            internal void SetSoundPending(bool pending)
            {
                writingSound = pending;
                UpdateSoundButton();
            }

            void UpdateSoundButton()
            {
                // soundSwitch stays null when the window was built without a sound callback.
                if (soundSwitch == null) return;
                soundSwitch.Content = NativeLanguage.Text(writingSound ? "Enregistrement du son…"
                    : soundEnabled ? "Son activé" : "Son désactivé");
                soundSwitch.IsEnabled = !writingSound;
                // The tooltip and help text describe the action a click will take, which is the
                // opposite of the state named in the caption.
                string help = NativeLanguage.Text(soundEnabled
                    ? "Désactiver les annonces de cette salle" : "Activer les annonces de cette salle");
                soundSwitch.ToolTip = help;
                AutomationProperties.SetHelpText(soundSwitch, help);
            }

            /// <summary>
            /// Per-user local application data path, shared by every waiting-room window on this
            /// account.
            /// </summary>
            static string DisplayPreferenceFile()
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CyteRel", "waiting-room-appearance.txt");
            }

            static bool ReadDisplayDarkMode()
            {
                // A missing file, an unreadable file or any content other than "dark" after
                // trimming gives light mode.
                try { return File.Exists(DisplayPreferenceFile()) && File.ReadAllText(DisplayPreferenceFile()).Trim() == "dark"; }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
                catch (SecurityException) { return false; }
            }
        }

        sealed partial class QueueDisplayBoard : Grid
        {
            /// <summary>
            /// layout is the page grid with two columns and three rows: header, main area and
            /// footer, with a side column used only by the vertical sand layout.
            /// </summary>
            readonly Grid layout = new Grid();
            readonly Grid headerContent = new Grid();
            readonly Grid main = new Grid();
            readonly Grid focus = new Grid();
            readonly Border header = PanelFrame(), callPanel = PanelFrame(), consultation = PanelFrame(),
                queuePanel = PanelFrame(), footer = PanelFrame();
            readonly StackPanel identity = new StackPanel();
            readonly StackPanel headerRight = new StackPanel();
            readonly StackPanel call = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            readonly WrapPanel controls = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            readonly TextBlock clock = Label("", 32, true), connection = Label(NativeLanguage.Text("Connexion…"), 13);
            readonly TextBlock sound = Label("", 13);
            readonly TextBlock soundNotice = Label("", 13);
            readonly QueueMessageTicker message = new QueueMessageTicker();
            readonly Border messageBanner = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 7, 12, 7),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 7), Visibility = Visibility.Collapsed };
            readonly TextBlock notice = Label("", 14);
            readonly TextBlock queueCount = Label("", 22, true);
            readonly TextBlock queueTitle = Label("", 22, true);
            readonly TextBlock roomName = Label("", 28, true);
            readonly TextBlock callName = Label("", 44, true);
            readonly UniformGrid queueItems = new UniformGrid { Columns = 1, VerticalAlignment = VerticalAlignment.Top };
            readonly ScrollViewer queueScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            readonly ScrollViewer pageScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            /// <summary>
            /// Filled elsewhere with the per-appointment check-in buttons, whose Tag holds the
            /// appointment id that SetCheckingIn compares against.
            /// </summary>
            readonly List<Button> checkInButtons = new List<Button>();
            readonly DataTemplate buttonText;
            DisplaySnapshot data;
            Action<DayRow> checkIn;
            bool dark;
            bool connected;
            /// <summary>
            /// Empty when no check-in is being saved, otherwise the id of the appointment being
            /// saved.
            /// </summary>
            internal string CheckingIn { get; private set; } = "";

            internal QueueDisplayBoard()
            {
                // The merged dictionary must be in place before FindResource, which would
                // otherwise fail to find the template.
                Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/CyteRel.Native;component/WaitingRoomStyles.xaml", UriKind.Relative)
                });
                buttonText = (DataTemplate)FindResource("QueueButtonText");
                ClipToBounds = true;
                layout.UseLayoutRounding = true;
                pageScroll.Content = layout;
                Children.Add(pageScroll);
                // AddTracks only creates the tracks. ArrangeBoard sets their sizes, so they must
                // exist before its first call.
                AddTracks(layout, 2, 3);
                layout.Children.Add(header);
                layout.Children.Add(main);
                layout.Children.Add(footer);
                header.Child = headerContent;
                AddTracks(headerContent, 2, 2);
                headerContent.Children.Add(identity);
                headerContent.Children.Add(headerRight);
                identity.Children.Add(roomName);
                clock.HorizontalAlignment = HorizontalAlignment.Right;
                headerRight.Children.Add(clock);
                headerRight.Children.Add(controls);
                headerRight.Children.Add(soundNotice);
                soundNotice.HorizontalAlignment = HorizontalAlignment.Right;
                AutomationProperties.SetLiveSetting(soundNotice, AutomationLiveSetting.Polite);
                // Collapses the empty notice so that it takes no space until text is shown.
                ShowSoundNotice("");
                AddTracks(main, 2, 2);
                main.Children.Add(focus);
                main.Children.Add(queuePanel);
                focus.RowDefinitions.Add(new RowDefinition());
                focus.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                focus.Children.Add(callPanel);
                focus.Children.Add(consultation);
                callPanel.Child = call;
                // consultation sits in the auto-sized second row under the call panel, which takes
                // the remaining height.
                Grid.SetRow(consultation, 1);
                DockPanel queue = new DockPanel();
                queuePanel.Child = queue;
                DockPanel title = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                DockPanel.SetDock(title, Dock.Top);
                queue.Children.Add(title);
                DockPanel.SetDock(queueCount, Dock.Right);
                title.Children.Add(queueCount);
                NativeLanguage.Bind(queueTitle, TextBlock.TextProperty, "File d’attente");
                title.Children.Add(queueTitle);
                queueScroll.Content = queueItems;
                queue.Children.Add(queueScroll);
                StackPanel bottom = new StackPanel();
                footer.Child = bottom;
                messageBanner.Child = message;
                bottom.Children.Add(messageBanner);
                bottom.Children.Add(notice);
                AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
                AutomationProperties.SetLiveSetting(connection, AutomationLiveSetting.Polite);
                WrapPanel status = new WrapPanel();
                sound.Margin = new Thickness(0, 0, 16, 0);
                status.Children.Add(sound);
                status.Children.Add(connection);
                bottom.Children.Add(status);
                ShowNotice("");
                // The layout depends on the current size, so it is rebuilt on every resize. The
                // first call below runs before layout, when ActualWidth is 0, and uses the 1180 by
                // 760 defaults.
                SizeChanged += (a, b) => ArrangeBoard();
                ArrangeBoard();
            }

            static void AddTracks(Grid grid, int columns, int rows)
            {
                for (int i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
                for (int i = 0; i < rows; i++) grid.RowDefinitions.Add(new RowDefinition());
            }

            static GridLength Star(double factor) { return new GridLength(factor, GridUnitType.Star); }

            /// <summary>
            /// Derives every size, position and radius from width, height and template. For
            /// example, width 700 gives vertical: the page scrolls, the queue list stops scrolling
            /// on its own and the queue moves under the call.
            /// </summary>
            void ArrangeBoard()
            {
                double width = ActualWidth > 0 ? ActualWidth : 1180;
                double height = ActualHeight > 0 ? ActualHeight : 760;
                string template = data == null ? "clinical" : data.Template;
                bool vertical = width < 780;
                bool ocean = template == "ocean";
                bool sage = template == "sage";
                bool plum = template == "plum";
                // The sand template at 1150 or more wide moves the header into a 190-pixel left
                // column and collapses the top header row.
                bool sandVertical = template == "sand" && width >= 1150;
                // A narrow or side header stacks the clock and controls under the room name
                // instead of beside it.
                bool mobileHeader = sandVertical || width < 455;
                bool compact = height < 700;
                pageScroll.VerticalScrollBarVisibility = vertical ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
                queueScroll.VerticalScrollBarVisibility = vertical ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
                double margin = compact ? 12 : 18;
                // Non-sage templates get 12 extra pixels of margin at 1500 wide or more, so a
                // 1600-wide board that is not compact gets 30.
                layout.Margin = new Thickness(sage ? margin : margin + (width >= 1500 ? 12 : 0));
                layout.ColumnDefinitions[0].Width = sandVertical ? new GridLength(190) : new GridLength(0);
                layout.ColumnDefinitions[1].Width = Star(1);
                layout.RowDefinitions[0].Height = sandVertical ? new GridLength(0) : GridLength.Auto;
                layout.RowDefinitions[1].Height = Star(1);
                layout.RowDefinitions[2].Height = GridLength.Auto;
                Grid.SetRow(header, sandVertical ? 1 : 0);
                Grid.SetColumn(header, sandVertical ? 0 : 1);
                Grid.SetRow(main, 1);
                Grid.SetColumn(main, 1);
                Grid.SetRow(footer, 2);
                Grid.SetColumnSpan(footer, 2);
                header.Margin = sandVertical ? new Thickness(0, 0, margin, 0) : new Thickness(0, 0, 0, margin);
                footer.Margin = new Thickness(0, margin, 0, 0);
                headerContent.ColumnDefinitions[0].Width = Star(1);
                headerContent.ColumnDefinitions[1].Width = mobileHeader ? new GridLength(0) : GridLength.Auto;
                headerContent.RowDefinitions[0].Height = mobileHeader ? GridLength.Auto : Star(1);
                headerContent.RowDefinitions[1].Height = sandVertical ? Star(1) : mobileHeader ? GridLength.Auto : new GridLength(0);
                Grid.SetColumn(headerRight, mobileHeader ? 0 : 1);
                Grid.SetRow(headerRight, mobileHeader ? 1 : 0);
                headerRight.VerticalAlignment = sandVertical ? VerticalAlignment.Bottom : VerticalAlignment.Center;
                // Caps the right header part at 56 percent of the width, so 1000 wide gives 560.
                headerRight.MaxWidth = mobileHeader ? double.PositiveInfinity : width * .56;
                clock.HorizontalAlignment = vertical ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                // The font grows with width up to a cap: 900 wide gives 25, and from 1620 up it
                // stays 45.
                clock.FontSize = compact ? 24 : Math.Min(45, width / 36);
                roomName.FontSize = compact ? 24 : Math.Min(36, width / 39);
                // Stacked means the call above the queue in one column. This happens when
                // vertical, or for ocean once the board is at least 640 high.
                bool stackStudio = vertical || ocean && height >= 640;
                // Column 0 holds the call panel in the usual layout but the queue in the split
                // layout, so for sage its 1.5 factor goes to the queue.
                main.ColumnDefinitions[0].Width = Star(stackStudio ? 1 : sage ? 1.5 : plum ? 1.2 : 1.05);
                main.ColumnDefinitions[1].Width = stackStudio ? new GridLength(0) : Star(1);
                main.RowDefinitions[0].Height = vertical ? GridLength.Auto : Star(stackStudio ? 1.05 : 1);
                main.RowDefinitions[1].Height = stackStudio ? Star(1) : new GridLength(0);
                // Sage and plum, when not stacked, swap the sides: the queue goes left and the
                // call goes right.
                bool split = !stackStudio && (sage || plum);
                Grid.SetColumn(focus, split ? 1 : 0);
                Grid.SetColumn(queuePanel, stackStudio || split ? 0 : 1);
                Grid.SetRow(queuePanel, stackStudio ? 1 : 0);
                focus.RowDefinitions[0].Height = vertical ? GridLength.Auto : Star(1);
                callPanel.MinHeight = vertical ? 120 : 0;
                focus.Margin = stackStudio ? new Thickness(0, 0, 0, margin)
                    : split ? new Thickness(margin, 0, 0, 0) : new Thickness(0, 0, margin, 0);
                consultation.Margin = new Thickness(0, compact ? 6 : 10, 0, 0);
                callPanel.Padding = new Thickness(compact || stackStudio ? 14 : 26);
                consultation.Padding = new Thickness(compact ? 9 : 14);
                header.Padding = new Thickness(compact ? 10 : 16);
                footer.Padding = new Thickness(compact ? 8 : 12);
                queuePanel.Padding = new Thickness(compact ? 12 : 20);
                // Sand, when not compact, gets large top corners; plum gets one large lower-left
                // corner; other templates get uniform corners.
                callPanel.CornerRadius = template == "sand" && !compact ? new CornerRadius(48, 48, RoomGap, RoomGap)
                    : plum ? new CornerRadius(RoomGap, RoomGap, 48, RoomGap) : new CornerRadius(sage ? 2 : 18);
                header.CornerRadius = new CornerRadius(sage ? 2 : 16);
                queuePanel.CornerRadius = header.CornerRadius;
                // Ocean spreads queue items over 3 columns at 1250 wide or more, 2 at 900 or more,
                // otherwise 1.
                queueItems.Columns = ocean && width >= 1250 ? 3 : ocean && width >= 900 ? 2 : 1;
                // Uncapped sizes scale with width: 1300 gives 50, and from 1664 up it stays 64.
                callName.FontSize = compact || vertical ? 28 : Math.Min(64, width / 26);
                callName.FontFamily = template == "sand" ? new System.Windows.Media.FontFamily("Georgia") : new System.Windows.Media.FontFamily("Segoe UI");
                callName.TextAlignment = ocean || sandVertical ? TextAlignment.Center : TextAlignment.Left;
            }

            /// <summary>
            /// Buttons are added to the header's right-aligned wrap panel in call order and
            /// returned so that the caller can change their caption or state later.
            /// </summary>
            internal Button AddControl(string caption, Action action)
            {
                Button button = ActionButton(caption, action);
                button.Margin = new Thickness(5, 2, 0, 0);
                controls.Children.Add(button);
                return button;
            }

            /// <summary>
            /// Hides the footer sound label because the header switch already shows the sound
            /// state.
            /// </summary>
            internal void ShowSoundInHeader() { sound.Visibility = Visibility.Collapsed; }

            internal void ShowSoundNotice(string text)
            {
                soundNotice.Text = text;
                soundNotice.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
            }

            internal void Load(DisplaySnapshot snapshot, bool useDark, Action<DayRow> onCheckIn)
            {
                // A call counts as new when the snapshot names a patient and there was no earlier
                // snapshot, no earlier call, or a different id.
                bool newCall = snapshot.Called != null && (data == null || data.Called == null
                    || data.Called.Id != snapshot.Called.Id);
                // The snapshot, theme and callback are stored first, then Render runs. RevealCall
                // follows so the scroll to the top happens after the content is rebuilt.
                data = snapshot;
                dark = useDark;
                checkIn = onCheckIn;
                Render();
                if (newCall) RevealCall();
            }

            internal void RevealCall() { pageScroll.ScrollToTop(); }

            internal void SetDarkMode(bool value)
            {
                dark = value;
                // Before the first snapshot, only the flag is stored and the next Load renders
                // with it.
                if (data != null) Render();
            }

            internal void SetConnection(bool value)
            {
                connected = value;
                connection.Text = value ? NativeLanguage.Text("● Synchronisé") : NativeLanguage.Text("○ Connexion interrompue");
            }

            internal void ShowNotice(string value)
            {
                notice.Text = value;
                notice.Visibility = value == "" ? Visibility.Collapsed : Visibility.Visible;
            }

            /// <summary>
            /// Passing an empty id enables every check-in button. Any other id disables all of them
            /// and gives the matching button the saving caption, so only one check-in can be in
            /// progress at a time.
            /// </summary>
            internal void SetCheckingIn(string appointmentId)
            {
                CheckingIn = appointmentId;
                foreach (Button item in checkInButtons)
                {
                    item.IsEnabled = appointmentId == "";
                    item.Content = object.Equals(item.Tag, appointmentId) ? NativeLanguage.Text("Enregistrement…") : NativeLanguage.Text("Je suis arrivé");
                }
            }

            internal void UpdateClock()
            {
                // The clock stays blank until a snapshot supplies the room's time zone.
                if (data == null) return;
                // Converts the current UTC time to the snapshot's zone and shows 24-hour time, for
                // example 14:05.
                clock.Text = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, data.Zone)
                    .ToString("HH:mm", NativeLanguage.Culture);
            }
        }
    }
}
