/*
 * Normalises the feed text the user typed into an absolute http or https address, points the
 * process-wide HttpClient proxy at the system settings, and turns network exceptions into short
 * sentences for the user. Resolve runs before Parse, and Parse rejects anything that is still not
 * a web address.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ElteRel.Core
{
    /// <summary>
    /// Turns what the user typed as the feed into an address, and network failures into a
    /// sentence. No feed is built in.
    /// </summary>
    public static class FeedAddress
    {
        public static string? Resolve(string? raw)
        {
            var feed = raw?.Trim();
            if (string.IsNullOrEmpty(feed))
                return null;
            return feed.Contains("://", StringComparison.Ordinal) ? feed : "https://" + feed;
        }

        /// <summary>
        /// Blank or whitespace-only input gives "" instead of null.
        /// </summary>
        public static string ResolveOrDefault(string? raw) => Resolve(raw) ?? "";

        public static Uri Parse(string feed)
        {
            // Relative addresses and other schemes, such as ftp or file, fail here.
            if (Uri.TryCreate(feed, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return uri;
            throw new ManifestException($"\"{feed}\" is not a web address (http or https).");
        }

        /// <summary>
        /// Players behind a company proxy reach the feed the way their browser does.
        /// </summary>
        public static void ConfigureNetworkDefaults()
        {
            var proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            HttpClient.DefaultProxy = proxy;
        }

        /// <summary>
        /// A task that failed with a single exception reports it inside an AggregateException, and
        /// unwrapping it lets the patterns below match the real type.
        /// </summary>
        public static Exception UnwrapException(Exception exception) =>
            exception is AggregateException { InnerExceptions.Count: 1 } aggregate ? aggregate.InnerExceptions[0] : exception;

        public static string DescribeNetworkError(Exception exception)
        {
            exception = UnwrapException(exception);
            return exception switch
            {
                HttpRequestException { StatusCode: { } status } =>
                    $"The server answered {(int)status} ({status}).",
                HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError } or
                    HttpRequestException { InnerException: SocketException } =>
                    "The server could not be reached. Check the address and your connection.",
                TimeoutException or System.Threading.Tasks.TaskCanceledException =>
                    "The connection timed out.",
                _ => exception.Message
            };
        }
    }
}
