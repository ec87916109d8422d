/*
 * Talks to a central inventory server over HTTP with JSON bodies. The static login posts
 * credentials and returns an access token along with user and client details. Instances hold a
 * token and send it as a Bearer header when they look up an order number's targets or upload a PDF
 * and a JSON document as multipart form data. Every response passes through one shared check that
 * turns a non-success status into a WorkException. That exception carries the server's code and
 * message when the error body parses as JSON, and the numeric status otherwise.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.Explorer.Core.Inventory;

/// <summary>
/// Der gemeinsame Endpunkt (Authentifizierung) mit dem zentralen
/// Inventar (Bestellung auflösen, Belege hochschieben).
/// </summary>
public sealed class WorkClient
{
    /// <summary>
    /// Web defaults map camelCase JSON names such as accessToken onto the PascalCase record
    /// properties, matching case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _token;

    public WorkClient(HttpClient http, string endpoint, string token)
    {
        _http = http;
        _token = token;
        Endpoint = endpoint.TrimEnd('/');
    }

    /// <summary>Die ins Assembly eingebettete Inventar-Adresse; null, wenn keine hinterlegt ist.</summary>
    public static string? ConfiguredServer()
        => NormalizeServer(typeof(WorkClient).Assembly
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), inherit: false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "DalsarioInventarServer")?.Value);

    /// <summary>Absolute http(s)-Adresse ohne abschließenden Schrägstrich; null wenn unbrauchbar.</summary>
    public static string? NormalizeServer(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim().TrimEnd('/');
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http" && uri.Host.Length > 0
            ? trimmed
            : null;
    }

    public string Endpoint { get; }

    /// <summary>Anmeldung am Inventar; das liefert das Zugriffstoken.</summary>
    public static async Task<WorkLogin> LoginAsync(
        HttpClient http, string endpoint, string user, string password,
        string device, string version, CancellationToken ct)
    {
        // The method is static because no token exists yet, so the endpoint is trimmed here rather
        // than through the constructor.
        using var response = await http.PostAsJsonAsync(
            endpoint.TrimEnd('/') + "/api/itdoc/agent/login",
            new { username = user, password, source = "DALSARIO.Explorer", device, version = $"DALSARIO.Explorer {version}" },
            Json, ct);
        // The status is checked before the body is read, so a rejected login surfaces as a
        // WorkException and not as a failed parse of an error body.
        await EnsureAsync(response, ct);
        var body = await response.Content.ReadFromJsonAsync<LoginResponse>(Json, ct)
                   ?? throw new WorkException("empty", "Leere Antwort.");
        // The name falls back from a non-empty DisplayName to the server's Username, then to the
        // user name that was passed in.
        return new WorkLogin(body.AccessToken, body.ExpiresAt,
            body.User?.DisplayName is { Length: > 0 } name ? name : body.User?.Username ?? user,
            body.Mandant?.Title);
    }

    public async Task<WorkLookup> LookupAsync(string number, string? hardwareUuid, CancellationToken ct)
    {
        // Both values are URL-escaped, and the hardwareUuid parameter is left out entirely when it
        // is null or blank.
        var url = $"{Endpoint}/api/explorer/inventory/lookup?number={Uri.EscapeDataString(number)}"
                  + (string.IsNullOrWhiteSpace(hardwareUuid) ? "" : $"&hardwareUuid={Uri.EscapeDataString(hardwareUuid)}");
        // Authorized throws before anything is sent if no token is held.
        using var request = Authorized(HttpMethod.Get, url);
        using var response = await _http.SendAsync(request, ct);
        await EnsureAsync(response, ct);
        var body = await response.Content.ReadFromJsonAsync<LookupResponse>(Json, ct);
        // A null body or missing Targets yields an empty list rather than null.
        return new WorkLookup(body?.Number, body?.Targets ?? []);
    }

    public async Task<WorkAttachResult> AttachAsync(
        string number, string? hardwareUuid, string inventoryNumber,
        byte[] pdf, string pdfName, string json, string jsonName, CancellationToken ct)
    {
        // Disposing the multipart form also disposes the parts added to it below.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(number), "number" },
            { new StringContent(inventoryNumber), "inventoryNumber" }
        };
        if (!string.IsNullOrWhiteSpace(hardwareUuid))
            form.Add(new StringContent(hardwareUuid), "hardwareUuid");
        var pdfContent = new ByteArrayContent(pdf);
        pdfContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        form.Add(pdfContent, "pdf", pdfName);
        // The JSON text is sent as UTF-8 bytes with an explicit content type, as a file part under
        // the given name.
        var jsonContent = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(json));
        jsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        form.Add(jsonContent, "json", jsonName);

        using var request = Authorized(HttpMethod.Post, Endpoint + "/api/explorer/inventory/attach");
        request.Content = form;
        using var response = await _http.SendAsync(request, ct);
        await EnsureAsync(response, ct);
        var body = await response.Content.ReadFromJsonAsync<AttachResponse>(Json, ct);
        // Missing lists in the response default to empty.
        return new WorkAttachResult(body?.Attached ?? [], body?.Problems ?? []);
    }

    /// <summary>
    /// An empty token throws the same exception type as a server rejection, with status 401, so
    /// callers handle both alike.
    /// </summary>
    private HttpRequestMessage Authorized(HttpMethod method, string url)
    {
        if (string.IsNullOrEmpty(_token))
            throw new WorkException("invalid_token", "Nicht angemeldet.", HttpStatusCode.Unauthorized);
        return new HttpRequestMessage(method, url)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _token) }
        };
    }

    private static async Task EnsureAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        ErrorResponse? error = null;
        try
        {
            // Bodies that are not JSON, such as an HTML error page, throw one of the caught
            // exceptions and fall back to the status. For a 404 "Not Found" this gives code "404"
            // and message "404 Not Found".
            error = await response.Content.ReadFromJsonAsync<ErrorResponse>(Json, ct);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        { /* kein JSON zu lesen: der Status muss reichen */ }
        throw new WorkException(
            error?.Code ?? ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture),
            error?.Message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}",
            response.StatusCode);
    }

    private sealed record LoginResponse(
        string? AccessToken,
        DateTime? ExpiresAt,
        LoginUser? User,
        LoginMandant? Mandant);

    private sealed record LoginUser(
        string? Username,
        string? DisplayName);

    private sealed record LoginMandant(
        string? Title);

    private sealed record LookupResponse(
        string? Number,
        List<WorkTarget>? Targets);

    private sealed record AttachResponse(
        List<WorkTarget>? Attached,
        List<string>? Problems);

    /// <summary>
    /// Error body shape; either field may be absent and then falls back to the status.
    /// </summary>
    private sealed record ErrorResponse(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message);
}
