/*
 * Runs a bundled Python script as a child process and exchanges one JSON object per line with it.
 * Send writes commands to its standard input, while ReadEvents turns each output line into a type
 * and value for the handler. The constructor starts the reader, which runs until output ends or
 * Dispose sets the shared disposed flag. If output stops before Dispose, the handler receives an
 * "error" event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Threading;

namespace CyteRel.Native
{
    internal sealed class TeleconsultationMedia : IDisposable
    {
        private readonly Process process;
        private readonly Dispatcher dispatcher;
        private readonly Action<string, object> receive;
        /// <summary>
        /// The 9 MiB limit (9,437,184 characters) matches the per-line bound in ReadEvents.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 9 * 1024 * 1024 };
        private bool disposed;

        internal TeleconsultationMedia(Dispatcher ui, Action<string, object> handler)
        {
            receive = handler;
            dispatcher = ui;
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "media");
            string python = Path.Combine(folder, "python.exe");
            if (!File.Exists(python)) throw new InvalidOperationException(NativeLanguage.Text("Le composant vidéo manque dans cette installation de CyteRel."));
            process = new Process { StartInfo = new ProcessStartInfo(python, "-B -u consultation.py") { WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 } };
            process.Start();
            // Reads stderr asynchronously so its pipe keeps draining.
            process.BeginErrorReadLine();
            ReadEvents();
        }

        /// <summary>
        /// Any exception, such as a malformed line, ends the loop and falls through to the error
        /// report.
        /// </summary>
        private async void ReadEvents()
        {
            try
            {
                string line;
                while (!disposed && (line = await process.StandardOutput.ReadLineAsync()) != null)
                {
                    // Lines over the limit are skipped unparsed, and lines that arrive after
                    // disposal are dropped.
                    if (disposed || line.Length > 9 * 1024 * 1024) continue;
                    DayRow row = new DayRow(json.DeserializeObject(line));
                    receive(row.Text("type"), row.Get("value"));
                    // The next line is read only after queued dispatcher work at higher priority
                    // than Background has run.
                    await dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Background);
                }
            }
            catch (Exception) {}
            if (!disposed) receive("error", NativeLanguage.Text("Le service audio et vidéo s’est arrêté. Vous pouvez rejoindre la salle à nouveau."));
        }

        internal void Send(object command)
        {
            if (disposed || process.HasExited) throw new InvalidOperationException(NativeLanguage.Text("La connexion vidéo est fermée."));
            StringBuilder escaped = new StringBuilder();
            string encoded = json.Serialize(command);
            foreach (char item in encoded)
                if (item > 127) escaped.Append("\\u" + ((int)item).ToString("x4"));
                else escaped.Append(item);
            process.StandardInput.WriteLine(escaped.ToString());
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { process.StandardInput.Close(); } catch (IOException) { }
            Task.Run(delegate
            {
                // Kills the process if it is still running after 3000 ms. The finally block
                // disposes it in either case.
                try { if (!process.WaitForExit(3000)) process.Kill(); } catch (InvalidOperationException) { }
                finally { process.Dispose(); }
            });
        }
    }
}
