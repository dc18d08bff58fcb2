/*
 * Client for a service on the loopback address. It sends JSON or multipart requests over HTTP,
 * parses the replies into dictionaries and arrays, and turns failures into exceptions with French
 * messages passed through NativeLanguage.Text. A bearer token lives in one field: LoginAsync or a
 * passkey login sets it, ActiveSession reads it, and logout, Dispose or a 401 on that same token
 * clears it, so sign-in must come first for any authenticated call. Most JSON calls go through the
 * private RequestAsync, which maps status codes and server error codes to messages. File transfers
 * go through SendRecordFileAsync, which streams the body. Dashboard reads share a two-slot
 * semaphore, and assistant calls use a second client with a longer timeout.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CyteRel.Native
{
    // The desktop client talks only to its local service. The shared clients keep no cookies:
    // authentication is carried by one in-memory bearer token.
    public sealed class ClinicApi : IDisposable
    {
        /// <summary>
        /// Default client with a 15-second timeout and a JSON Accept header. RequestAsync uses it
        /// when no other client is passed, and SendRecordFileAsync always uses it.
        /// </summary>
        private readonly HttpClient http;
        /// <summary>
        /// Same base address as http but with an 85-second timeout. RequestAsync compares the
        /// client it was given against this reference to decide whether to read assistant error
        /// codes from a failed reply.
        /// </summary>
        private readonly HttpClient assistantHttp;
        /// <summary>
        /// Origin handed to WindowsPasskeys.CreateProof. The constructor fixes it once, from the
        /// endpoint's port or from the scheme, host and port of the web origin it is given.
        /// </summary>
        private readonly string passkeyOrigin;
        /// <summary>
        /// Allows at most two DashboardReadAsync requests in flight. A third caller waits
        /// asynchronously until one of them releases its slot in a finally block.
        /// </summary>
        private readonly SemaphoreSlim dayReads = new SemaphoreSlim(2, 2);
        /// <summary>
        /// Bearer token, or null when signed out. It is read with Volatile and replaced with
        /// Interlocked. A 401 therefore clears it only if it still holds the token that failed, so
        /// a newer login that finished in the meantime is kept.
        /// </summary>
        private string session;

        /// <summary>
        /// Set by NeedsPracticeAsync. It is null when the profile has no interfaceLanguage key, and
        /// empty when that key holds a non-string value, because Field turns non-strings into an
        /// empty string.
        /// </summary>
        internal string PracticeLanguage { get; private set; }

        /// <summary>
        /// Uses the singular "patient" segment, as the billing and section paths do, while document
        /// paths use "patients". The id is escaped, so a slash in it stays inside one path segment.
        /// </summary>
        static string PhotoPath(string id) { return "api/patient/" + Uri.EscapeDataString(id) + "/photo"; }

        internal Task<byte[]> ReadPatientPhotoAsync(string id, CancellationToken token)
        {
            return ReadPhotoAsync(PhotoPath(id), token);
        }

        /// <summary>
        /// Buffers the whole photo in memory and caps it at 2,097,152 bytes (2 × 1024 × 1024). If
        /// every read fills the 81,920-byte buffer, 25 reads give 2,048,000 bytes and the 26th
        /// would reach 2,129,920, so it throws before writing that chunk.
        /// </summary>
        internal async Task<byte[]> ReadPhotoAsync(string relativePath, CancellationToken token)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, relativePath))
            {
                // SendRecordFileAsync throws on any non-success status, so only a successful,
                // still undisposed response reaches the using block below, which disposes it.
                HttpResponseMessage response = await SendRecordFileAsync(request, token).ConfigureAwait(false);
                using (response)
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream memory = new MemoryStream())
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        // The check runs before the write, so the memory stream never grows past
                        // the cap. A photo of exactly 2,097,152 bytes is accepted, and an empty
                        // body returns an empty array.
                        if (memory.Length + read > 2097152) throw new InvalidOperationException(NativeLanguage.Text("La photo dépasse 2 Mo."));
                        memory.Write(buffer, 0, read);
                    }
                    return memory.ToArray();
                }
            }
        }

        internal Task SavePatientPhotoAsync(string id, string path, CancellationToken token)
        {
            return SavePhotoAsync(PhotoPath(id), path, token);
        }

        /// <summary>
        /// Uploads a local file as the multipart field "photo" under the fixed file name
        /// "patient-photo". The size is read from the file's length before any network call, and
        /// both empty files and files over 2,097,152 bytes are rejected.
        /// </summary>
        internal async Task SavePhotoAsync(string relativePath, string path, CancellationToken token)
        {
            using (FileStream file = File.OpenRead(path))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, relativePath))
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                if (file.Length == 0 || file.Length > 2097152)
                    throw new InvalidOperationException(NativeLanguage.Text("Choisissez une photo de 2 Mo maximum."));
                StreamContent image = new StreamContent(file);
                // Chooses the content type from the file extension alone. ".png" in any letter
                // case is sent as image/png and every other extension as image/jpeg, and the bytes
                // themselves are never inspected.
                image.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(path)
                    .Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
                content.Add(image, "photo", "patient-photo");
                request.Content = content;
                // The reply body is discarded. Success means only that SendRecordFileAsync did not
                // throw for the status code.
                using (HttpResponseMessage response = await SendRecordFileAsync(request, token).ConfigureAwait(false)) { }
            }
        }

        /// <summary>
        /// Posts the image string as "jpeg", the tooth as "fdi" and the interface locale to the
        /// document's radiograph-analysis route. It uses assistantHttp, so the 85-second timeout
        /// and the assistant error codes apply. A reply whose "analysis" text is null or whitespace
        /// is treated as unexpected data.
        /// </summary>
        internal async Task<string> AnalyseToothRadio(
            string patient, string document, string tooth, string jpeg, CancellationToken token)
        {
            string body = new JavaScriptSerializer().Serialize(new Dictionary<string, string>
            { { "jpeg", jpeg }, { "fdi", tooth }, { "locale", NativeLanguage.Code } });
            object data = await RequestAsync(HttpMethod.Post,
                "api/patients/" + Uri.EscapeDataString(patient) + "/documents/"
                + Uri.EscapeDataString(document) + "/radiograph-analysis",
                body, ActiveSession(), token, assistantHttp).ConfigureAwait(false);
            DayRow value = new DayRow(data);
            string analysis = value.Text("analysis");
            if (string.IsNullOrWhiteSpace(analysis)) throw InvalidData();
            return analysis;
        }

        /// <summary>
        /// The path starts with api/stock/, so RequestAsync maps stock error codes for it and
        /// allows replies up to 32 MiB. The Guid's string form is sent in the Idempotency-Key
        /// header, and the request goes through the default client.
        /// </summary>
        internal Task<object> UseCareStockAsync(object payload, Guid key, CancellationToken token)
        {
            return RequestAsync(HttpMethod.Post, "api/stock/usage", new JavaScriptSerializer().Serialize(payload),
                ActiveSession(), token, null, key.ToString());
        }

        /// <summary>
        /// Plural "patients" segment, used for the document list, uploads and content downloads.
        /// </summary>
        static string RecordFilesPath(string id) { return "api/patients/" + Uri.EscapeDataString(id) + "/documents"; }
        /// <summary>
        /// Singular "patient" segment. RecordBillingAsync adds the snapshot query to it, and the
        /// save posts to it bare.
        /// </summary>
        static string RecordBillingPath(string id) { return "api/patient/" + Uri.EscapeDataString(id) + "/billing"; }

        /// <summary>
        /// Reads the document list with the session token, outside the dayReads semaphore, and
        /// returns what DayRow.List makes of the reply's "items" entry.
        /// </summary>
        internal async Task<List<DayRow>> RecordFilesAsync(string id, CancellationToken token)
        {
            DayRow value = new DayRow(await RequestAsync(HttpMethod.Get, RecordFilesPath(id), null, ActiveSession(), token)
                .ConfigureAwait(false));
            return DayRow.List(value.Get("items"));
        }

        /// <summary>
        /// Direct read that bypasses the dayReads semaphore, unlike the DashboardReadAsync paths. A
        /// 204 reply would reach DayRow as null.
        /// </summary>
        internal async Task<DayRow> RecordDocumentCatalogAsync(CancellationToken token)
        {
            return new DayRow(await RequestAsync(HttpMethod.Get,
                "api/practice-configurations/patient-document-catalog", null, ActiveSession(), token)
                .ConfigureAwait(false));
        }

        /// <summary>
        /// Reads source.Length first, so the stream must report its length, which non-seekable
        /// streams do not. Accepts 1 to 209,715,200 bytes (200 × 1024 × 1024). With a type, the
        /// file goes as PDF and the type and the serialized snapshot are added. Without one, it
        /// goes as octet-stream, plus the serialized context when there is one.
        /// </summary>
        internal async Task<DayRow> UploadRecordFileAsync(string id, Stream source, string name,
            IDictionary<string, object> context, string type, object snapshot, CancellationToken token)
        {
            if (source.Length == 0 || source.Length > 209715200L) throw new InvalidOperationException(NativeLanguage.Text("Choisissez un document entre 1 octet et 200 Mo."));
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            using (MultipartFormDataContent form = new MultipartFormDataContent())
            {
                StreamContent content = new StreamContent(source);
                // The content type depends only on whether a type was passed, not on the file name
                // or its contents.
                content.Headers.ContentType = new MediaTypeHeaderValue(type == null ? "application/octet-stream" : "application/pdf");
                // Name and FileName are quoted by hand. Quotes, CR and LF are removed from the
                // file name, and GetFileName drops any directory, so a name such as
                // C:\scans\report.pdf is sent as report.pdf.
                content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "\"file\"",
                    FileName = "\"" + Path.GetFileName(name).Replace("\"", "").Replace("\r", "").Replace("\n", "") + "\""
                };
                form.Add(content);
                if (type != null)
                {
                    form.Add(new StringContent(type), "type");
                    form.Add(new StringContent(serializer.Serialize(snapshot)), "snapshot");
                }
                else if (context != null) form.Add(new StringContent(serializer.Serialize(context)), "context");
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, RecordFilesPath(id)) { Content = form })
                using (HttpResponseMessage response = await SendRecordFileAsync(request, token).ConfigureAwait(false))
                {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // ReadAsStringAsync takes no token here, so cancellation during the read is
                    // checked only once it has finished, before the body is parsed.
                    token.ThrowIfCancellationRequested();
                    // Parsed with a fresh serializer at its default limits, outside RequestAsync's
                    // mapping of JSON errors to InvalidData.
                    return new DayRow(serializer.DeserializeObject(json));
                }
            }
        }

        /// <summary>
        /// Streams the document's content into the caller's stream in 81,920-byte copies with no
        /// size limit. The target is neither rewound nor disposed here.
        /// </summary>
        internal async Task CopyRecordFileAsync(string id, string fileId, Stream target, CancellationToken token)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get,
                RecordFilesPath(id) + "/" + Uri.EscapeDataString(fileId) + "/content"))
            using (HttpResponseMessage response = await SendRecordFileAsync(request, token).ConfigureAwait(false))
            using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                await source.CopyToAsync(target, 81920, token).ConfigureAwait(false);
        }

        // Any stored file under api/, such as a pay slip's PDF, streamed into the target with no
        // size limit.
        internal async Task CopyFileAsync(string relativePath, Stream target, CancellationToken token)
        {
            // The path is used as given, so the caller must escape any ids in it.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, relativePath))
            using (HttpResponseMessage response = await SendRecordFileAsync(request, token).ConfigureAwait(false))
            using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                await source.CopyToAsync(target, 81920, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Attaches the token captured at the start of the call and sends on the default client. It
        /// returns as soon as the headers arrive, so the body can be streamed. On success the
        /// caller owns the response and must dispose it. On any failure the response is disposed
        /// here before an exception is thrown.
        /// </summary>
        async Task<HttpResponseMessage> SendRecordFileAsync(HttpRequestMessage request, CancellationToken token)
        {
            string key = ActiveSession();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            HttpResponseMessage response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return response;
            HttpStatusCode status = response.StatusCode;
            response.Dispose();
            if (status == HttpStatusCode.Unauthorized)
            {
                // Clears the session only if it still equals the token this request carried, so a
                // concurrent new login survives.
                Interlocked.CompareExchange(ref session, null, key);
                throw new UnauthorizedAccessException(NativeLanguage.Text("Votre session a expiré."));
            }
            // A 422 gets a document-specific message. Every other failure, such as 403 or 404,
            // goes through Failure, which keeps the status code.
            if ((int)status == 422) throw new InvalidOperationException(NativeLanguage.Text("Le service a refusé le document. Vérifiez le fichier, le modèle et la séance associée."));
            throw Failure(status);
        }

        /// <summary>
        /// The snapshot=1 query is added only to the read. A reply that is not a JSON object,
        /// including a 204, becomes InvalidData through Map.
        /// </summary>
        internal async Task<IDictionary<string, object>> RecordBillingAsync(string id, CancellationToken token)
        {
            return Map(await RequestAsync(HttpMethod.Get, RecordBillingPath(id) + "?snapshot=1",
                null, ActiveSession(), token).ConfigureAwait(false));
        }

        /// <summary>
        /// Sends the lastVersion the caller read together with the items. A 409 becomes a
        /// changed-or-locked message and a 422 becomes a validation message. Any other
        /// ClinicException, and any non-clinic exception, passes through unchanged.
        /// </summary>
        internal async Task<IDictionary<string, object>> SaveRecordBillingAsync(
            string id, string version, IList<IDictionary<string, object>> items, CancellationToken token)
        {
            string body = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                { { "lastVersion", version }, { "items", items } });
            try
            {
                return Map(await RequestAsync(HttpMethod.Post, RecordBillingPath(id), body,
                    ActiveSession(), token).ConfigureAwait(false));
            }
            catch (ClinicException ex) when (ex.Status == HttpStatusCode.Conflict)
            {
                throw new InvalidOperationException(NativeLanguage.Text("La facturation a changé ou une écriture est verrouillée. Actualisez avant de réessayer."));
            }
            catch (ClinicException ex) when ((int?)ex.Status == 422)
            {
                throw new InvalidOperationException(NativeLanguage.Text("L’écriture a été refusée. Vérifiez la date, le montant et les périodes comptables."));
            }
        }

        /// <summary>
        /// The serializer limit of 12,582,912 characters (12 × 1024 × 1024) applies only to the
        /// outgoing payload, replacing JavaScriptSerializer's default of 2,097,152. The reply is
        /// parsed with default limits unless the path starts with api/communications/.
        /// </summary>
        internal Task<object> DeliverSessionDocumentsAsync(
            string path, object payload, CancellationToken token)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 12582912 };
            return RequestAsync(HttpMethod.Post, "api/" + path, serializer.Serialize(payload), ActiveSession(), token);
        }

        /// <summary>
        /// Tells whether the result of a stock write is unknown. That covers an
        /// InvalidDataException, or a ClinicException with no status (service unreachable, timeout,
        /// or a reply from InvalidData()), or one with status 500 or above. A 409 that StockError
        /// mapped is a plain InvalidOperationException and gives false. So does an unmapped 409,
        /// which is a ClinicException with status 409.
        /// </summary>
        internal static bool StockWriteNeedsVerification(Exception ex)
        {
            ClinicException clinic = ex as ClinicException;
            return ex is InvalidDataException || (clinic != null
                && (clinic.Status == null || (int)clinic.Status >= 500));
        }

        /// <summary>
        /// Sends the caller's JSON unchanged to a path under api/. Paths under api/stock/ get stock
        /// error mapping, and the key is sent as Idempotency-Key.
        /// </summary>
        internal Task<object> WriteStockOperation(
            string path, string json, Guid key, CancellationToken token)
        {
            return RequestAsync(HttpMethod.Post, "api/" + path, json, ActiveSession(), token, null, key.ToString());
        }

        /// <summary>
        /// Posts kind, shareId and the file as multipart fields to the teleconsultation's
        /// shared-documents route. There is no size check, and the reply is parsed with a default
        /// serializer.
        /// </summary>
        internal async Task<DayRow> ArchiveConsultationFile(
            string visit, string share, string kind, string name, Stream file, CancellationToken token)
        {
            string path = "api/teleconsultations/" + Uri.EscapeDataString(visit) + "/shared-documents";
            using (MultipartFormDataContent form = new MultipartFormDataContent())
            {
                form.Add(new StringContent(kind), "kind");
                form.Add(new StringContent(share), "shareId");
                // Strips quotes, CR and LF from the name before MultipartFormDataContent puts it
                // in the header.
                form.Add(new StreamContent(file), "file", Path.GetFileName(name).Replace("\"", "").Replace("\r", "").Replace("\n", ""));
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, path) { Content = form })
                using (HttpResponseMessage response = await SendRecordFileAsync(request, token))
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    string json = await response.Content.ReadAsStringAsync();
                    return new DayRow(serializer.DeserializeObject(json));
                }
            }
        }

        /// <summary>
        /// Builds the question with the interface locale. conversationId is added whenever it is
        /// not null, even when empty, while selectedStartAt is skipped when empty. The request goes
        /// through assistantHttp with requestId as its Idempotency-Key.
        /// </summary>
        internal async Task<DayRow> AskAssistantAsync(
            string path, string question, string conversation, string selectedStart, string requestId,
            CancellationToken token)
        {
            Dictionary<string, string> values = new Dictionary<string, string> { { "question", question }, { "locale", NativeLanguage.Code } };
            if (conversation != null) values.Add("conversationId", conversation);
            if (!string.IsNullOrEmpty(selectedStart)) values.Add("selectedStartAt", selectedStart);
            string body = new JavaScriptSerializer().Serialize(values);
            object response = await RequestAsync(HttpMethod.Post, path, body,
                ActiveSession(), token, assistantHttp, requestId).ConfigureAwait(false);
            DayRow value = new DayRow(response);
            // Both the answer text and a conversation id must be present. A reply missing either
            // is treated as unexpected data, even after a successful status.
            if (string.IsNullOrWhiteSpace(value.Text("answer")) || string.IsNullOrEmpty(value.Text("conversationId"))) throw InvalidData();
            return value;
        }

        /// <summary>
        /// Turns an assistant error body into a message, or returns null. A null result lets
        /// RequestAsync go on to its other checks and finally to Failure.
        /// </summary>
        static string AssistantError(string json)
        {
            IDictionary<string, object> data;
            // Catches every exception: the serializer's own parse errors, and the ClinicException
            // that Map throws when the body is an array, a string or null.
            try { data = Map(new JavaScriptSerializer().DeserializeObject(json)); }
            catch (Exception) { return null; }
            // A missing or non-string code gives an empty string, which lands on the default
            // branch.
            switch (Field(data, "code"))
            {
                case "ai_not_configured": case "ai_use_case_unavailable":
                    return "Demandez à un administrateur d’activer ChatGPT dans Plus → E-mails, SMS et IA, puis de rouvrir CyteRel.";
                case "ai_access_denied": case "ai_not_found": return "Vous n’avez plus accès à ce contexte.";
                case "ai_recall_changed": return "Les disponibilités ont changé. Fermez l’assistant et actualisez les créneaux.";
                case "ai_quota_exceeded": case "ai_provider_quota": return "La limite d’utilisation de l’assistant est atteinte.";
                case "ai_provider_unavailable": return "OpenAI est indisponible. Vérifiez la connexion et les réglages de l’assistant.";
                case "ai_refused": case "ai_incomplete_output": case "ai_invalid_output": return "L’IA n’a pas fourni de lecture exploitable pour cette demande.";
                case "invalid_radiograph": return "L’image transmise est invalide.";
                case "ai_provider_unknown": return "Le service d’IA n’a pas répondu. Réessayez plus tard.";
                case "ai_run_in_progress": return "La réponse est encore en préparation. Réessayez dans un instant.";
                default: return null;
            }
        }

        /// <summary>
        /// Goes through the dayReads semaphore like the other dashboard reads and wraps the reply
        /// in DayRow and then DayProfile.
        /// </summary>
        internal async Task<DayProfile> DashboardProfileAsync(CancellationToken token)
        {
            object value = await DashboardReadAsync("me", token).ConfigureAwait(false);
            return new DayProfile(new DayRow(value));
        }

        /// <summary>
        /// The token is captured before waiting, so a signed-out caller fails at once without
        /// taking a slot. A request that waited still sends the token it captured. If the wait
        /// itself is cancelled, the exception is thrown before the try block, so no slot is
        /// released that was never taken.
        /// </summary>
        internal async Task<object> DashboardReadAsync(string path, CancellationToken token)
        {
            string key = ActiveSession();
            await dayReads.WaitAsync(token).ConfigureAwait(false);
            try
            {
                return await RequestAsync(HttpMethod.Get, "api/" + path, null, key, token).ConfigureAwait(false);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so a failed request never holds
                // one of the two slots.
                dayReads.Release();
            }
        }

        /// <summary>
        /// Serializes data even when it is null, which sends the JSON text null. A 409 is reported
        /// as changed availability or status, and a 400 or 422 as a validation message. Other
        /// errors pass through.
        /// </summary>
        internal async Task<object> DashboardWriteAsync(
            HttpMethod method, string path, object data, CancellationToken token)
        {
            try
            {
                return await RequestAsync(method, "api/" + path,
                    new JavaScriptSerializer().Serialize(data), ActiveSession(), token).ConfigureAwait(false);
            }
            catch (ClinicException ex) when (ex.Status == HttpStatusCode.Conflict)
            {
                throw new InvalidOperationException(NativeLanguage.Text("Les disponibilités ou le statut ont changé. Actualisez les données avant de réessayer."));
            }
            catch (ClinicException ex) when ((int?)ex.Status == 422 || ex.Status == HttpStatusCode.BadRequest)
            {
                throw new InvalidOperationException(NativeLanguage.Text("Vérifiez les champs saisis et la disponibilité de la sélection."));
            }
        }

        // Thin names used by the patient record: reads and posts under api/.
        internal Task<object> FormAsync(string path, CancellationToken token) { return DashboardReadAsync(path, token); }
        /// <summary>
        /// Like PostSectionAsync below, this only adds a name: both end in DashboardWriteAsync with
        /// POST.
        /// </summary>
        internal Task<object> PostAsync(string path, object data, CancellationToken token) { return DashboardWriteAsync(HttpMethod.Post, path, data, token); }
        internal Task<object> PostSectionAsync(string path, object data, CancellationToken token) { return PostAsync(path, data, token); }
        /// <summary>
        /// Unlike FormAsync, this read does not pass through the dayReads semaphore.
        /// </summary>
        internal Task<PatientRecord> ReadPatientAsync(string id, CancellationToken token) { return GetPatientAsync(id, token); }
        // The chart's form: a read or a write under api/.
        internal Task<object> RequestAsync(HttpMethod method, string path, object data, CancellationToken token) { return method == HttpMethod.Get ? DashboardReadAsync(path, token) : DashboardWriteAsync(method, path, data, token); }

        internal async Task<object[]> AppointmentsAsync(DateTime from, DateTime to, CancellationToken token)
        {
            // Read as the day view reads it; the caller keeps the visits between from and to, and
            // names the start, the act and the practitioner startUtc, treatment and staff.
            object[] rows = Rows(await DashboardReadAsync("appointments", token).ConfigureAwait(false));
            // The aliases are written into the same dictionaries the serializer returned, and the
            // original keys are kept. A missing source key gives a null alias, and rows that are
            // not dictionaries are returned untouched. The request carries no date range.
            foreach (IDictionary<string, object> row in rows.OfType<IDictionary<string, object>>()) { row["startUtc"] = Value(row, "startAt"); row["treatment"] = Value(row, "operationType"); row["staff"] = Value(row, "staffMemberName"); }
            return rows;
        }

        internal async Task<PatientProfile> ProfileAsync(string id, CancellationToken token)
        {
            // Reads through the dayReads semaphore. The reply must be a JSON object, or Map
            // throws.
            IDictionary<string, object> patient = Map(await DashboardReadAsync("patients/" + Uri.EscapeDataString(id), token).ConfigureAwait(false));
            // The record must be the one asked for; its version fields guard the later update.
            if (Field(patient, "id") != id) throw InvalidData();
            // The version and lastUpdate values, for both the record and the name, are passed as
            // raw objects and may be null when the keys are missing.
            return new PatientProfile(patient, Value(patient, "version"), Value(patient, "lastUpdate"),
                Value(patient, "nameVersion"), Value(patient, "nameLastUpdate"));
        }

        /// <summary>
        /// With no web origin, passkey proofs use localhost with the endpoint's port.
        /// </summary>
        public ClinicApi(Uri endpoint) : this(endpoint, null) { }

        internal ClinicApi(Uri endpoint, Uri webOrigin)
        {
            if (endpoint == null || !endpoint.IsAbsoluteUri || endpoint.Scheme != Uri.UriSchemeHttp
                || endpoint.Host != "127.0.0.1" || endpoint.AbsolutePath != "/"
                || endpoint.UserInfo.Length != 0 || endpoint.Query.Length != 0
                || endpoint.Fragment.Length != 0
                || (endpoint.Port != 38471
                    && endpoint.Port != 38475
                    && endpoint.Port != 38477))
                throw new ArgumentException(NativeLanguage.Text("Adresse du service local non reconnue."), "endpoint");

            passkeyOrigin = webOrigin == null
                ? "http://localhost:" + endpoint.Port
                : webOrigin.GetLeftPart(UriPartial.Authority);
            // Redirects are not followed, so a 3xx reply reaches the callers as a failure status.
            // Cookies and proxies are off for both shared clients.
            http = new HttpClient(new HttpClientHandler {
                AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) {
                BaseAddress = endpoint, Timeout = TimeSpan.FromSeconds(15) };
            assistantHttp = new HttpClient(new HttpClientHandler {
                AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) {
                BaseAddress = endpoint, Timeout = TimeSpan.FromSeconds(85) };
            // Only the default client sends the JSON Accept header. assistantHttp sends none by
            // default.
            http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Trims the identifier but not the password, and sends no token. The session is set only
        /// when status is "success" and a non-empty token is present.
        /// </summary>
        public async Task LoginAsync(string identifier, string password)
        {
            if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrEmpty(password))
                throw new InvalidOperationException("Saisissez votre identifiant ou e-mail et votre mot de passe.");
            string body = new JavaScriptSerializer().Serialize(new { identifier = identifier.Trim(), password });
            // With no token on the request, a 401 skips RequestAsync's session-expired branch and
            // reaches Failure, which reports wrong credentials.
            object data = await RequestAsync(HttpMethod.Post, "api/login", body, null, CancellationToken.None).ConfigureAwait(false);
            IDictionary<string, object> result = Map(data);
            string token = Field(result, "token");
            if (Field(result, "status") != "success" || string.IsNullOrEmpty(token))
                throw new InvalidOperationException(NativeLanguage.Text("Le service local n’a pas ouvert de session."));
            // Replaces any existing token without logging it out on the server.
            Volatile.Write(ref session, token);
        }

        /// <summary>
        /// Signed in, it reads the document defaults with the token and unwraps their "value"
        /// object. Signed out, it reads the branding route with no Authorization header. It returns
        /// an empty string when logoUrl is missing or not a string.
        /// </summary>
        public async Task<string> GetLogoAsync(bool signedIn, CancellationToken token)
        {
            string path = signedIn
                ? "api/practice-configurations/document-defaults"
                : "desktop/branding";
            // The native branding endpoint is unauthenticated. Avoid sending the operator's
            // bearer token outside API routes, including before sign-in.
            object data = await RequestAsync(HttpMethod.Get, path, null,
                signedIn ? ActiveSession() : null, token).ConfigureAwait(false);
            IDictionary<string, object> response = Map(data);
            // A signed-in reply without a "value" object becomes InvalidData through Map(null).
            if (signedIn) response = Map(Value(response, "value"));
            return Field(response, "logoUrl");
        }

        /// <summary>
        /// Sets PracticeLanguage as a side effect. The result is true only when practiceContext and
        /// staffMemberId are both present and both null.
        /// </summary>
        public async Task<bool> NeedsPracticeAsync()
        {
            object data = await RequestAsync(HttpMethod.Get, "api/me", null, ActiveSession(), CancellationToken.None).ConfigureAwait(false);
            IDictionary<string, object> user = Map(data);
            // ContainsKey separates a missing key, which counts as invalid data, from a key that
            // holds JSON null, which means no practice.
            if (!user.ContainsKey("practiceContext") || !user.ContainsKey("staffMemberId")) throw InvalidData();
            PracticeLanguage = user.ContainsKey("interfaceLanguage") ? Field(user, "interfaceLanguage") : null;
            return Value(user, "practiceContext") == null && Value(user, "staffMemberId") == null;
        }

        /// <summary>
        /// Trims every text field and turns null into an empty string, upper-cases the country with
        /// invariant rules, and always sends interfaceLanguage "fr". specialty and practiceType are
        /// sent as given.
        /// </summary>
        public async Task CreatePracticeAsync(string name, string email, string phone, string country,
            string specialty, string practiceType)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string body = serializer.Serialize(new
            {
                name = (name ?? "").Trim(),
                email = (email ?? "").Trim(),
                phone = (phone ?? "").Trim(),
                country = (country ?? "").Trim().ToUpperInvariant(),
                specialty = specialty,
                practiceType = practiceType,
                interfaceLanguage = "fr"
            });
            try
            {
                await RequestAsync(HttpMethod.Post, "api/practices/onboard", body,
                    ActiveSession(), CancellationToken.None).ConfigureAwait(false);
            }
            catch (ClinicException ex)
            {
                // A ClinicException with no status, from a timeout or an unreachable service,
                // matches neither 422 nor Conflict and is rethrown.
                int? status = (int?)ex.Status;
                if (status == 422)
                    throw new InvalidOperationException(NativeLanguage.Text("Vérifiez le nom du cabinet, l’e-mail, le téléphone (8 à 15 chiffres), le pays et la spécialité."));
                if (ex.Status != HttpStatusCode.Conflict) throw;
                // The server persists the account/session first. Treat the authoritative profile
                // state as idempotent evidence when an earlier response was unexpectedly lost.
            }
            // Runs after a success or a swallowed 409. If the profile still has no practice, the
            // call fails. It also refreshes PracticeLanguage.
            if (await NeedsPracticeAsync().ConfigureAwait(false))
                throw new InvalidOperationException(NativeLanguage.Text("Le cabinet n’a pas pu être associé à votre compte."));
        }

        /// <summary>
        /// Interlocked.Exchange takes and clears the token in one step, so of two concurrent
        /// logouts only one posts. The local session is gone before the request, and any failure
        /// other than a 401 still propagates.
        /// </summary>
        public async Task LogoutAsync()
        {
            string key = Interlocked.Exchange(ref session, null);
            if (key == null) return;
            try { await RequestAsync(HttpMethod.Post, "api/logout", "{}", key, CancellationToken.None).ConfigureAwait(false); }
            catch (UnauthorizedAccessException) { /* The server expired it first. */ }
        }

        /// <summary>
        /// Accepts pages from 1 to 1,000,000 and fixes the limit at 25. Each row must carry a
        /// non-empty string id, and pagination.hasNext must be a real bool.
        /// </summary>
        public async Task<PatientPage> SearchPatientsAsync(string query, int page, CancellationToken token)
        {
            if (page < 1 || page > 1000000) throw new ArgumentOutOfRangeException("page");
            // The query is trimmed and then escaped. For page 2 and the query " ab c ", the path
            // ends with page=2&limit=25&q=ab%20c.
            string path = "api/patients?page=" + page.ToString(CultureInfo.InvariantCulture)
                + "&limit=25&q=" + Uri.EscapeDataString((query ?? "").Trim());

            object data = await RequestAsync(HttpMethod.Get, path, null, ActiveSession(), token).ConfigureAwait(false);
            IDictionary<string, object> response = Map(data);
            IDictionary<string, object> metadata = Map(Value(response, "pagination"));
            List<PatientSummary> result = new List<PatientSummary>();

            foreach (object item in Rows(Value(response, "data")))
            {
                IDictionary<string, object> row = Map(item);
                string id = Field(row, "id");
                // A missing or numeric id reads as empty through Field, so the whole page is
                // rejected as unexpected data.
                if (id.Length == 0) throw InvalidData();
                string firstName = Field(row, "firstName").Trim(), lastName = Field(row, "lastName").Trim();
                string phone = Field(row, "phone"), email = Field(row, "email");
                // DisplayName comes from the untrimmed name fields, while FirstName, LastName and
                // Initials use the trimmed ones.
                result.Add(new PatientSummary
                {
                    Id = id,
                    DisplayName = Name(row),
                    Subtitle = Join(" · ", phone, email),
                    Phone = phone, Email = email,
                    FirstName = firstName, LastName = lastName, Status = Field(row, "status"),
                    Accessible = !(Value(row, "accessible") is bool accessible) || accessible,
                    Initials = (StringInfo.GetNextTextElement(firstName)
                        + StringInfo.GetNextTextElement(lastName)).ToUpper(DayLabels.French)
                });
            }
            object hasNext = Value(metadata, "hasNext");
            if (!(hasNext is bool)) throw InvalidData();
            return new PatientPage { Items = result, HasNext = (bool)hasNext };
        }

        /// <summary>
        /// Reads the patient with one captured token, outside the semaphore, and checks that the
        /// returned id matches. It then reads the medical and insurance sections in parallel with
        /// the same token.
        /// </summary>
        public async Task<PatientRecord> GetPatientAsync(string id, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException(NativeLanguage.Text("Dossier patient manquant."), "id");
            string key = ActiveSession();
            string escapedId = Uri.EscapeDataString(id);
            object data = await RequestAsync(HttpMethod.Get, "api/patients/" + escapedId, null, key, token).ConfigureAwait(false);
            IDictionary<string, object> patient = Map(data);
            if (Field(patient, "id") != id) throw InvalidData();

            string basePath = "api/patient/" + escapedId;
            // Both arrays are written by the format callbacks. If a section's request fails they
            // stay null, while rejected content may leave allergyLabels as an empty array and
            // providers as null.
            string[] allergyLabels = null, providers = null;
            Task<string> allergies = ReadSectionAsync(basePath + "/medical", key, token,
                value => FormatAllergies(value, out allergyLabels), "Informations médicales");
            Task<string> insurance = ReadSectionAsync(basePath + "/insurance", key, token,
                value => FormatPolicies(value, out providers), "Contrats");
            // ReadSectionAsync catches only ClinicException, so a 401 or a cancellation in either
            // section makes the whole call fail.
            await Task.WhenAll(allergies, insurance).ConfigureAwait(false);

            string insuranceStatus = Field(patient, "insuranceStatus");
            // Any insuranceStatus other than insured or uninsured, including a missing one, gets
            // the third label.
            string statusLabel = insuranceStatus == "insured" ? "Assuré"
                : insuranceStatus == "uninsured" ? "Non assuré" : "À confirmer";
            // Age is computed against the local date on this machine.
            int? age = PatientAgeOn(patient, DateTime.Today);
            return new PatientRecord
            {
                DisplayName = Name(patient).ToUpper(DayLabels.French),
                AgeYears = age, Demographics = DescribePatient(patient, age, false),
                BirthDate = Field(patient, "birthDate"),
                PhotoUrl = Field(patient, "photoUrl"),
                Email = Field(patient, "email"), Phone = Field(patient, "phone"),
                Insurance = Join(Environment.NewLine, NativeLanguage.Text(statusLabel), insurance.Result),
                InsuranceProviders = providers, AllergyLabels = allergyLabels,
                Allergies = allergies.Result
            };
        }

        /// <summary>
        /// A null reply (a 204) or a missing "allergies" key gives the no-allergy text with an
        /// empty label array. An empty list gives the same text.
        /// </summary>
        static string FormatAllergies(object value, out string[] allergyLabels)
        {
            object section = value == null ? null : Value(Map(value), "allergies");
            allergyLabels = new string[0];
            if (section == null) return NativeLanguage.Text("Aucune allergie renseignée");
            List<string> labels = new List<string>();
            foreach (object item in Rows(section))
            {
                // Each item is either a string or an object with a string label. Any other item
                // makes Map throw, and a blank label is rejected.
                string label = item as string ?? Field(Map(item), "label");
                if (string.IsNullOrWhiteSpace(label)) throw InvalidData();
                labels.Add(label.Trim());
            }
            allergyLabels = labels.ToArray();
            return labels.Count > 0 ? string.Join(Environment.NewLine, labels)
                : NativeLanguage.Text("Aucune allergie renseignée");
        }

        /// <summary>
        /// The reply must be an array: a null from a 204 makes Rows throw, which ReadSectionAsync
        /// reports as unavailable. Provider names are kept once each, in first-seen order, with
        /// case-sensitive comparison.
        /// </summary>
        static string FormatPolicies(object value, out string[] providers)
        {
            List<string> result = new List<string>(), providerNames = new List<string>();
            foreach (object item in Rows(value))
            {
                IDictionary<string, object> policy = Map(item);
                string provider = Field(policy, "provider").Trim();
                if (provider.Length > 0 && !providerNames.Contains(provider)) providerNames.Add(provider);
                string number = Field(policy, "policyNumber");
                string expiry  = Field(policy, "expiry");
                DateTime expiryDate;
                // Only an exact yyyy-MM-dd value is reformatted to dd/MM/yyyy and given a prefix:
                // "expired on" when strictly before today, "due" otherwise, today included. Any
                // other text is shown as it came.
                if (DateTime.TryParseExact(expiry, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out expiryDate))
                    expiry = NativeLanguage.Text(expiryDate < DateTime.Today ? "Expiré le " : "Échéance ")
                        + expiryDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                string line = Join(" · ", provider,
                    number.Length > 0 ? NativeLanguage.Text("N° ") + number : null,
                    Field(policy, "coverage"), expiry);
                // A policy whose provider, number, coverage and expiry are all blank is treated as
                // unexpected data.
                if (line.Length == 0) throw InvalidData();
                result.Add(line);
            }
            providers = providerNames.ToArray();
            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Same text as the record view, with the age taken on the given day or on today.
        /// showMissing adds placeholders for an unknown gender or age.
        /// </summary>
        internal static string Demographics(IDictionary<string, object> patient,
            DateTime? at = null, bool showMissing = false)
        {
            return DescribePatient(patient, PatientAgeOn(patient, at ?? DateTime.Today), showMissing);
        }

        /// <summary>
        /// Returns null for a birth date that is not exact yyyy-MM-dd or that lies after the day.
        /// Someone born on the 15th of a month is 23, not 24, on the 14th of that month 24 years
        /// later, because day.AddYears(-24) still falls before the birth date. A 29 February
        /// birthday moves to 1 March in non-leap years.
        /// </summary>
        internal static int? PatientAgeOn(IDictionary<string, object> patient, DateTime at)
        {
            DateTime birth, day = at.Date;
            if (!DateTime.TryParseExact(Field(patient, "birthDate"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out birth) || birth > day) return null;
            int years = day.Year - birth.Year;
            return birth > day.AddYears(-years) ? years - 1 : years;
        }

        static string DescribePatient(IDictionary<string, object> patient, int? age, bool showMissing)
        {
            string gender = Field(patient, "gender");
            string genderLabel = gender == "male" ? "Homme" : gender == "female" ? "Femme"
                : gender == "other" ? "Autre" : "";
            if (showMissing && genderLabel.Length == 0) genderLabel = "Genre non renseigné";
            // Uses " an" only for an age of exactly 1, so age 0 gives "0 ans". Without
            // showMissing, an unknown age is left out.
            string ageLabel = age.HasValue
                ? age.Value.ToString(CultureInfo.InvariantCulture)
                    + NativeLanguage.Text(age.GetValueOrDefault() == 1 && age.HasValue ? " an" : " ans")
                : (showMissing ? NativeLanguage.Text("Âge non renseigné") : "");
            return Join(" · ", NativeLanguage.Text(genderLabel), ageLabel);
        }

        // One medical disclosure must not make identity or contracts unavailable. Keep a
        // complete and explicit native failure state instead of preserving stale text silently.
        async Task<string> ReadSectionAsync(string path, string key, CancellationToken token,
            Func<object, string> format, string label)
        {
            try
            {
                // The format callback runs inside the try block, so InvalidData thrown while
                // formatting also becomes failure text. Timeouts become "unavailable" too, because
                // they arrive as ClinicException.
                return format(await RequestAsync(HttpMethod.Get, path, null, key, token).ConfigureAwait(false));
            }
            catch (ClinicException ex)
            {
                // A 403 is labelled restricted access. Every other ClinicException, with or
                // without a status, is labelled unavailable.
                return Join(" · ", NativeLanguage.Text(label),
                    NativeLanguage.Text(ex.Status == HttpStatusCode.Forbidden ? "Accès restreint" : "Indisponible"));
            }
        }

        /// <summary>
        /// Joins the untrimmed first and last names. When both are blank, the generic word
        /// "Patient" is used.
        /// </summary>
        static string Name(IDictionary<string, object> patient)
        {
            string result = Join(" ", Field(patient, "firstName"), Field(patient, "lastName"));
            return result.Length > 0 ? result : "Patient";
        }

        /// <summary>
        /// Drops null, empty and whitespace parts but keeps the others untrimmed, so Join(" · ",
        /// "a", null, " ", "b") gives "a · b".
        /// </summary>
        static string Join(string separator, params string[] parts)
        {
            return string.Join(separator, Array.FindAll(parts, part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>
        /// JavaScriptSerializer returns JSON objects as string-keyed dictionaries. Null and every
        /// other shape throw InvalidData.
        /// </summary>
        static IDictionary<string, object> Map(object value)
        {
            IDictionary<string, object> result = value as IDictionary<string, object>;
            if (result == null) throw InvalidData();
            return result;
        }

        /// <summary>
        /// JavaScriptSerializer returns JSON arrays as object[]. Null, such as a missing key,
        /// throws just as a wrong type does.
        /// </summary>
        static object[] Rows(object value)
        {
            object[] result = value as object[];
            if (result == null) throw InvalidData();
            return result;
        }

        /// <summary>
        /// A missing key and an explicit JSON null both give null.
        /// </summary>
        static object Value(IDictionary<string, object> map, string key)
        {
            object result;
            return map.TryGetValue(key, out result) ? result : null;
        }

        /// <summary>
        /// Numbers, booleans and nested objects all read as an empty string, not as their text.
        /// </summary>
        internal static string Field(IDictionary<string, object> map, string key)
        {
            return Value(map, key) as string ?? string.Empty;
        }

        /// <summary>
        /// Has no status code, so StockWriteNeedsVerification treats malformed replies as unknown
        /// outcomes.
        /// </summary>
        static InvalidOperationException InvalidData()
        {
            return new ClinicException("Le service local a renvoyé des données inattendues.");
        }

        /// <summary>
        /// Private, so outside callers see an InvalidOperationException. Inside the class, catch
        /// filters read Status to tell HTTP failures apart.
        /// </summary>
        private sealed class ClinicException : InvalidOperationException
        {
            /// <summary>
            /// Null for transport failures, timeouts and unexpected data. Otherwise it holds the
            /// HTTP status that caused the exception.
            /// </summary>
            public readonly HttpStatusCode? Status;
            public ClinicException(string message, HttpStatusCode? status = null) : base(NativeLanguage.Text(message))
            { Status = status; }
        }

        /// <summary>
        /// Throws before any request is built when nobody is signed in, so authenticated calls
        /// never go out without a token.
        /// </summary>
        internal string ActiveSession()
        {
            string key = Volatile.Read(ref session);
            if (key == null) throw new UnauthorizedAccessException(NativeLanguage.Text("Reconnectez-vous pour ouvrir le cabinet."));
            return key;
        }

        /// <summary>
        /// Sends one request with an optional token and idempotency key, then checks a failed reply
        /// in order. Exact password-reset paths come first, then token expiry, assistant codes, and
        /// the stock, queue, communication, document-delivery and billing codes. Anything left goes
        /// to Failure. A success is parsed as JSON.
        /// </summary>
        async Task<object> RequestAsync(HttpMethod method, string path, string body, string key,
            CancellationToken token, HttpClient client = null, string idempotencyKey = null)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, path))
            {
                // Login, password recovery and signed-out branding pass a null key and send no
                // Authorization header.
                if (key != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                if (idempotencyKey != null) request.Headers.Add("Idempotency-Key", idempotencyKey);
                // A null body means no content at all, as on GET requests.
                if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                try
                {
                    // Uses the default completion option, so the whole body is buffered before any
                    // check. client is null except for assistant calls and the passkey client.
                    using (HttpResponseMessage response = await (client ?? http)
                        .SendAsync(request, token).ConfigureAwait(false))
                    {
                        // Both password checks compare the exact path and come before the 401
                        // branch.
                        if (!response.IsSuccessStatusCode && path == "api/password/desktop/request"
                            && response.StatusCode == HttpStatusCode.ServiceUnavailable)
                            throw new InvalidOperationException(
                                "L’envoi d’e-mails du cabinet est indisponible. Vous pouvez utiliser une clé d’accès déjà enregistrée.");
                        if (!response.IsSuccessStatusCode && path == "api/password/reset"
                            && (int)response.StatusCode == 422)
                            throw new InvalidOperationException(
                                "Ce code est invalide, expiré ou déjà utilisé.");
                        // Only a request that carried a token is treated as an expired session. A
                        // tokenless 401 falls through to Failure's credentials message.
                        if (response.StatusCode == HttpStatusCode.Unauthorized && key != null)
                        {
                            Interlocked.CompareExchange(ref session, null, key);
                            throw new UnauthorizedAccessException("Votre session a expiré. Reconnectez-vous.");
                        }
                        // Compared by reference. When the assistant body has no known code,
                        // checking goes on to the later branches.
                        if (!response.IsSuccessStatusCode && client == assistantHttp)
                        {
                            string aiRaw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            string aiMessage = AssistantError(aiRaw);
                            if (aiMessage != null) throw new InvalidOperationException(aiMessage);
                        }
                        // Only writes, meaning requests with a body, under api/stock/ that got a
                        // 404, 409 or 422 have their body checked. An unknown code falls through
                        // to Failure.
                        if (!response.IsSuccessStatusCode && body != null && path.StartsWith("api/stock/", StringComparison.Ordinal)
                            && (response.StatusCode == HttpStatusCode.Conflict || (int)response.StatusCode == 422
                                || response.StatusCode == HttpStatusCode.NotFound))
                        {
                            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            string message = StockError(raw);
                            if (message != null) throw new InvalidOperationException(message);
                        }
                        // Matches api/queue exactly or any path below it, and maps only 409 and
                        // 422.
                        if (!response.IsSuccessStatusCode && body != null
                            && (path == "api/queue" || path.StartsWith("api/queue/", StringComparison.Ordinal))
                            && (response.StatusCode == HttpStatusCode.Conflict || (int)response.StatusCode == 422))
                        {
                            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            string message = QueueError(raw);
                            if (message != null) throw new InvalidOperationException(message);
                        }
                        // No body is required here, so failed reads under api/communications/ are
                        // mapped too.
                        if (!response.IsSuccessStatusCode && path.StartsWith("api/communications/", StringComparison.Ordinal)
                            && (response.StatusCode == HttpStatusCode.Conflict || (int)response.StatusCode == 422))
                        {
                            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            string message = CommunicationError(raw);
                            if (message != null) throw new InvalidOperationException(message);
                        }
                        // The delivery routes also map 502, using the same code table as
                        // communications.
                        if (!response.IsSuccessStatusCode
                            && (path.EndsWith("/sessions/document-delivery", StringComparison.Ordinal)
                                || path.Contains("/sessions/document-delivery/care-report?"))
                            && (response.StatusCode == HttpStatusCode.Conflict
                                || response.StatusCode == HttpStatusCode.BadGateway
                                || (int)response.StatusCode == 422))
                        {
                            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            string message = CommunicationError(raw);
                            if (message != null) throw new InvalidOperationException(message);
                        }
                        // Known billing codes become ClinicException with the real status kept.
                        // Unknown codes fall through to Failure.
                        if (!response.IsSuccessStatusCode
                            && (path == "api/billing/checkout" || path == "api/billing/portal"))
                        {
                            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            string code = ResponseCode(raw);
                            switch (code)
                            {
                                case "stripe_not_configured":
                                    throw new ClinicException("Le paiement en ligne n’est pas configuré pour ce cabinet.", response.StatusCode);
                                case "subscription_already_active":
                                    throw new ClinicException("Un abonnement est déjà actif. Actualisez son statut.", response.StatusCode);
                                case "stripe_customer_missing":
                                    throw new ClinicException("Aucun compte de facturation n’est associé à ce cabinet.", response.StatusCode);
                                case "stripe_checkout_unavailable":
                                case "stripe_portal_unavailable":
                                    throw new ClinicException("Le service de paiement est momentanément indisponible.", response.StatusCode);
                            }
                        }
                        if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode);
                        // Callers that pass the result to Map or Rows turn a null from a 204 into
                        // InvalidData.
                        if (response.StatusCode == HttpStatusCode.NoContent) return null;

                        string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        // Any other success with an empty or whitespace body counts as unexpected
                        // data.
                        if (string.IsNullOrWhiteSpace(json)) throw InvalidData();
                        try
                        {
                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            // Stock and communications replies may reach 33,554,432 characters.
                            // Others keep the serializer's default of 2,097,152.
                            if (path.StartsWith("api/stock/", StringComparison.Ordinal)
                                || path.StartsWith("api/communications/", StringComparison.Ordinal))
                                serializer.MaxJsonLength = 32 * 1024 * 1024;
                            return serializer.DeserializeObject(json);
                        }
                        catch (ArgumentException) { throw InvalidData(); }
                        catch (InvalidOperationException) { throw InvalidData(); }
                    }
                }
                catch (HttpRequestException) { throw new ClinicException(NativeLanguage.Text("Le service local du cabinet est injoignable.")); }
                catch (OperationCanceledException)
                {
                    // A caller's cancellation is rethrown as cancellation. A remaining
                    // OperationCanceledException comes from the client timeout and is reported as
                    // a slow service, with no status.
                    token.ThrowIfCancellationRequested();
                    throw new ClinicException("Le service local met trop de temps à répondre.");
                }
            }
        }

        /// <summary>
        /// Checks the code first and then the English error text, with trailing periods removed, so
        /// "Insufficient stock." matches. A body that cannot be parsed, is not an object or is
        /// unknown gives null.
        /// </summary>
        private static string StockError(string json)
        {
            IDictionary<string, object> response;
            try { response = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            if (response == null) return null;
            string code = Field(response, "code");
            switch (code)
            {
                case "stock_unavailable": return "La quantité disponible ne permet pas cette sortie. Vérifiez le stock et les lots du produit.";
                case "lot_count_required": return "La quantité comptée est inférieure au total des lots. Vérifiez les quantités par lot.";
                case "expiry_tracking_disabled": return "Activez le suivi des dates de péremption dans Configuration pour modifier cette date.";
            }
            string message = Field(response, "error").TrimEnd('.');
            switch (message)
            {
                case "Insufficient stock": return "Le stock disponible est insuffisant pour ce mouvement.";
                case "Active product not found": return "Ce produit est introuvable ou a été archivé. Actualisez le catalogue.";
                case "A category with this name already exists": return "Une catégorie porte déjà ce nom.";
                case "Category not found": return "Cette catégorie est introuvable ou a été archivée.";
                case "Active provider not found":
                case "Provider not found": return "Ce fournisseur est introuvable ou a été archivé.";
                default: return null;
            }
        }

        /// <summary>
        /// Compares the exact message including its final period. Any difference gives null, and
        /// the caller falls back to Failure.
        /// </summary>
        private static string QueueError(string json)
        {
            IDictionary<string, object> response;
            try { response = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            if (response == null) return null;
            switch (Field(response, "message"))
            {
                case "This appointment is already in the queue.":
                    return "L’arrivée pour ce rendez-vous est déjà enregistrée.";
                case "This patient is already in the queue.":
                    return "Ce patient est déjà dans la file d’attente.";
                case "This room is not available today.":
                case "This room has no available responsible staff member today.":
                    return "Aucun responsable n’est disponible dans cette salle aujourd’hui.";
                case "This staff member already has a patient in care.":
                    return "Ce praticien prend déjà en charge un patient.";
                case "This action is not available for the current queue status.":
                    return "Le statut de cette arrivée a changé. Actualisez la file.";
                default: return null;
            }
        }

        /// <summary>
        /// Returns null when the body cannot be parsed or is not an object, and an empty string
        /// when it has no string code.
        /// </summary>
        private static string ResponseCode(string json)
        {
            try
            {
                IDictionary<string, object> response =
                    new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
                return response == null ? null : Field(response, "code");
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Shared by communications and document delivery. Unknown codes give null so the caller
        /// keeps checking.
        /// </summary>
        private static string CommunicationError(string json)
        {
            switch (ResponseCode(json))
            {
                case "delivery_too_large":
                    return "Les pièces jointes dépassent 8 Mo. Sélectionnez moins de documents.";
                case "delivery_recipient_changed":
                    return "L’adresse du patient a changé. Rouvrez le formulaire avant d’envoyer.";
                case "delivery_billing_changed":
                    return "La facture a changé. Rouvrez le formulaire pour voir sa dernière version.";
                case "delivery_source_changed":
                case "delivery_session_changed":
                    return "La séance ou les documents ont changé. Vérifiez la sélection.";
                case "delivery_in_progress":
                    return "Cet envoi est déjà en cours.";
                case "delivery_uncertain":
                    return "La réception n’a pas pu être confirmée. Vérifiez l’envoi auprès du cabinet avant de le répéter.";
                case "delivery_rejected":
                    return "Le serveur de messagerie a refusé l’envoi. Vérifiez sa configuration.";
                case "delivery_invalid":
                    return "Vérifiez la sélection des pièces et la confirmation de l’envoi.";
                case "opted_out":
                    return "Le patient a refusé le contact par e-mail.";
                case "campaign_changed": case "campaign_locked":
                    return "Ce brouillon a changé. Rouvrez-le depuis les brouillons et envois.";
                case "campaign_invalid_schedule": case "campaign_ambiguous_schedule":
                    return "Choisissez une date et une heure valides dans le fuseau du cabinet.";
                case "campaign_schedule_in_past":
                    return "Choisissez une date et une heure d’envoi à venir.";
                case "campaign_empty_audience": case "campaign_invalid_audience":
                    return "Vérifiez les patients sélectionnés dans le calendrier.";
                case "messaging_sender_not_ready":
                    return "L’expéditeur de ce canal n’est pas disponible. Le brouillon reste enregistré.";
                case "action_event_required":
                    return "Ce modèle contient un lien ou une date de rendez-vous. Sélectionnez l’action correspondante.";
                case "action_whatsapp_link_required":
                    return "Choisissez un modèle WhatsApp approuvé qui contient le lien d’action.";
                default: return null;
            }
        }

        /// <summary>
        /// Failures that reach this point get a fixed message per status, and any status not listed
        /// gets the generic one. Tokened 401s are handled before this, so the 401 text speaks of
        /// credentials.
        /// </summary>
        private static ClinicException Failure(HttpStatusCode status)
        {
            string message;
            switch ((int)status)
            {
                case 401: message = "Identifiant ou mot de passe incorrect."; break;
                case 403: message = "Votre compte ne dispose pas de cet accès."; break;
                case 404: message = "Ce dossier est introuvable."; break;
                case 422: message = "Vérifiez le cabinet associé à ce compte."; break;
                case 429: message = "Trop de tentatives. Réessayez plus tard."; break;
                default: message = "Le service local n’a pas pu traiter la demande."; break;
            }
            return new ClinicException(message, status);
        }

        /// <summary>
        /// Clears the token locally without calling logout on the server, then disposes both shared
        /// clients.
        /// </summary>
        public void Dispose()
        {
            Volatile.Write(ref session, null);
            http.Dispose();
            assistantHttp.Dispose();
        }

        /// <summary>
        /// Sends the identifier untrimmed with the locale and no token. A 503 on this exact path
        /// gets a specific message in RequestAsync.
        /// </summary>
        internal Task RequestRecoveryAsync(string identifier)
        {
            string body = new JavaScriptSerializer().Serialize(new
            {
                identifier = identifier, locale = NativeLanguage.Code
            });
            return RequestAsync(HttpMethod.Post, "api/password/desktop/request", body, null, CancellationToken.None);
        }

        /// <summary>
        /// A 422 on this exact path is reported as an invalid, expired or used code.
        /// </summary>
        internal Task ResetPasswordAsync(string token, string password)
        {
            string body = new JavaScriptSerializer().Serialize(new { token = token, password = password });
            return RequestAsync(HttpMethod.Post, "api/password/reset", body, null, CancellationToken.None);
        }

        /// <summary>
        /// A null email becomes empty after trimming, which starts a login that names no account.
        /// </summary>
        public Task LoginWithPasskeyAsync(IntPtr owner, string email)
        {
            return UsePasskeyAsync(owner, false, (email ?? "").Trim());
        }

        /// <summary>
        /// The email is taken from the signed-in profile inside UsePasskeyAsync.
        /// </summary>
        public Task RegisterPasskeyAsync(IntPtr owner)
        {
            return UsePasskeyAsync(owner, true, "");
        }

        /// <summary>
        /// Runs the options request and then the result request on a private client with cookies
        /// enabled. The proof in between comes from WindowsPasskeys. Only a plain login stores a
        /// new session, taken from the access_token cookie.
        /// </summary>
        internal async Task<IDictionary<string, object>> UsePasskeyAsync(
            IntPtr owner, bool register, string email, bool recover = false)
        {
            // Both checks run before any network call.
            if (!WindowsPasskeys.IsSupported)
                throw new InvalidOperationException("Les clés d’accès sont indisponibles sur cette version de Windows.");
            if (owner == IntPtr.Zero) throw new InvalidOperationException("La fenêtre du cabinet est indisponible.");

            // Enrollment is always tied to the already authenticated account rather than to an active login.
            string requestSession = register ? ActiveSession() : null;
            if (register)
            {
                // Registration fails as unexpected data when the profile has no string email.
                object profile = await RequestAsync(HttpMethod.Get, "api/me", null, requestSession, CancellationToken.None);
                email = Field(Map(profile), "email");
                if (email.Length == 0) throw InvalidData();
            }

            // A fresh cookie container per call means cookies set by the options reply are sent
            // with the result request and never reach the shared clients, which keep cookies off.
            // Timeout and base address are copied from http.
            CookieContainer cookies = new CookieContainer();
            using (HttpClientHandler handler = new HttpClientHandler {
                UseCookies = true, CookieContainer = cookies,
                UseProxy = false, AllowAutoRedirect = false })
            using (HttpClient requester = new HttpClient(handler)
                { BaseAddress = http.BaseAddress, Timeout = http.Timeout })
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string prefix = register ? "api/webauthn/register/" : "api/webauthn/login/";
                // An empty email sends an empty JSON object.
                string body = email.Length == 0 ? "{}" : serializer.Serialize(new { email = email });
                IDictionary<string, object> options = Map(await RequestAsync(
                    HttpMethod.Post, prefix + "options", body, requestSession,
                    CancellationToken.None, requester));
                // A named login with no entries that CredentialIds finds under allowCredentials
                // stops before any Windows prompt.
                if (!register && email.Length != 0
                    && WindowsPasskeys.CredentialIds(options, "allowCredentials").Length == 0)
                    throw new InvalidOperationException("Aucune clé d’accès disponible pour ce compte.");
                // The header is added after the options request, so only the result request
                // carries it. userVerification is changed in the options before the proof is
                // built.
                if (recover)
                {
                    options["userVerification"] = "required";
                    requester.DefaultRequestHeaders.Add("X-CyteRel-Recovery", "password");
                }
                string origin = passkeyOrigin;
                // CreateProof runs through Task.Run, so it does not run on the calling thread.
                object proof = await Task.Run(() =>
                    WindowsPasskeys.CreateProof(owner, register, origin, options));
                IDictionary<string, object> result = Map(await RequestAsync(
                    HttpMethod.Post, prefix + "result", serializer.Serialize(proof),
                    requestSession, CancellationToken.None, requester));
                // Any status other than "ok" counts as unexpected data, even after a successful
                // HTTP status.
                if (Field(result, "status") != "ok") throw InvalidData();
                // Registration and recovery leave the session as it was. Only a plain login
                // replaces it.
                if (!register && !recover)
                {
                    // Reads the cookie for the service's base address. A missing or empty value is
                    // treated as unexpected data.
                    Cookie access = cookies.GetCookies(http.BaseAddress)["access_token"];
                    if (access == null || string.IsNullOrEmpty(access.Value)) throw InvalidData();
                    Volatile.Write(ref session, access.Value);
                }
                // Registration, recovery and login all return the parsed result map to the caller.
                return result;
            }
        }
    }
}
