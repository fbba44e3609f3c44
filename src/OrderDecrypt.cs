/*
 * Resolves shop credentials, sends order receiver data through ApiEncryptClient for decryption or
 * search-index lookup, and maps the reply array back onto the orders. DecryptValue and SearchValue
 * return new orderSensitiveInfo objects. Both fall back to the input list when the reply is blank
 * or anything throws. The mapping methods walk the orders in the field order the client used to
 * build its request, with a running index into the reply. Each slot is checked against the order's
 * own values, and on a mismatch the whole array is searched instead.
 */
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.Safe;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Torvoza.Kingshop.Api.AiKuCunSafe
{
    public class OrderDecrypt
    {
        private readonly ApiInfo _apiInfo;
        private readonly ApiEncryptClient _apiEncryptClient;
        /// <summary>
        /// Looks up customer session rows for the given shop table using the code 30 and loads
        /// credentials from one of them.
        /// </summary>
        public OrderDecrypt(DataTable dtKSCust)
        {
            KS2_SafeLog safeDal = new KS2_SafeLog();
            DataTable dtCust = safeDal.GetKsCustomerSessionKeyByKS2Customer(30, dtKSCust);
            // With no rows, construction throws, so an instance never exists without credentials.
            if (dtCust.Rows.Count <= 0)
                throw new Exception("没有找到对应的爱库存店铺信息!");//三方没有授权过，根本拿不到KsCustomer_ID

            // Rows are ranked by trimmed AppKey length, so a row with a key beats one with a blank
            // key; for example, keys "" and "abc" pick the "abc" row. OrderByDescending is stable,
            // so ties keep table order, and the chosen row's KSCustomer_ID loads the credentials.
            _apiInfo = new Common.Common().GetApiInfo(dtCust.AsEnumerable().OrderByDescending(x => ConvertService.ConvertToString(x["AppKey"]).Trim().Length).FirstOrDefault()["KSCustomer_ID"].ToString());
            _apiEncryptClient = new ApiEncryptClient(_apiInfo);
        }
        /// <summary>
        /// Loads credentials for one known customer ID.
        /// </summary>
        public OrderDecrypt(string ksCustomer_ID)
        {
            _apiInfo = new Common.Common().GetApiInfo(ksCustomer_ID);
            _apiEncryptClient = new ApiEncryptClient(_apiInfo);
        }
        /// <summary>
        /// Builds credentials directly from the given app id, secret and seller number, with no
        /// lookup.
        /// </summary>
        public OrderDecrypt(string AppId, string AppSecret, string SellerNo)
        {
            _apiInfo = new ApiInfo { AppKey = AppId, AppSecret = AppSecret, SellerNo = SellerNo };
            _apiEncryptClient = new ApiEncryptClient(_apiInfo);
        }
        /// <summary>
        /// 批量解密
        /// </summary>
        /// <param name="orderInfos"></param>
        /// <returns></returns>
        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> orderInfos, Guid guid)
        {
            try
            {
                // The result is tested as text. When it is blank, as after a failed call, the
                // input list comes back unchanged with its cipher values.
                var result = _apiEncryptClient.BatchDecrypt(orderInfos, guid);
                if (string.IsNullOrWhiteSpace(ConvertService.ConvertToString(result)))
                    return orderInfos;

                // Marks the log entries that BatchDecrypt filled for this guid as successful,
                // since a non-blank data array came back.
                var apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                if (apiLog != null && apiLog.Parameter != null)
                {
                    apiLog.Parameter.ForEach(s =>
                    {
                        if (s.guid == guid)
                        {
                            s.IsSuccess = true;
                        }
                    });
                }
                // Each returned object pairs with the input at the same position.
                return SetDecryptData(orderInfos, result);
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the original list is returned below.
                Log.Instance.SaveLog("AiKuCunSafe.OrderDecrypt.DecryptValue", ex);
            }
            return orderInfos;
        }
        /// <summary>
        /// Works like DecryptValue but goes through BatchIndex and does not update the API log. A
        /// blank reply or an exception returns the input list unchanged; otherwise SetSearchValue
        /// builds new objects holding search-index values in place of the plain text.
        /// </summary>
        public List<orderSensitiveInfo> SearchValue(string orderChannel, List<orderSensitiveInfo> orderSensitiveInfos)
        {
            try
            {
                var result = _apiEncryptClient.BatchIndex(orderChannel, orderSensitiveInfos);
                return string.IsNullOrWhiteSpace(ConvertService.ConvertToString(result)) ? orderSensitiveInfos : SetSearchValue(orderSensitiveInfos, result);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("AiKuCunSafe.OrderDecrypt.SearchValue", ex);
            }
            return orderSensitiveInfos;
        }

        /// <summary>
        /// Walks the orders in BatchDecrypt's order (phone, mobile, name, address) and advances
        /// index only for non-blank fields, so index points at the reply entry expected for each
        /// cipher value. Example: order A has a phone and an address, and order B has only a name,
        /// giving request entries 0, 1 and 2. A's phone reads slot 0, A's address reads slot 1 and
        /// B's name reads slot 2.
        /// </summary>
        private static List<orderSensitiveInfo> SetDecryptData(List<orderSensitiveInfo> orderInfos, JArray jArray)
        {
            List<orderSensitiveInfo> orderSensitiveInfos = new List<orderSensitiveInfo>();
            int index = 0;
            for (var i = 0; i < orderInfos.Count; i++)
            {
                // Only OrderNo and EOrderID are copied; the receiver fields start null and are
                // filled only when a value is resolved, and keyword and date fields are not
                // carried over.
                var temp = new orderSensitiveInfo { OrderNo = orderInfos[i].OrderNo, EOrderID = orderInfos[i].EOrderID };
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    // If the entry at this position does not match the order's EOrderID and cipher
                    // text, the whole array is searched for an entry that matches both and has
                    // errNo 0. With no match, ?. yields null and the field is set from that.
                    if (orderInfos[i].EOrderID != ConvertService.ConvertToString(jArray[index]["orderNo"]) || orderInfos[i].ReceiverPhone != ConvertService.ConvertToString(jArray[index]["cipherText"]))
                    {
                        temp.ReceiverPhone = ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["orderNo"]) == orderInfos[i].EOrderID && ConvertService.ConvertToString(a["cipherText"]) == orderInfos[i].ReceiverPhone && ConvertService.ConvertToInt(a["errNo"]) == 0).FirstOrDefault()?["decryptText"]);
                    }
                    else
                    {
                        // On a positional match, a nonzero errNo leaves the field null on the new
                        // object.
                        if (ConvertService.ConvertToInt(jArray[index]["errNo"]) == 0)
                            temp.ReceiverPhone = ConvertService.ConvertToString(jArray[index]["decryptText"]);
                    }
                    // index advances even when this entry went unused, which keeps later fields
                    // aligned with the request order.
                    index++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    // Mobile, name and address repeat the phone logic against their own cipher
                    // text, and each uses up one slot.
                    if (orderInfos[i].EOrderID != ConvertService.ConvertToString(jArray[index]["orderNo"]) || orderInfos[i].ReceiverMobile != ConvertService.ConvertToString(jArray[index]["cipherText"]))
                    {
                        temp.ReceiverMobile = ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["orderNo"]) == orderInfos[i].EOrderID && ConvertService.ConvertToString(a["cipherText"]) == orderInfos[i].ReceiverMobile && ConvertService.ConvertToInt(a["errNo"]) == 0).FirstOrDefault()?["decryptText"]);
                    }
                    else
                    {
                        if (ConvertService.ConvertToInt(jArray[index]["errNo"]) == 0)
                            temp.ReceiverMobile = ConvertService.ConvertToString(jArray[index]["decryptText"]);
                    }

                    index++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    if (orderInfos[i].EOrderID != ConvertService.ConvertToString(jArray[index]["orderNo"]) || orderInfos[i].ReceiverName != ConvertService.ConvertToString(jArray[index]["cipherText"]))
                    {
                        temp.ReceiverName = ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["orderNo"]) == orderInfos[i].EOrderID && ConvertService.ConvertToString(a["cipherText"]) == orderInfos[i].ReceiverName && ConvertService.ConvertToInt(a["errNo"]) == 0).FirstOrDefault()?["decryptText"]);
                    }
                    else
                    {
                        if (ConvertService.ConvertToInt(jArray[index]["errNo"]) == 0)
                            temp.ReceiverName = ConvertService.ConvertToString(jArray[index]["decryptText"]);
                    }

                    index++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    if (orderInfos[i].EOrderID != ConvertService.ConvertToString(jArray[index]["orderNo"]) || orderInfos[i].ReceiverAddress != ConvertService.ConvertToString(jArray[index]["cipherText"]))
                    {
                        temp.ReceiverAddress = ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["orderNo"]) == orderInfos[i].EOrderID && ConvertService.ConvertToString(a["cipherText"]) == orderInfos[i].ReceiverAddress && ConvertService.ConvertToInt(a["errNo"]) == 0).FirstOrDefault()?["decryptText"]);
                    }
                    else
                    {
                        if (ConvertService.ConvertToInt(jArray[index]["errNo"]) == 0)
                            temp.ReceiverAddress = ConvertService.ConvertToString(jArray[index]["decryptText"]);
                    }

                    index++;
                }
                orderSensitiveInfos.Add(temp);
            }
            return orderSensitiveInfos;
        }

        /// <summary>
        /// Works like SetDecryptData for BatchIndex replies, over six fields in request order:
        /// phone, mobile, name, address, phone keyword, text keyword. Matching compares plainText
        /// only, without orderNo or errNo checks. On a mismatch, the first entry with the same
        /// plain text anywhere in the array supplies searchIndex, so equal values in different
        /// orders share that entry's index.
        /// </summary>
        private static List<orderSensitiveInfo> SetSearchValue(List<orderSensitiveInfo> orderInfos, JArray jArray)
        {
            List<orderSensitiveInfo> orderSensitiveInfos = new List<orderSensitiveInfo>();
            int index = 0;
            for (var i = 0; i < orderInfos.Count; i++)
            {
                var temp = new orderSensitiveInfo { OrderNo = orderInfos[i].OrderNo, EOrderID = orderInfos[i].EOrderID };
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    // Example: a phone "123" whose slot holds plainText "123" takes that slot's
                    // searchIndex. If the slot holds other text, the first entry whose plainText
                    // is "123" is used instead.
                    temp.ReceiverPhone = orderInfos[i].ReceiverPhone != ConvertService.ConvertToString(jArray[index]["plainText"]) ?
                        ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverPhone).FirstOrDefault()?["searchIndex"]) : ConvertService.ConvertToString(jArray[index]["searchIndex"]);
                    index++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    temp.ReceiverMobile = orderInfos[i].ReceiverMobile != ConvertService.ConvertToString(jArray[index]["plainText"]) ?
                        ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverMobile).FirstOrDefault()?["searchIndex"]) : ConvertService.ConvertToString(jArray[index]["searchIndex"]);
                    index++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    temp.ReceiverName = orderInfos[i].ReceiverName != ConvertService.ConvertToString(jArray[index]["plainText"])
                        ? ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverName).FirstOrDefault()?["searchIndex"]) : ConvertService.ConvertToString(jArray[index]["searchIndex"]);
                    index++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    temp.ReceiverAddress = orderInfos[i].ReceiverAddress != ConvertService.ConvertToString(jArray[index]["plainText"]) ?
                        ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverAddress).FirstOrDefault()?["searchIndex"]) : ConvertService.ConvertToString(jArray[index]["searchIndex"]);
                    index++;
                }
                // Keyword values are mapped the same way and stored back into the keyword
                // properties of the new object.
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByPhone))
                {
                    temp.KeyWordByPhone = orderInfos[i].KeyWordByPhone != ConvertService.ConvertToString(jArray[index]["plainText"]) ?
                        ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].KeyWordByPhone).FirstOrDefault()?["searchIndex"]) : ConvertService.ConvertToString(jArray[index]["searchIndex"]);
                    index++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByText))
                {
                    temp.KeyWordByText = orderInfos[i].KeyWordByText != ConvertService.ConvertToString(jArray[index]["plainText"]) ?
                        ConvertService.ConvertToString(jArray.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].KeyWordByText).FirstOrDefault()?["searchIndex"]) : ConvertService.ConvertToString(jArray[index]["searchIndex"]);
                    index++;
                }
                orderSensitiveInfos.Add(temp);
            }
            return orderSensitiveInfos;
        }
    }
    /// <summary>
    /// Holds one order's identifiers, receiver fields and search keywords. The same properties hold
    /// cipher text, plain text or search-index values, depending on which step produced the object.
    /// </summary>
    public class orderSensitiveInfo
    {
        /// <summary>
        /// 本平台唯一值
        /// </summary>
        public string OrderNo { get; set; }
        /// <summary>
        /// 多个平台共同传入的 orderChannel+"_"+tid，是爱库存唯一
        /// </summary>
        public string EOrderID { get; set; }
        /// <summary>
        /// 收货地址
        /// </summary>
        public string ReceiverAddress { get; set; }
        /// <summary>
        /// 收货人姓名
        /// </summary>
        public string ReceiverName { get; set; }
        /// <summary>
        /// 收货手机号
        /// </summary>
        public string ReceiverMobile { get; set; }
        /// <summary>
        /// 收货电话
        /// </summary>
        public string ReceiverPhone { get; set; }
        /// <summary>
        /// 搜索关键字
        /// </summary>
        public string KeyWord { get; set; }
        /// <summary>
        /// 搜索关键字-电话
        /// </summary>
        public string KeyWordByPhone { get; set; }
        /// <summary>
        /// 搜索关键字-字符
        /// </summary>
        public string KeyWordByText { get; set; }
        /// <summary>
        /// Date range strings are stored as given; nothing in this file parses or checks them.
        /// </summary>
        public string startDate { get; set; }
        public string endDate { get; set; }
        /// <summary>
        /// 浅拷贝对象
        /// </summary>
        /// <returns></returns>
        public orderSensitiveInfo Clone()
        {
            // Every property is a string, so setting a property on the copy leaves the original
            // unchanged.
            return this.MemberwiseClone() as orderSensitiveInfo;
        }
    }
}
