/*
 * Embeds a WebView2 browser in a WPF Grid to show pages from a local service's web origin, and
 * keeps every navigation and request inside that origin. OpenAsync creates the browser environment
 * and control once through InitializeAsync, sets an access cookie, and navigates to the module's
 * address. Navigation handlers track the newest navigation and retry gateway errors for day-module
 * entries. They then raise LoadedPage or Failed. A shared `navigation` counter makes slower opens
 * stop when a newer open, CancelOpening or Dispose has happened. Popups open in owned windows kept
 * in `documents`, and browser crashes or Dispose tear everything down; sign-in pages, a logout or
 * a 401 from /api/me raise Expired on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CyteRel.Native
{
    internal sealed class NativeWebWorkspace : IDisposable
    {
        private readonly Grid host;
        private readonly LocalService service;
        /// <summary>
        /// A fresh GUID for each instance, so each workspace uses its own profile name inside the
        /// shared profile folder.
        /// </summary>
        private readonly string profileName = "Workspace-" + Guid.NewGuid().ToString("N");
        private readonly List<Window> documents = new List<Window>();
        /// <summary>
        /// Static, so the loader folder is set only once per process, whatever the number of
        /// workspaces.
        /// </summary>
        private static bool loaderConfigured;
        private CoreWebView2Environment environment;
        private WebView2 view;
        /// <summary>
        /// The shared setup task; it is reset to null after a failure or a process crash so the
        /// next OpenAsync builds a new view.
        /// </summary>
        private Task initialization;
        private bool disposed;
        /// <summary>
        /// Whether the access cookie was set in the current view; a process crash clears it so a
        /// rebuilt view gets the cookie again.
        /// </summary>
        private bool authenticated;
        /// <summary>
        /// Generation counter: each open takes a new value, and CancelOpening or Dispose bump it so
        /// pending opens see a mismatch after their awaits and return.
        /// </summary>
        private int navigation;
        /// <summary>
        /// A day-module address waiting for its NavigationStarting; TrackNavigation consumes it on
        /// the next non-redirect start.
        /// </summary>
        private string entryToLoad;
        /// <summary>
        /// NavigationId of the navigation started for entryToLoad, or null; only this navigation is
        /// retried on gateway errors.
        /// </summary>
        private ulong? openingEntry;
        /// <summary>
        /// Id of the latest navigation start; completion events for any other id are ignored.
        /// </summary>
        private ulong lastNavigation;
        private int entryRetries;

        public event Action Expired;
        public event Action LoadedPage;
        public event Action<string> Failed;

        public NativeWebWorkspace(Grid host, LocalService service)
        {
            this.host = host;
            this.service = service;
        }

        internal void CancelOpening()
        {
            // Only invalidates opens still awaiting; a navigation already handed to the browser
            // keeps going.
            navigation++;
        }

        internal void LeavePage()
        {
            CancelOpening();
            if (view != null && view.CoreWebView2 != null)
                view.CoreWebView2.Navigate("about:blank");
        }

        internal async Task OpenAsync(WebModule page, string token, bool reload)
        {
            if (string.IsNullOrEmpty(page.Path))
                throw new InvalidOperationException("Cette rubrique s’ouvre dans l’application Windows.");

            // Each await below is followed by a check against this generation, so an older open
            // never navigates over a newer one.
            int open = ++navigation;
            await service.PrepareWebAsync();
            if (disposed || open != navigation)
                return;

            if (initialization == null)
                initialization = InitializeAsync();
            try
            {
                await initialization;
            }
            catch
            {
                if (!disposed)
                {
                    // Drops the failed task and any half-built view so a later open retries from
                    // scratch; when disposed, Dispose has already removed the view.
                    initialization = null;
                    RemoveView();
                }
                throw;
            }
            if (disposed || open != navigation)
                return;

            CoreWebView2 main = view.CoreWebView2;
            if (!authenticated)
            {
                // Set once per view, for the origin host and path "/"; HttpOnly hides it from page
                // scripts and Strict keeps it off cross-site requests.
                CoreWebView2Cookie cookie = main.CookieManager.CreateCookie("access_token", token, service.WebOrigin.Host, "/");
                cookie.IsHttpOnly = true;
                cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict;
                main.CookieManager.AddOrUpdateCookie(cookie);
                authenticated = true;
            }

            // E.g. language code "fr" and path "/agenda" give "<origin>/fr/agenda".
            string address = new Uri(service.WebOrigin, "/" + NativeLanguage.Code + page.Path).AbsoluteUri;
            // Day modules navigate even on reload, which arms retries: entryToLoad lets
            // TrackNavigation tag this start, with two retries allowed.
            if (page.IsDayModule && (main.Source != address || reload))
            {
                entryToLoad = address;
                entryRetries = 2;
                main.Navigate(address);
            }
            else if (main.Source != address) main.Navigate(address);
            else if (reload) main.Reload();
            else if (LoadedPage != null) LoadedPage();
            view.Focus();
        }

        private async Task InitializeAsync()
        {
            // LOCALAPPDATA from the environment comes first, and the known folder is the fallback.
            string localApplicationData = Environment.GetEnvironmentVariable("LOCALAPPDATA") ??
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // One profile folder for each API port, so services on different ports do not share
            // browser data.
            string profileFolder = Path.Combine(localApplicationData, "CyteRel", "WebView2", service.ApiEndpoint.Port.ToString());
            if (!loaderConfigured)
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(AppDomain.CurrentDomain.BaseDirectory);
                loaderConfigured = true;
            }

            try
            {
                // A null browser folder uses the installed runtime; a missing runtime becomes a
                // user-facing InvalidOperationException.
                environment = await CoreWebView2Environment.CreateAsync(null, profileFolder);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                throw new InvalidOperationException("Installez Microsoft Edge WebView2 Runtime pour afficher les pages du cabinet.");
            }
            // Dispose may run during the await; no control is created then.
            if (disposed)
                return;
            view = new WebView2();
            AutomationProperties.SetAutomationId(view, "CabinetWebView");
            host.Children.Add(view);
            await InitializeControl(view);
            if (disposed)
                return;

            CoreWebView2 main = view.CoreWebView2;
            main.NavigationStarting += TrackNavigation;
            main.NavigationCompleted += async (sender, e) =>
            {
                // Skips stale completions and cancelled ones, such as starts cancelled by
                // OnNavigationStarting.
                if (disposed || lastNavigation != e.NavigationId || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                    return;
                // Only the tagged entry navigation is retried, and only on 502, 503 or 504.
                if (openingEntry == e.NavigationId && entryRetries > 0 &&
                    (e.HttpStatusCode == 502 || e.HttpStatusCode == 503 || e.HttpStatusCode == 504))
                {
                    int snapshot = navigation;
                    string retryAddress = main.Source;
                    ulong first = e.NavigationId;
                    entryRetries--;
                    // The first retry waits 1 second (2 - 1) and the second waits 2 seconds (2 -
                    // 0).
                    await Task.Delay(TimeSpan.FromSeconds(2 - entryRetries));
                    // After the delay, retries only if no newer open or navigation happened and
                    // the view was not replaced.
                    if (!disposed && snapshot == navigation && first == lastNavigation &&
                        view != null && view.CoreWebView2 == main)
                    {
                        // Re-arms the tag so the retry's start becomes openingEntry too, letting
                        // the remaining retry apply.
                        entryToLoad = retryAddress;
                        main.Navigate(retryAddress);
                    }
                }
                else if (!e.IsSuccess || e.HttpStatusCode >= 400)
                {
                    // Also reached by gateway errors once the retries are used up.
                    ReportError("Cette page du cabinet est indisponible. Réessayez.");
                }
                else if (LoadedPage != null)
                {
                    LoadedPage();
                }
            };
            view.CoreWebView2.ProcessFailed += OnProcessFailed;
        }

        private async Task InitializeControl(WebView2 control)
        {
            // The main view and popups share these options: the same profile name, in private
            // mode.
            CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
            options.ProfileName = profileName;
            options.IsInPrivateModeEnabled = true;
            await control.EnsureCoreWebView2Async(environment, options);
            if (disposed)
                return;

            CoreWebView2 browser = control.CoreWebView2;
            // Turns off host objects, web messages, dev tools, autofill and password saving.
            browser.Settings.AreHostObjectsAllowed = false;
            browser.Settings.IsWebMessageEnabled = false;
            browser.Settings.AreDevToolsEnabled = false;
            browser.Settings.IsGeneralAutofillEnabled = false;
            browser.Settings.IsPasswordAutosaveEnabled = false;
            browser.NavigationStarting += OnNavigationStarting;
            // Sends every request of every kind through OnWebResourceRequested.
            browser.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            browser.WebResourceRequested += OnWebResourceRequested;
            browser.WebResourceResponseReceived += OnWebResourceResponseReceived;
            browser.LaunchingExternalUriScheme += delegate(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
            {
                // Every external URI scheme launch is refused.
                e.Cancel = true;
            };
            browser.NewWindowRequested += OpenDocument;
        }

        private bool Trusted(string address)
        {
            if (string.IsNullOrEmpty(address))
                return false;
            if (address.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
                address = address.Substring(5);
            Uri uri;
            // Only plain http, with the exact host and port of WebOrigin and no user info.
            return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttp &&
                uri.Host == service.WebOrigin.Host && uri.Port == service.WebOrigin.Port && uri.UserInfo.Length == 0;
        }

        private static bool IsSignIn(string path)
        {
            // E.g. "/fr/signin" splits to ["fr","signin"] and gives true: the segment after the
            // language prefix is tested.
            string[] segments = path.Trim('/').Split('/');
            return segments.Length >= 2 && (segments[1] == "signin" || segments[1] == "signup");
        }

        private void TrackNavigation(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Redirects update the latest id but keep openingEntry, so a redirected entry
            // navigation can still be retried.
            lastNavigation = e.NavigationId;
            if (!e.IsRedirected)
            {
                // The tag is cleared on every fresh start, so only the very next navigation can
                // match the armed address.
                openingEntry = e.Uri == entryToLoad ? e.NavigationId : null;
                entryToLoad = null;
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri == "about:blank")
                return;
            if (!Trusted(e.Uri))
            {
                e.Cancel = true;
                return;
            }
            Uri uri;
            // Sign-in and sign-up pages are never shown; reaching one means the session is over.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && IsSignIn(uri.AbsolutePath))
            {
                e.Cancel = true;
                EndLogin();
            }
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            if (disposed)
                return;
            // Only exits of the browser or render process are handled.
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited &&
                e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited)
                return;

            // On the UI thread, it drops popups, the view, the setup task and the cookie flag so
            // the next open rebuilds everything.
            host.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (disposed)
                    return;
                CloseDocuments();
                RemoveView();
                initialization = null;
                authenticated = false;
                ReportError("L’affichage de la page a été interrompu. Vous pouvez la rouvrir.");
            }));
        }

        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            string address = e.Request.Uri;
            // Trusted addresses, blank and srcdoc frames and data URLs pass.
            if (Trusted(address) || address == "about:blank" || address == "about:srcdoc" ||
                address.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return;
            if (address.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) &&
                Trusted("http" + address.Substring(2)))
                return;
            // Everything else gets a synthetic 403 with an empty body.
            e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
        }

        private void OnWebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            if (disposed || !Trusted(e.Request.Uri))
                return;
            Uri uri;
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri))
                return;
            // A successful logout POST or a 401 from /api/me ends the session.
            if ((uri.AbsolutePath == "/api/session/logout" && e.Request.Method == "POST" &&
                e.Response.StatusCode < 400) || (uri.AbsolutePath == "/api/me" && e.Response.StatusCode == 401))
                EndLogin();
        }

        private void EndLogin()
        {
            // Deferred to the dispatcher, with the disposed check made when it runs.
            host.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (!disposed && Expired != null)
                    Expired();
            }));
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "External document windows must be closed by orderly shutdown after creation starts.")]
        private async void OpenDocument(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Set even for rejected requests, so WebView2 never opens its own window.
            e.Handled = true;
            if (disposed || (!Trusted(e.Uri) && e.Uri != "about:blank"))
                return;

            // Holds the request open until Complete in finally, including on every early return.
            CoreWebView2Deferral completion = e.GetDeferral();
            WebView2 browser = new WebView2();
            Window window = new Window
            {
                Title = "CyteRel",
                Width = 1000,
                Height = 740,
                Owner = Window.GetWindow(host),
                Content = browser
            };
            // Listed before setup so CloseDocuments can close it while it initializes.
            documents.Add(window);
            EventHandler<object> closeHandler = null;
            window.Closed += delegate
            {
                // Closing, from any source, unlists the window and frees its browser.
                documents.Remove(window);
                browser.Dispose();
            };
            try
            {
                window.Show();
                await InitializeControl(browser);
                // The window was closed or the workspace disposed during setup, so no popup is
                // attached.
                if (disposed || !documents.Contains(window))
                    return;
                // A page's window.close() closes the host window.
                closeHandler = delegate { window.Close(); };
                browser.CoreWebView2.WindowCloseRequested += closeHandler;
                // Gives the popup's content to this browser.
                e.NewWindow = browser.CoreWebView2;
            }
            catch (Exception)
            {
                if (documents.Contains(window))
                    window.Close();
                if (!disposed)
                    ReportError("Impossible d’ouvrir le document dans CyteRel.");
            }
            finally
            {
                completion.Complete();
            }
        }

        private void ReportError(string message)
        {
            if (Failed != null)
                Failed(message);
        }

        internal async Task<bool> ConfirmEndAsync()
        {
            if (disposed || view == null || view.CoreWebView2 == null)
                return true;
            try
            {
                // Sends a cancelable beforeunload; dispatchEvent returns false when a handler
                // cancels it, so "true" means the page objects.
                string leaving = await view.CoreWebView2.ExecuteScriptAsync("!window.dispatchEvent(new Event('beforeunload', { cancelable: true }))");
                // The user is asked only when the page objects, and the dialog defaults to No.
                return leaving != "true" || disposed || MessageBox.Show(Window.GetWindow(host), "Quitter sans enregistrer les modifications de la page ?",
                    "CyteRel", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
            }
            catch (InvalidOperationException) { return true; }
            catch (System.Runtime.InteropServices.COMException) { return true; }
        }

        private void CloseDocuments()
        {
            // Copied first because each Closed handler removes its window from the list.
            foreach (Window document in documents.ToArray())
                document.Close();
        }

        private void RemoveView()
        {
            if (view == null)
                return;
            host.Children.Remove(view);
            view.Dispose();
            // Null lets later checks see there is no view.
            view = null;
        }

        public void Dispose()
        {
            // Set first so pending callbacks and awaits stop, and the counter bump ends opens in
            // progress.
            disposed = true;
            navigation++;
            CloseDocuments();
            if (view != null && view.CoreWebView2 != null)
            {
                // Best effort: the control may already have failed.
                try { view.CoreWebView2.CookieManager.DeleteAllCookies(); }
                catch (InvalidOperationException) { }
                catch (System.Runtime.InteropServices.COMException) { }
            }
            RemoveView();
        }
    }
}
