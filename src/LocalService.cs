/*
 * Starts a bundled helper executable as a child process and talks to it over two channels: JSON
 * lines read from its standard output, and JSON lines written to a per-launch named pipe that only
 * the current Windows user may open. Start launches the process, begins the read loop, and waits
 * until the pipe connects or the child reports ready. The read loop passes each message to an
 * event or completes the pending wait for account creation, connection settings or web
 * preparation, matching by request id where one is sent. When output ends or the loop fails, it
 * disposes the pipe and process and faults every pending wait with one user-facing reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Pipes;
using System.Web.Script.Serialization;

namespace CyteRel.Native
{
    internal sealed class LocalService
    {
        /// <summary>
        /// User-facing text used as the failure reason when the process cannot start and whenever
        /// the read loop ends without a more specific reason.
        /// </summary>
        internal const string ReopenHelp =
            "Fermez CyteRel, puis ouvrez-le à nouveau. Si le problème persiste, contactez l’assistance.";

        /// <summary>
        /// Carries user-facing text; Start throws it, and the read loop uses it to fault every
        /// pending wait.
        /// </summary>
        internal sealed class OpeningException : InvalidOperationException
        {
            internal OpeningException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Set only once a ready message reports exactly expectedApi; null until then.
        /// </summary>
        public Uri ApiEndpoint { get; private set; }
        /// <summary>
        /// Stays null unless the ready message carries a webOrigin that passes validation, and
        /// PrepareWebAsync refuses to run while it is null.
        /// </summary>
        public Uri WebOrigin { get; private set; }
        public event Action<int> Progress;
        public event Action<string> Failed;
        public event Action WebStopped;
        /// <summary>
        /// Arguments are the device, online and message fields of a licenseRequired message, in
        /// that order.
        /// </summary>
        public event Action<string,bool,string> LicenseRequired;
        public event Action LicenseAccepted;

        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Completes with the firstRun flag of the ready message, or faults when the read loop ends
        /// first; Start returns its result.
        /// </summary>
        readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
        /// <summary>
        /// Lets one write run at a time, so the bytes of two messages never interleave on the pipe.
        /// </summary>
        readonly SemaphoreSlim pipeWrites = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only while CreateAccountAsync waits; account replies carry no id, so they complete
        /// whichever creation is pending.
        /// </summary>
        TaskCompletionSource<bool> creating;
        TaskCompletionSource<bool> opening;
        string webRequest;
        string preparedId;
        /// <summary>
        /// Pending connection-settings reply, paired with deliveryRequest as its id; only one may
        /// be pending at a time.
        /// </summary>
        TaskCompletionSource<DayRow> delivery;
        string deliveryRequest;
        Process host;
        NamedPipeServerStream control;
        /// <summary>
        /// Set by Stop; WriteAsync then refuses to send, and the read loop's exit does not raise
        /// Failed.
        /// </summary>
        bool stopping;
        /// <summary>
        /// A ready message that arrives before licenseAccepted ends the read loop with a licensing
        /// reason.
        /// </summary>
        bool licensed;
        /// <summary>
        /// The ready message must report this address; Start replaces it with a different port in
        /// smoke or dev mode.
        /// </summary>
        string expectedApi = "http://127.0.0.1:38471/";

        /// <summary>
        /// Returns the firstRun flag from the ready message; throws OpeningException if the
        /// executable is missing or fails to start, and rethrows whatever faults ready.
        /// </summary>
        public async Task<bool> Start()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                @"runtime\CyteRel Desktop.exe");
            var arguments = "--native-service";
            var args = Environment.GetCommandLineArgs();
            var development = Array.IndexOf(args, "--native-dev") >= 0;
            // Smoke mode is checked first, so it wins when both flags are passed.
            if (Array.IndexOf(args, "--native-smoke") >= 0)
            {
                arguments += " --native-smoke";
                expectedApi = "http://127.0.0.1:38477/";
            }
            else if (development)
            {
                arguments += " --native-dev";
                expectedApi = "http://127.0.0.1:38475/";
            }
            if (!File.Exists(path))
                throw new OpeningException(
                    "CyteRel est incomplet sur cet ordinateur. Demandez à la personne qui gère le cabinet de réinstaller l’application.");
            // A fresh random pipe name per launch, formatted as 32 hex digits with no dashes.
            var channel = Guid.NewGuid().ToString("N");
            var security = new PipeSecurity();
            // Drops inherited rules, so the single rule added next is the only access granted.
            security.SetAccessRuleProtection(true, false);
            using (var current = WindowsIdentity.GetCurrent())
                security.AddAccessRule(new PipeAccessRule(
                    current.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            // A limit of one instance means only one client can connect to this pipe.
            control = new NamedPipeServerStream(
                "CyteRel.Native." + channel, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
            arguments += " --native-control=" + channel;
            var startInfo = new ProcessStartInfo(path, arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            try
            {
                host = Process.Start(startInfo);
                if (host == null) throw new OpeningException(ReopenHelp);
                // Started before the wait, so license prompts and progress are handled while the
                // connection is still pending; it runs on its own after its first await.
                ReadMessages();
                var connection = control.WaitForConnectionAsync();
                // Racing against ready lets Start finish when the child fails before connecting;
                // if the connection wins, awaiting it surfaces connection errors before the wait
                // for ready.
                var first = await Task.WhenAny(connection, ready.Task);
                if (first == connection)
                    await connection;
                return await ready.Task;
            }
            catch { control.Dispose(); throw; }
        }

        /// <summary>
        /// Loops until output ends, an error message arrives, ready arrives unlicensed, or a parse,
        /// cast or validation failure throws; every exit runs the finally block, which reports
        /// reason.
        /// </summary>
        async void ReadMessages()
        {
            var reason = ReopenHelp;
            try
            {
                string line;
                while ((line = await host.StandardOutput.ReadLineAsync()) != null)
                {
                    // Lines that do not start with a brace are other output from the child and are
                    // skipped.
                    if (!line.StartsWith("{", StringComparison.Ordinal))
                        continue;
                    var message = json.Deserialize<Dictionary<string, object>>(line);
                    if (message == null || !message.TryGetValue("type", out var type))
                        continue;
                    switch (type as string)
                    {
                        case "licenseRequired":
                            LicenseRequired?.Invoke((string)message["device"],
                                (bool)message["online"], (string)message["message"]);
                            break;
                        case "licenseAccepted":
                            licensed = true;
                            LicenseAccepted?.Invoke();
                            break;
                        case "progress":
                            Progress?.Invoke(Convert.ToInt32(message["step"]));
                            break;
                        case "ready":
                            if (!licensed)
                            {
                                reason = "Le service de licence est indisponible. Réinstallez la version complète de CyteRel.";
                                return;
                            }
                            if (Convert.ToString(message["api"]).TrimEnd('/') + "/" != expectedApi)
                                throw new InvalidDataException();
                            ApiEndpoint = new Uri(expectedApi);
                            if (message.TryGetValue("webOrigin", out var origin))
                            {
                                Uri parsed;
                                if (!Uri.TryCreate(Convert.ToString(origin), UriKind.Absolute, out parsed) ||
                                    parsed.Scheme != "http" || parsed.Host != "localhost" ||
                                    parsed.Port < 1024 || parsed.AbsolutePath != "/" ||
                                    parsed.UserInfo.Length != 0 || parsed.Query.Length != 0 ||
                                    parsed.Fragment.Length != 0)
                                    throw new InvalidDataException();
                                WebOrigin = parsed;
                            }
                            // A missing firstRun key throws here and ends the loop instead of
                            // completing ready.
                            ready.TrySetResult((bool)message["firstRun"]);
                            break;
                        case "deliverySettings":
                        case "deliveryError":
                            // Replies whose id differs from the current request are dropped, so a
                            // late reply to a timed-out request cannot complete a newer one.
                            if (delivery != null &&
                                Convert.ToString(message["id"]) == deliveryRequest)
                            {
                                if ((string)type == "deliveryError")
                                    delivery.TrySetException(
                                        new InvalidOperationException((string)message["message"]));
                                else
                                    delivery.TrySetResult(new DayRow(message["settings"]));
                            }
                            break;
                        case "accountCreated":
                            if (creating != null) creating.TrySetResult(true);
                            break;
                        case "accountError":
                            if (creating != null)
                                creating.TrySetException(new InvalidOperationException(
                                    "Le compte n’a pas pu être créé. Vérifiez l’identifiant ou l’e-mail et le mot de passe."));
                            break;
                        case "webReady":
                        case "webError":
                            object requestObject;
                            if (!message.TryGetValue("id", out requestObject)) break;
                            var request = requestObject as string;
                            if (opening != null && webRequest == request)
                            {
                                if (type as string == "webReady")
                                {
                                    preparedId = webRequest;
                                    opening.TrySetResult(true);
                                }
                                else
                                    opening.TrySetException(new InvalidOperationException(
                                        "Impossible de démarrer les pages du cabinet. Réessayez."));
                            }
                            else if (type as string == "webError" && preparedId == request)
                                WebStopped?.Invoke();
                            break;
                        case "error":
                            object messageObject;
                            // Only this exact text gets its own reason; any other error keeps the
                            // current reason.
                            if (message.TryGetValue("message", out messageObject) &&
                                messageObject as string ==
                                "CyteRel est déjà ouvert. Fermez l’autre instance pour continuer.")
                                reason = "CyteRel est déjà ouvert. Retrouvez la fenêtre du cabinet dans la barre des tâches.";
                            return;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                control.Dispose();
                host.Dispose();
                // One exception faults every pending wait; TrySetException leaves waits that
                // already completed unchanged.
                var error = new OpeningException(reason);
                ready.TrySetException(error);
                if (creating != null) creating.TrySetException(error);
                if (delivery != null) delivery.TrySetException(error);
                if (opening != null) opening.TrySetException(error);
                webRequest = null;
                // Failed is raised only when the exit was not requested through Stop.
                if (!stopping) Failed?.Invoke(reason);
            }
        }

        /// <summary>
        /// Only sends the request; the task completes once the message is flushed, and the outcome
        /// arrives later through the read loop, such as a licenseAccepted message.
        /// </summary>
        internal Task ActivateLicense(string mode, string email, string secret, string code)
        {
            return WriteAsync(new {
                type = "activateLicense", mode, email, secret, code
            });
        }

        public async Task CreateAccountAsync(string identifier, string password)
        {
            // Assigned before the write so that a reply arriving at once finds it.
            creating = new TaskCompletionSource<bool>();
            try
            {
                await WriteAsync(new {
                    type = "createAccount", identifier, password
                });
                await creating.Task;
            }
            finally { creating = null; }
        }

        async Task WriteAsync(object message)
        {
            await pipeWrites.WaitAsync();
            try
            {
                if (stopping || control == null || !control.IsConnected)
                    throw new InvalidOperationException("Le service local est arrêté.");
                // One JSON object per line, ending in a newline, the same framing used for
                // incoming messages.
                var payload = Encoding.UTF8.GetBytes(json.Serialize(message) + "\n");
                try
                {
                    await control.WriteAsync(payload, 0, payload.Length);
                    await control.FlushAsync();
                }
                finally { Array.Clear(payload, 0, payload.Length); }
            }
            finally { pipeWrites.Release(); }
        }

        /// <summary>
        /// Sends token, plus values only when they are non-null, and waits up to 12 seconds for the
        /// reply matching a fresh id; the result is built from its settings field.
        /// </summary>
        internal async Task<DayRow> ConnectionSettingsAsync(string token, object values = null)
        {
            if (delivery != null)
                throw new InvalidOperationException("Une demande est en cours.");
            delivery = new TaskCompletionSource<DayRow>();
            deliveryRequest = Guid.NewGuid().ToString("N");
            try
            {
                if (values == null)
                    await WriteAsync(new {
                        type = "connectionSettings",
                        id = deliveryRequest,
                        token
                    });
                else
                    await WriteAsync(new {
                        type = "connectionSettings",
                        id = deliveryRequest,
                        token,
                        values
                    });
                var completed = await Task.WhenAny(delivery.Task,
                    Task.Delay(TimeSpan.FromSeconds(12)));
                // After a timeout the finally block clears the request, so a late reply is
                // dropped.
                if (completed != delivery.Task)
                    throw new InvalidOperationException(
                        "Le service local met trop de temps à répondre.");
                return await delivery.Task;
            }
            finally
            {
                delivery = null;
                deliveryRequest = null;
            }
        }

        internal async Task PrepareWebAsync()
        {
            if (WebOrigin == null)
                throw new InvalidOperationException("Cette installation ne contient pas les pages du cabinet.");
            // A second caller awaits the pending preparation instead of sending another request.
            if (opening != null)
            {
                await opening.Task;
                return;
            }
            opening = new TaskCompletionSource<bool>();
            webRequest = Guid.NewGuid().ToString("N");
            try
            {
                await WriteAsync(new { type = "prepareWeb", id = webRequest });
                var completed = await Task.WhenAny(opening.Task,
                    Task.Delay(TimeSpan.FromSeconds(120)));
                // The timeout faults opening itself, so callers sharing that task all see the same
                // timeout error.
                if (completed != opening.Task)
                    opening.TrySetException(new InvalidOperationException(
                        "Le démarrage a pris trop de temps. Réessayez."));
                await opening.Task;
            }
            finally
            {
                // Cleared so the next call sends a new request; preparedId keeps the last success
                // for WebStopped.
                opening = null;
                webRequest = null;
            }
        }

        /// <summary>
        /// Sets stopping before disposing the pipe, so writes are refused and the read loop's
        /// eventual exit does not raise Failed; the child process is not touched here.
        /// </summary>
        public void Stop()
        {
            stopping = true;
            if (control != null) control.Dispose();
        }
    }
}
