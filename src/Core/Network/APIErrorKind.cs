/*
 * Categories of failure an API request can report to its caller.
 */
namespace MideVio.Core.Network;

public enum APIErrorKind
{
    InvalidURL, NoData, DecodingError, ServerError, NetworkError, Unauthorized, RateLimited
}
