using Torvoza.Common.Dal;
using Torvoza.Kingshop.Api.Interface;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Torvoza.Kingshop.Api.Common
{
    /// <summary>
    /// Helpers shared by the platform clients.
    /// </summary>
    public class Common
    {
        private static readonly Dictionary<string, int> CallCounts = new Dictionary<string, int>();

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public static long ConvertTimeStamp(DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }
        /// <summary>
        /// Counts the calls per seller, platform and method, in memory only.
        /// </summary>
        public static void CallApiSuccess(string sellerNo, string platformName, string method)
        {
            string key = sellerNo + "|" + platformName + "|" + method;
            lock (CallCounts)
            {
                CallCounts[key] = CallCounts.GetValueOrDefault(key) + 1;
            }
        }
        /// <summary>
        /// The shop's credentials from the store, or null when it has no row.
        /// </summary>
        public ApiInfo GetApiInfo(string ksCustomer_ID)
        {
            DataTable dt = SqliteHelper.Query("SELECT AppKey, AppSecret, SellerNo FROM KSCustomer WHERE KSCustomer_ID = @KSCustomer_ID",
                new Dictionary<string, object> { { "@KSCustomer_ID", ksCustomer_ID } });
            return dt.AsEnumerable().Select(row => new ApiInfo { AppKey = row.Field<string>("AppKey"), AppSecret = row.Field<string>("AppSecret"), SellerNo = row.Field<string>("SellerNo") }).FirstOrDefault();
        }
    }
}
