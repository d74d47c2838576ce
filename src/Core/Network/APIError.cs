/*
 * Represents network-layer failures as one exception type tagged with a kind and a status code.
 * Instances come only from the static factories, since the constructor is private; each fixes the
 * kind, builds a Spanish message and may keep the cause as the inner exception. Friendly maps any
 * exception to a short Spanish phrase, matching kind and status in order, so 5xx and 403 server
 * errors get their own wording before the generic server case.
 */
using System;

namespace MideVio.Core.Network;

public sealed class APIError : Exception
{
    public APIErrorKind Kind { get; }
    /// <summary>
    /// Stays 0 unless the factory passes one: Server uses its code, Unauthorized 401, RateLimited
    /// 429.
    /// </summary>
    public int         StatusCode { get; }

    private APIError(APIErrorKind kind, string message, int statusCode = 0, Exception inner = null)
        : base(message, inner)
    {
        Kind       = kind;
        StatusCode = statusCode;
    }

    // MARK: Convenience factories

    public static APIError InvalidURL()  => new(APIErrorKind.InvalidURL,  "URL no válida");
    public static APIError NoData()      => new(APIErrorKind.NoData,      "Sin datos del servidor");
    public static APIError Decoding(Exception e) => new(APIErrorKind.DecodingError, $"Error de datos: {e.Message}", inner: e);
    /// <summary>
    /// A null msg reads "Desconocido"; Server(503, null) then gets Friendly's 5xx phrase.
    /// </summary>
    public static APIError Server(int code, string msg) => new(APIErrorKind.ServerError, $"Error del servidor ({code}): {msg ?? "Desconocido"}", code);
    public static APIError Network(Exception e) => new(APIErrorKind.NetworkError, $"Error de red: {e.Message}", inner: e);
    public static APIError Unauthorized()  => new(APIErrorKind.Unauthorized, "Sesión expirada. Vincula el dispositivo de nuevo.", statusCode: 401);
    public static APIError RateLimited()   => new(APIErrorKind.RateLimited,  "Demasiadas solicitudes. Espera un momento.", statusCode: 429);

    // Map an exception to a phrasing the operator can read aloud on a call.
    public static string Friendly(Exception e) => e switch
    {
        APIError { Kind: APIErrorKind.NetworkError }              => "no hay conexión con el servidor",
        APIError { Kind: APIErrorKind.Unauthorized }              => "la sesión ha caducado; vuelve a vincular este ordenador",
        APIError { Kind: APIErrorKind.RateLimited }               => "demasiadas acciones seguidas; espera un momento",
        APIError { Kind: APIErrorKind.ServerError, StatusCode: >= 500 } => "el servidor no responde bien; inténtalo de nuevo",
        APIError { Kind: APIErrorKind.ServerError, StatusCode: 403 }    => "no está permitido desde esta extensión",
        APIError { Kind: APIErrorKind.ServerError }               => "la centralita no lo ha aceptado",
        APIError { Kind: APIErrorKind.DecodingError }             => "el servidor respondió algo inesperado",
        _ => "error inesperado",
    };
}
