/*
 * Sends JSON requests to a validated base API address and turns the replies into dictionaries or
 * typed errors. The constructor validates the root once with EndpointValidator and builds one
 * HttpClient that does not follow redirects. SendAsync checks the relative path and headers, then
 * sends under a 10-second limit. It refuses 3xx replies, reads the body up to a byte cap and
 * deserializes it as a JSON object. On a non-success status, FindErrorCode extracts a machine code
 * and Describe maps it to a Spanish user message, and both travel in an ApiException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GalnelixBusiness
{
    /// <summary>
    /// Carries the HTTP status and a machine-readable code alongside the display message;
    /// size-limit failures use status 0.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public int StatusCode { get; private set; }
        public string Code { get; private set; }

        public ApiException(int status, string code, string message)
            : base(message)
        {
            StatusCode = status;
            Code = code;
        }
    }

    public static class EndpointValidator
    {
        public static Uri Validate(string value)
        {
            string input = (value ?? "").Trim();
            Uri uri;
            if (input.Length == 0 || input.Length > 2048 || input.Any(char.IsControl) || input.Contains("\\") ||
                !Uri.TryCreate(input, UriKind.Absolute, out uri) || !uri.IsWellFormedOriginalString() ||
                uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
                uri.AbsolutePath != "/" || uri.Port < 1 || uri.Port > 65535)
            {
                throw new ArgumentException("Usa la dirección base de la API, sin rutas, credenciales ni parámetros.");
            }

            if (uri.Scheme == Uri.UriSchemeHttps)
                return uri;
            if (uri.Scheme == Uri.UriSchemeHttp &&
                Regex.IsMatch(input, @"^http://(?:localhost|127\.0\.0\.1|\[::1\])(?::[0-9]{1,5})?/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return uri;
            }
            throw new ArgumentException("La API requiere HTTPS válido. HTTP solo está permitido en localhost, 127.0.0.1 o [::1].");
        }
    }

    public sealed class ApiTransport : IDisposable
    {
        /// <summary>
        /// Default response cap of 1 MiB (1048576 bytes).
        /// </summary>
        private const int MaxBody = 1024 * 1024;
        private readonly HttpClient client;
        private readonly Uri root;

        public Uri BaseUri { get { return root; } }

        public ApiTransport(string endpoint) : this(endpoint, null)
        {
        }

        /// <summary>
        /// A supplied testHandler replaces the default handler. Passing true to HttpClient means
        /// the handler is disposed with the client. The default handler turns off automatic
        /// redirects so SendAsync sees 3xx replies itself.
        /// </summary>
        public ApiTransport(string endpoint, HttpMessageHandler testHandler)
        {
            root = EndpointValidator.Validate(endpoint);
            HttpMessageHandler handler = testHandler ?? new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            client = new HttpClient(handler, true);
            client.Timeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Same as the full overload with no idempotency key.
        /// </summary>
        public Task<Dictionary<string, object>> SendAsync(HttpMethod method, string path, object payload, string sessionToken, CancellationToken cancellationToken)
        {
            return SendAsync(method, path, payload, sessionToken, null, cancellationToken);
        }

        public async Task<Dictionary<string, object>> SendAsync(
            HttpMethod method, string path, object payload, string sessionToken,
            string idempotencyKey, CancellationToken cancellationToken)
        {
            // The path must be relative: no leading slash, colon, "..", backslash, control
            // characters, query or fragment. This keeps new Uri(root, path) from switching scheme
            // or host or climbing above the root.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith("/", StringComparison.Ordinal) ||
                path.Contains(":") || path.Contains("..") || path.Contains("\\") ||
                path.Any(char.IsControl) || path.Contains("?") || path.Contains("#"))
            {
                throw new ArgumentException("Ruta de API no válida.");
            }

            // GET requests to an exchange's receiver or operator resource, identified by a
            // 36-character hex-and-hyphen id, get a larger body cap. Every other request is capped
            // at MaxBody.
            int responseLimit = method == HttpMethod.Get && Regex.IsMatch(path, @"\Av1/exchanges/[A-Za-z0-9_-]{1,128}/(?:receiver|operator)/[0-9a-fA-F-]{36}\z")
                ? 1400152 : MaxBody;
            using (HttpRequestMessage request = new HttpRequestMessage(method, new Uri(root, path)))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The key must parse as a GUID and is re-sent in canonical "D" form, so "{…}"
                // braces around it are dropped.
                if (!string.IsNullOrEmpty(idempotencyKey))
                {
                    Guid requestId;
                    if (!Guid.TryParse(idempotencyKey, out requestId))
                        throw new ArgumentException("Identificador de solicitud no válido.");
                    request.Headers.Add("Idempotency-Key", requestId.ToString("D"));
                }
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    // Tokens are limited to 2048 characters, each between 33 and 126 (printable
                    // ASCII without space).
                    if (sessionToken.Length > 2048 || sessionToken.Any(c => c <= 32 || c >= 127))
                        throw new ArgumentException("Token de sesión no válido.");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                }
                // A null payload sends no body; otherwise the payload goes as UTF-8 JSON.
                if (payload != null)
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    request.Content = new StringContent(serializer.Serialize(payload), Encoding.UTF8, "application/json");
                }

                // The linked source fires on the caller's token or after 10 seconds, and one token
                // covers both sending and reading the body.
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    // ResponseHeadersRead returns once headers arrive, so the body is consumed
                    // only through ReadBounded's limit.
                    using (HttpResponseMessage response = await client
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                        .ConfigureAwait(false))
                    using (CancellationTokenRegistration unblock = timeout.Token.Register(response.Dispose))
                    {
                        // Since redirects are disabled, any 3xx is reported instead of followed.
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                            throw new ApiException((int)response.StatusCode, "redirect_refused", "La API devolvió una redirección. Comprueba su dirección; no se siguió el enlace.");

                        string bodyText = await ReadBounded(response.Content, responseLimit, timeout.Token).ConfigureAwait(false);
                        Dictionary<string, object> body;
                        try
                        {
                            // An empty body becomes an empty dictionary. JSON that is not an
                            // object, such as an array or a number, casts to null and is raised as
                            // InvalidDataException. That exception and any parse error are
                            // rethrown as invalid_response.
                            body = string.IsNullOrEmpty(bodyText) ? new Dictionary<string, object>() :
                                new JavaScriptSerializer { MaxJsonLength = responseLimit, RecursionLimit = 24 }.DeserializeObject(bodyText) as Dictionary<string, object>;
                            if (body == null) throw new InvalidDataException();
                        }
                        catch
                        {
                            throw new ApiException((int)response.StatusCode, "invalid_response", "La API devolvió una respuesta que no se pudo interpretar.");
                        }

                        // Error replies with a valid JSON body still throw, carrying the extracted
                        // code and its message.
                        if (!response.IsSuccessStatusCode)
                        {
                            string code = FindErrorCode(body);
                            throw new ApiException((int)response.StatusCode, code, Describe((int)response.StatusCode, code));
                        }
                        return body;
                    }
                }
            }
        }

        /// <summary>
        /// Rejects early when the declared Content-Length exceeds the limit, then counts bytes in 8
        /// KB chunks in case the header is absent or wrong. With limit 1048576, 128 full chunks
        /// reach exactly the limit and one more byte throws. The final decode throws on invalid
        /// UTF-8 instead of substituting characters.
        /// </summary>
        private static async Task<string> ReadBounded(HttpContent content, int limit, CancellationToken cancellationToken)
        {
            if (content == null) return "";
            long? length = content.Headers.ContentLength;
            if (length.HasValue && length.Value > limit)
                throw new ApiException(0, "response_too_large", "La respuesta de la API supera el límite permitido.");
            using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var bounded = new MemoryStream())
            {
                var buffer = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    if (bounded.Length + read > limit)
                        throw new ApiException(0, "response_too_large", "La respuesta de la API supera el límite permitido.");
                    bounded.Write(buffer, 0, read);
                }
                return new UTF8Encoding(false, true).GetString(bounded.ToArray());
            }
        }

        /// <summary>
        /// Checks a top-level "code" string first, then "error" as a string, then "error.code", and
        /// falls back to "request_rejected". For example, {"error":{"code":"receiver_busy"}} yields
        /// "receiver_busy".
        /// </summary>
        private static string FindErrorCode(Dictionary<string, object> value)
        {
            object code;
            if (value.TryGetValue("code", out code) && code is string) return (string)code;
            object error;
            if (value.TryGetValue("error", out error))
            {
                if (error is string) return (string)error;
                var nested = error as Dictionary<string, object>;
                if (nested != null && nested.TryGetValue("code", out code) && code is string) return (string)code;
            }
            return "request_rejected";
        }

        /// <summary>
        /// Matching ignores case, and several aliases share one message. Unknown codes fall back on
        /// the status: 401, 403, 409 or 429, and 500 and above. Anything else gets a generic text,
        /// so "request_rejected" with 404 gives "La API rechazó la solicitud (HTTP 404)."
        /// </summary>
        private static string Describe(int status, string code)
        {
            switch (code.ToLowerInvariant())
            {
                case "device_limit":
                case "device_limit_reached":
                case "device_cap_exceeded": return "La cuenta ya alcanzó sus cinco dispositivos. Cierra sesión en uno de los otros equipos.";
                case "connection_limit":
                case "session_limit":
                case "session_limit_reached":
                case "global_session_limit": return "La cuenta ya tiene tres solicitudes reservadas entre todos sus dispositivos. Libera una antes de abrir otra.";
                case "invalid_credentials":
                case "invalid_token":
                case "unauthorized": return "No se pudo validar el correo o token piloto. Revisa las credenciales de la cuenta.";
                case "membership_required":
                case "membership_inactive":
                case "subscription_inactive": return "La cuenta no tiene una membresía activa para iniciar conexiones.";
                case "email_unverified":
                case "email_not_verified": return "El correo de la cuenta debe estar verificado antes de iniciar conexiones.";
                case "receiver_not_found": return "Comprueba el ID que aparece en el equipo receptor.";
                case "invalid_receiver": return "El ID de este equipo ha caducado. Genera otro para volver a recibir asistencia.";
                case "receiver_busy": return "El equipo ya está atendiendo otra solicitud.";
                case "receiver_limit": return "El servidor ha alcanzado su capacidad de recepción. Inténtalo de nuevo en un minuto.";
                case "control_denied": return "El receptor ha autorizado solo la vista.";
                case "receiver_permission_required": return "La solicitud necesita la autorización del receptor. No hay una conexión de vídeo abierta.";
                case "engine_not_integrated": return "El motor receptor no está integrado. No se creó una reserva ni se inició una conexión de vídeo.";
                case "expired_login": return "El acceso de este dispositivo venció. Vuelve a iniciar sesión en la cuenta.";
                case "idempotency_conflict": return "La API recibió una solicitud repetida con otros datos. Actualiza el estado antes de intentarlo de nuevo.";
                case "device_already_logged_in": return "Este PC ya tiene un acceso activo. Reintenta con la misma solicitud o espera a que venza el acceso anterior.";
                case "resource_expired": return "El acceso o la solicitud ya venció. Actualiza el estado global de la cuenta.";
                case "wrong_device": return "Ese recurso pertenece a otro PC. Solo su propio acceso puede renovarlo.";
            }
            if (status == 401) return "La sesión de cuenta ya no es válida. Vuelve a iniciar sesión.";
            if (status == 403) return "La cuenta no tiene permiso para esa operación.";
            if (status == 409 || status == 429) return "No se pudo reservar el cupo. Actualiza los dispositivos y solicitudes de la cuenta.";
            if (status >= 500) return "La API no pudo completar la operación. Inténtalo de nuevo.";
            return "La API rechazó la solicitud (HTTP " + status + ").";
        }

        /// <summary>
        /// Disposing the client also disposes its handler.
        /// </summary>
        public void Dispose()
        {
            client.Dispose();
        }
    }
}
