/*
 * The HTTP sink's JSON client, with the given headers (an API key, for example) sent on every post.
 */
using System.Collections.Generic;
using System.Net.Http;
using Serilog.Sinks.Http.HttpClients;

namespace Welsavel.CommonLogger
{
    public class HttpClientWithApiKey : JsonHttpClient
    {
        public HttpClientWithApiKey(Dictionary<string, string> headers) : base(CreateClient(headers))
        {
        }

        static HttpClient CreateClient(Dictionary<string, string> headers)
        {
            var client = new HttpClient();
            foreach (var header in headers)
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }

            return client;
        }
    }
}
