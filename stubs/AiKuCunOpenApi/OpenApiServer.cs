// Stand-in for the AiKuCun open platform, for tests and tries on this machine. It checks the
// sign and answers the two order-security interfaces with its own cipher and search index.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace AiKuCunOpenApi
{
    /// <summary>
    /// Answers POST …/route/rest on an HttpListener prefix, for the shops whose appid and secret
    /// it is given.
    /// </summary>
    public class OpenApiServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly IDictionary<string, string> _secrets;

        public OpenApiServer(string prefix, IDictionary<string, string> secrets)
        {
            _listener.Prefixes.Add(prefix);
            _secrets = secrets;
        }
        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }
        public void Stop()
        {
            _listener.Close();
        }
        /// <summary>
        /// AES-CBC with the SHA-256 of the secret as key; the random IV stands in front, all in
        /// Base64.
        /// </summary>
        public static string Encrypt(string secret, string text)
        {
            using (var aes = CreateAes(secret))
            {
                return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)).ToArray());
            }
        }
        /// <summary>
        /// HMAC-SHA256 of the value with the secret, lowercase hex: equal values give equal indexes.
        /// </summary>
        public static string SearchIndex(string secret, string value)
        {
            return Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(value)));
        }
        private static Aes CreateAes(string secret)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
            return aes;
        }
        private static string Decrypt(string secret, string cipherText)
        {
            try
            {
                byte[] data = Convert.FromBase64String(cipherText);
                using (var aes = CreateAes(secret))
                {
                    return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is CryptographicException)
            {
                return null;
            }
        }
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                string answer;
                if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/route/rest"))
                {
                    context.Response.StatusCode = 404;
                    answer = Error("404", "not found");
                }
                else
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    try
                    {
                        answer = Answer(context.Request.QueryString, body);
                    }
                    catch (Exception ex)
                    {
                        answer = Error("500", ex.Message);
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
        private string Answer(NameValueCollection query, string body)
        {
            string appid = query["appid"];
            if (appid == null || !_secrets.TryGetValue(appid, out string secret))
                return Error("40001", "unknown appid");
            var signed = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in query.AllKeys)
            {
                if (!string.IsNullOrEmpty(key) && key != "sign")
                    signed[key] = query[key];
            }
            signed["appsecret"] = secret;
            signed["body"] = body;
            string text = string.Join("&", signed.Select(pair => pair.Key + "=" + pair.Value));
            if (Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text))) != query["sign"])
                return Error("40002", "wrong sign");

            JsonNode request = JsonNode.Parse(body);
            var data = new JsonArray();
            switch (query["interfaceName"])
            {
                case "aikucun.delivery.order.decrypt":
                    foreach (JsonNode item in request["cipherInfos"].AsArray())
                    {
                        var entry = new JsonObject { ["orderNo"] = (string)item["orderNo"], ["cipherText"] = (string)item["cipherText"] };
                        string plain = Decrypt(secret, (string)item["cipherText"]);
                        if (plain != null)
                            entry["decryptText"] = plain;
                        entry["errNo"] = plain == null ? 1 : 0;
                        data.Add(entry);
                    }
                    break;
                case "aikucun.delivery.trade.order.batchSearchIndex":
                    foreach (JsonNode item in request["plainTextList"].AsArray())
                    {
                        data.Add(new JsonObject { ["plainText"] = (string)item["plainText"], ["searchIndex"] = SearchIndex(secret, (string)item["plainText"]) });
                    }
                    break;
                default:
                    return Error("40004", "unknown interface");
            }
            return new JsonObject { ["code"] = "0", ["success"] = true, ["data"] = data }.ToJsonString();
        }
        private static string Error(string code, string message)
        {
            return new JsonObject { ["code"] = code, ["success"] = false, ["message"] = message }.ToJsonString();
        }
    }
}
