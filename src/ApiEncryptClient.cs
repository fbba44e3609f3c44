/*
 * Builds signed requests to a remote order-data gateway and reads its JSON replies. BatchDecrypt
 * turns each order's non-blank receiver fields into cipher entries for decryption. BatchIndex
 * turns plain receiver and keyword values into entries for a search-index lookup. Both wrap their
 * list in a one-key dictionary and pass it to CallApi, which adds system parameters, signs them
 * with GetSign, drops the secret and sends the request. Each reply is projected onto code, success
 * and data; a true success returns the data array, and every other outcome is logged and returns
 * null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Torvoza.Kingshop.Api.AiKuCunSafe
{
    public class ApiEncryptClient
    {
        /// <summary>
        /// Supplies the app key, app secret and seller number that CallApi puts into every request.
        /// </summary>
        private readonly ApiInfo _apiInfo;
        public readonly JsonSerializerSettings jsetting;
        /// <summary>
        /// The endpoint is read from settings once per instance, with the default route as
        /// fallback; BatchDecrypt and BatchIndex also use it as their log title.
        /// </summary>
        private readonly string URL = Commons.Common.GetSettingsValue(ConfigSettingsEnums.AIKUCUN_API_URL, "https://openapi.aikucun.com/route/rest");
        public ApiEncryptClient(ApiInfo apiInfo)
        {
            _apiInfo = apiInfo;
            // Serializer settings that leave out null members. CallApi does not use them; it
            // serializes through CustomConvert.
            jsetting = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        }
        /// <summary>
        /// Sends each non-blank receiver phone, mobile, name and address as a cipher entry keyed by
        /// EOrderID, in that order within each order, so OrderDecrypt.SetDecryptData can match the
        /// reply by position. The guid selects the parameter entries of the current API log that
        /// get this request and raw reply. Returns the data array on success, or null on a failed
        /// reply or an exception.
        /// </summary>
        public JArray BatchDecrypt(List<orderSensitiveInfo> orderInfos, Guid guid)
        {
            var method = "aikucun.delivery.order.decrypt";//请求method

            List<object> cipherInfos = new List<object>();
            for (int i = 0; i < orderInfos.Count; i++)
            {
                // Example: an order with only a phone and an address adds two entries, with
                // fieldType 5 and 1. An order whose four fields are all blank adds nothing, and an
                // empty list still leads to a call.
                if (IsEncryptData(orderInfos[i].ReceiverPhone))
                    cipherInfos.Add(new { orderNo = orderInfos[i].EOrderID, cipherText = orderInfos[i].ReceiverPhone, fieldType = 5 });
                if (IsEncryptData(orderInfos[i].ReceiverMobile))
                    cipherInfos.Add(new { orderNo = orderInfos[i].EOrderID, cipherText = orderInfos[i].ReceiverMobile, fieldType = 5 });
                if (IsEncryptData(orderInfos[i].ReceiverName))
                    cipherInfos.Add(new { orderNo = orderInfos[i].EOrderID, cipherText = orderInfos[i].ReceiverName, fieldType = 2 });
                if (IsEncryptData(orderInfos[i].ReceiverAddress))
                    cipherInfos.Add(new { orderNo = orderInfos[i].EOrderID, cipherText = orderInfos[i].ReceiverAddress, fieldType = 1 });
            }
            // Serialized before the try so that the catch block can log the request even if the
            // call throws.
            string jsonInfos = CustomConvert.ToJson(cipherInfos);
            string res = string.Empty;
            try
            {
                var param = new Dictionary<string, object>
                    {
                        {"cipherInfos",cipherInfos} 
                    };
                // Sent as a POST (isGet false), so the list travels inside the JSON body under the
                // cipherInfos key.
                res = CallApi(method, param, false);
                // Only the log whose ID equals the shared current ApiGuID is touched; if there is
                // none, nothing is recorded.
                var apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                if (apiLog != null && apiLog.Parameter != null)
                {
                    apiLog.Parameter.ForEach(s =>
                    {
                        // Several parameter entries may share the guid; each match is overwritten
                        // with this call's data.
                        if (s.guid == guid)
                        {
                            s.RequestDateTime = DateTime.Now;
                            s.Result = res;
                            // Recorded as not successful here; OrderDecrypt.DecryptValue later
                            // sets IsSuccess to true for the same guid once a non-blank result
                            // comes back.
                            s.IsSuccess = false;
                            s.RequestParam = jsonInfos;
                            s.ThirdApiName = method;
                        }
                    });
                }
                // A reply with a missing or false success field takes the failure branch.
                var returnData = CustomConvert.JsonToAnonymousType(res, new { code = "", success = false, data = new JArray() });
                if (returnData.success)
                {
                    // Successful calls are logged only when SYSTEM_IS_LOG is on; failures are
                    // logged unconditionally below.
                    if (CustomConvert.ToBool(Commons.Common.GetSettingsValue(ConfigSettingsEnums.SYSTEM_IS_LOG, "")))
                        Log.Instance.SaveLog(URL, method + Environment.NewLine + jsonInfos + Environment.NewLine + res);
                    return returnData.data;
                }
                else
                {
                    Log.Instance.SaveLog(URL, method + Environment.NewLine + jsonInfos + Environment.NewLine + res);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended; res is still empty if CallApi itself threw.
                Log.Instance.SaveLog(URL, method + Environment.NewLine + jsonInfos + Environment.NewLine + res + Environment.NewLine + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Builds plain-text entries tagged with orderChannel for phone, mobile, name, address,
        /// phone keyword and text keyword, in that order, skipping blanks. Phone, mobile and the
        /// phone keyword use fieldType 3, name and the text keyword use 2, and address uses 1.
        /// Unlike BatchDecrypt, it writes nothing to the API log. Returns the data array on
        /// success, otherwise null.
        /// </summary>
        public JArray BatchIndex(string orderChannel, List<orderSensitiveInfo> orderInfos)
        {
            var method = "aikucun.delivery.trade.order.batchSearchIndex";//请求method

            List<object> plainTextList = new List<object>();
            for (int i = 0; i < orderInfos.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                    plainTextList.Add(new { orderChannel = orderChannel, plainText = orderInfos[i].ReceiverPhone, fieldType = 3 });
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                    plainTextList.Add(new { orderChannel = orderChannel, plainText = orderInfos[i].ReceiverMobile, fieldType = 3 });
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                    plainTextList.Add(new { orderChannel = orderChannel, plainText = orderInfos[i].ReceiverName, fieldType = 2 });
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                    plainTextList.Add(new { orderChannel = orderChannel, plainText = orderInfos[i].ReceiverAddress, fieldType = 1 });
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByPhone))
                    plainTextList.Add(new { orderChannel = orderChannel, plainText = orderInfos[i].KeyWordByPhone, fieldType = 3 });
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByText))
                    plainTextList.Add(new { orderChannel = orderChannel, plainText = orderInfos[i].KeyWordByText, fieldType = 2 });
            }
            // Built before the try so the catch log can include the request.
            string jsonInfos = CustomConvert.ToJson(plainTextList);
            string res = string.Empty;
            try
            {
                var param = new Dictionary<string, object>
                    {
                        {"plainTextList",plainTextList} 
                    };
                res = CallApi(method, param, false);
                var returnData = CustomConvert.JsonToAnonymousType(res, new { code = "", success = false, data = new JArray() });
                if (returnData.success)
                {
                    if (CustomConvert.ToBool(Commons.Common.GetSettingsValue(ConfigSettingsEnums.SYSTEM_IS_LOG, "")))
                        Log.Instance.SaveLog(URL, method + Environment.NewLine + jsonInfos + Environment.NewLine + res);
                    return returnData.data;
                }
                else
                {
                    Log.Instance.SaveLog(URL, method + Environment.NewLine + jsonInfos + Environment.NewLine + res);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(URL, method + Environment.NewLine + jsonInfos + Environment.NewLine + res + Environment.NewLine + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Only tests for a non-blank value; the text's format is not checked.
        /// </summary>
        public static bool IsEncryptData(string encryptedData)
        {
            return !string.IsNullOrWhiteSpace(encryptedData);
        }
        /// <summary>
        /// 调用API
        /// </summary>
        /// <param name="method">请求method</param>
        /// <param name="apiParams">非公共参数</param>
        /// <param name="isGet">是否GET请求</param>
        private string CallApi(string method, IDictionary<string, object> apiParams, bool isGet = false)
        {
            // A fresh timestamp and a new GUID nonce are made on every call, so no two requests
            // carry the same system parameters.
            var timestamp = Api.Common.Common.ConvertTimeStamp(DateTime.Now).ToString();

            //组装系统参数
            IDictionary<string, object> sysParams = new Dictionary<string, object>
            {
                {"appid", _apiInfo.AppKey},
                {"appsecret", _apiInfo.AppSecret},
                {"noncestr", Guid.NewGuid().ToString()},
                {"timestamp", timestamp},
                {"version", "1.0"},
                {"format", "json"},
                {"interfaceName", method}
            };
            // For GET, each business parameter becomes its own signed query parameter. For POST,
            // the whole dictionary is serialized into the single body value, and that JSON string
            // is what gets signed.
            if (isGet)
            {
                foreach (var key in apiParams.Keys)
                {
                    sysParams.Add(key, apiParams[key]);
                }
            }
            else
            {
                sysParams.Add("body", CustomConvert.ToJson(apiParams));
            }
            // Order matters: sign is computed while appsecret and body are still present, then
            // sign is added and appsecret removed, so appsecret is never sent.
            var sign = GetSign(sysParams);
            sysParams.Add("sign", sign);
            sysParams.Remove("appsecret");
            //调用
            var sb = new StringBuilder();
            // Reports the call for this seller and method through a shared helper, with a fixed
            // platform label, before the request goes out.
            Common.Common.CallApiSuccess(_apiInfo.SellerNo, "爱库存", method);
            var reqBody = "";
            string result;
            if (isGet)
            {
                if (sysParams != null && sysParams.Count > 0)
                {
                    foreach (var item in sysParams)
                    {
                        sb.AppendFormat("{0}={1}&", item.Key, HttpUtility.UrlEncode(item.Value.ToString()));
                    }
                    // Drops the trailing ampersand; the guard above keeps this from running on an
                    // empty builder.
                    sb.Length--;
                }
                // For GET, the encoded query string goes to the shared GET helper together with
                // URL.
                result = Commons.Common.GetHttpResponse(URL, sb.ToString(), 10000);
            }
            else
            {
                // For POST, every parameter except body, including sign, goes into the query
                // string, and body becomes the raw request content.
                foreach (var item in sysParams)
                {
                    if (item.Key != "body")
                        sb.AppendFormat("{0}={1}&", item.Key, HttpUtility.UrlEncode(item.Value.ToString()));
                    else
                        reqBody = item.Value.ToString();
                }
                // The POST branch always has system parameters here, so the query part is always
                // appended.
                string requestUrl = URL + (sb.Length > 0 ? "?" + sb.ToString() : "");
                result = Commons.Common.PostHttpResponse(requestUrl, reqBody, 10000);
            }
            // The log holds the query string (with sign, without appsecret), the body and the raw
            // reply.
            if (CustomConvert.ToBool(Commons.Common.GetSettingsValue(ConfigSettingsEnums.SYSTEM_IS_LOG, "")))
                Log.Instance.SaveLog("爱库存-" + method, sb.ToString() + Environment.NewLine + reqBody + Environment.NewLine + result);
            return result;
        }

        /// <summary>
        /// 签名生成算法
        /// </summary>
        /// <param name="data">参数字典</param>
        /// <returns>签名字符串</returns>
        public static string GetSign(IDictionary<string, object> data)
        {
            // Example: {b=2, a=1} becomes "a=1&b=2", whose UTF-8 bytes are hashed with SHA-1 and
            // written as 40 lowercase hex characters.
            var sb = new StringBuilder();
            //按key排序，依次拼接
            IDictionary<string, object> sortedData = new SortedDictionary<string, object>(data);
            using (var sdEnum = sortedData.GetEnumerator())
            {
                while (sdEnum.MoveNext())
                {
                    string key = sdEnum.Current.Key;
                    object val = sdEnum.Current.Value;
                    // Entries with an empty key are skipped, and a null value appends nothing,
                    // giving "key=".
                    if (!string.IsNullOrEmpty(key))
                    {
                        sb.Append(key).Append("=").Append(val).Append("&");
                    }
                }
            }
            // Removes the trailing ampersand so the signed text ends with the last value.
            sb.Length--;
            // 使用SHA1加密
            SHA1 sha1 = SHA1.Create();
            byte[] sha1Bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())); //计算SHA1
            StringBuilder hashStringBuilder = new StringBuilder();
            //转为16进制
            for (int i = 0; i < sha1Bytes.Length; i++)
            {
                string tmp = sha1Bytes[i].ToString("x");
                // ToString("x") gives one digit for bytes below 16, so a 0 is prefixed; for
                // example 0x0A becomes 0a and 0xFF stays ff.
                if (tmp.Length == 1)
                {
                    hashStringBuilder.Append("0");
                }
                hashStringBuilder.Append(tmp);
            }
            return hashStringBuilder.ToString();
        }
    }
}
