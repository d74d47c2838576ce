using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MideVio.Core.Conversations;
using MideVio.Core.Operator;
using MideVio.Core.Storage;

namespace MideVio.Core.Network;

/// <summary>
/// JSON client of the paired server: bearer token, <see cref="Json.Options"/>, failures as
/// <see cref="APIError"/>. In demo mode the demo worlds answer the routes they serve.
/// </summary>
public sealed class APIClient
{
    public static APIClient Shared { get; } = new();

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private APIClient() { }

    public Task<T> Get<T>(APIEndpoint endpoint, IDictionary<string, string>? query = null) =>
        Send<T>(endpoint, HttpMethod.Get, null, query);

    public Task<T> Post<T>(APIEndpoint endpoint, object? body) => Send<T>(endpoint, HttpMethod.Post, body, null);

    public Task<T> Put<T>(APIEndpoint endpoint, object? body) => Send<T>(endpoint, HttpMethod.Put, body, null);

    /// <summary>Sends with the endpoint's own verb.</summary>
    public Task<T> Request<T>(APIEndpoint endpoint, object? body = null, IDictionary<string, string>? query = null) =>
        Send<T>(endpoint, endpoint.Method, body, query);

    private async Task<T> Send<T>(APIEndpoint endpoint, HttpMethod method, object? body,
        IDictionary<string, string>? query)
    {
        if (DemoMode.Shared.IsActive
            && (OperatorDemoData.Response(endpoint, body) ?? ConversationsDemoData.Response(endpoint, body)) is { } demo)
            return Decode<T>(demo);

        var path = endpoint.Path;
        if (query is { Count: > 0 })
            path += (path.Contains('?') ? "&" : "?") + string.Join("&",
                query.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));
        if (!Uri.TryCreate(APIConfig.BaseURL + path, UriKind.Absolute, out var url)) throw APIError.InvalidURL();

        using var request = new HttpRequestMessage(method, url);
        if (KeychainManager.Shared.Get(KeychainManager.Key.AuthToken) is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json.Options),
                Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        string text;
        try
        {
            response = await _http.SendAsync(request);
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception e) { throw APIError.Network(e); }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw APIError.Unauthorized();
            if ((int)response.StatusCode == 429) throw APIError.RateLimited();
            if (!response.IsSuccessStatusCode) throw APIError.Server((int)response.StatusCode, text);
        }
        return Decode<T>(text);
    }

    private static T Decode<T>(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw APIError.NoData();
        try { return JsonSerializer.Deserialize<T>(text, Json.Options) ?? throw APIError.NoData(); }
        catch (JsonException e) { throw APIError.Decoding(e); }
    }
}
