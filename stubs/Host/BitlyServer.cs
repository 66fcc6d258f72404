// Stand-in for Bitly: answers /v3/shorten?access_token=…&longUrl=… in Bitly's v3 JSON form and shortens for real
// (the same long link gets the same hash; the short link redirects to it); a wrong access token gets an error status.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace PowerMarketingAutomation.Host
{
    public class BitlyServer : LoopbackServer
    {
        private readonly string _accessToken;
        /// <summary>
        /// Links last only as long as this object, whereas Bitly keeps the links it makes.
        /// </summary>
        private readonly Dictionary<string, string> _links = new Dictionary<string, string>();

        public BitlyServer(string accessToken) : base(false)
        {
            _accessToken = accessToken;
        }

        protected override Task Handle(HttpContext context)
        {
            // Short links share the API's host here, while Bitly serves them on a separate short
            // domain.
            if (context.Request.Path != "/v3/shorten")
            {
                string longUrl;
                lock (_links)
                    _links.TryGetValue(context.Request.Path.Value.TrimStart('/'), out longUrl);
                if (longUrl == null)
                    context.Response.StatusCode = 404;
                else
                    context.Response.Redirect(longUrl, true);
                return Task.CompletedTask;
            }

            object answer;
            if (context.Request.Query["access_token"] != _accessToken)
            {
                answer = new { status_code = "500", status_txt = "INVALID_ARG_ACCESS_TOKEN", data = (object)null };
            }
            else
            {
                string longUrl = context.Request.Query["longUrl"];
                var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(longUrl))).Substring(0, 7).ToLowerInvariant();
                bool isNew;
                lock (_links)
                    isNew = _links.TryAdd(hash, longUrl);
                answer = new
                {
                    status_code = "200",
                    status_txt = "OK",
                    data = new { url = Address + "/" + hash, hash, global_hash = hash, long_url = longUrl, new_hash = isNew ? 1 : 0 }
                };
            }
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(JsonSerializer.Serialize(answer));
        }
    }
}
