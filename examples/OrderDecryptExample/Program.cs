/*
 * Reads the orders from the JSON file named by the third argument and decrypts them with the
 * credentials found for the shop in the first argument. It then prints the decrypted orders, the
 * log entry that the call filled in, and the search indexes for the channel in the second
 * argument.
 */
using Newtonsoft.Json;
using Torvoza.Kingshop.Api.AiKuCunSafe;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.IO;

namespace OrderDecryptExample
{
    public class Program
    {
        /// <summary>
        /// KSCUSTOMER_ID ORDER_CHANNEL orders.json: decrypts the orders as the ERP does, then
        /// fetches the search indexes of the decrypted values.
        /// </summary>
        public static void Main(string[] args)
        {
            var orders = JsonConvert.DeserializeObject<List<orderSensitiveInfo>>(File.ReadAllText(args[2]));
            var orderDecrypt = new OrderDecrypt(args[0]);
            var guid = Guid.NewGuid();
            // DecryptValue records its outcome in the parameter whose guid it is given, so that
            // parameter is registered under ApiGuID before the call.
            var apiLog = new ApiLog { ID = SingleInstanceVariable.ApiGuID, Parameter = new List<ApiLogParameter> { new ApiLogParameter { guid = guid } } };
            SingleInstanceVariable.ApiLogs.Add(apiLog);

            var decrypted = orderDecrypt.DecryptValue(orders, guid);
            Console.WriteLine(CustomConvert.ToJson(decrypted));
            Console.WriteLine(CustomConvert.ToJson(apiLog));
            Console.WriteLine(CustomConvert.ToJson(orderDecrypt.SearchValue(args[1], decrypted)));
        }
    }
}
