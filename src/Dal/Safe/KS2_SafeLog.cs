using Torvoza.Common.Dal;
using System.Collections.Generic;
using System.Data;

namespace Torvoza.Kingshop.Dal.Safe
{
    /// <summary>
    /// Store lookups of the order-security clients.
    /// </summary>
    public class KS2_SafeLog
    {
        /// <summary>
        /// The shops of that platform whose KS2Customer_ID stands in dtKSCust's KS2Customer_ID
        /// column, with KSCustomer_ID, AppKey, AppSecret and SellerNo.
        /// </summary>
        public DataTable GetKsCustomerSessionKeyByKS2Customer(int platformType, DataTable dtKSCust)
        {
            var parameters = new Dictionary<string, object> { { "@PlatformType", platformType } };
            var names = new List<string>();
            for (int i = 0; i < dtKSCust.Rows.Count; i++)
            {
                names.Add("@KS2Customer_ID" + i);
                parameters.Add(names[i], dtKSCust.Rows[i]["KS2Customer_ID"]);
            }
            return SqliteHelper.Query("SELECT KSCustomer_ID, AppKey, AppSecret, SellerNo FROM KSCustomer WHERE PlatformType = @PlatformType AND KS2Customer_ID IN (" + string.Join(", ", names) + ")", parameters);
        }
    }
}
