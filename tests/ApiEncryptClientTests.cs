/*
 * Checks ApiEncryptClient's static helpers and orderSensitiveInfo.Clone, with no network or store
 * involved.
 */
using Torvoza.Kingshop.Api.AiKuCunSafe;
using System.Collections.Generic;
using Xunit;

namespace Security.Tests
{
    public class ApiEncryptClientTests
    {
        /// <summary>
        /// Expected: printf %s 'appid=shop&amp;body={"x":1}&amp;nonce=&amp;timestamp=1700000000' | sha1sum
        /// </summary>
        [Fact]
        public void GetSignHashesKeySortedPairsWithNullAsEmpty()
        {
            // The keys are given out of order and nonce is null, so the expected hash holds only
            // if GetSign sorts by key and writes null as an empty value.
            var data = new Dictionary<string, object> { { "timestamp", "1700000000" }, { "nonce", null }, { "body", "{\"x\":1}" }, { "appid", "shop" } };

            Assert.Equal("8ec99d1c884fd3cbed29c3bc9cfdc18893e8555c", ApiEncryptClient.GetSign(data));
        }

        [Fact]
        public void BlankIsNotCiphertextAndCloneCopiesEveryField()
        {
            // Whitespace-only text counts as not encrypted, while any other non-blank text does,
            // even text that is not valid ciphertext.
            Assert.False(ApiEncryptClient.IsEncryptData(" "));
            Assert.True(ApiEncryptClient.IsEncryptData("x"));
            var order = new orderSensitiveInfo { OrderNo = "1", ReceiverName = "n", endDate = "d" };
            var copy = order.Clone();
            // The copy is a separate object that carries the same field values.
            Assert.NotSame(order, copy);
            Assert.Equal(new[] { "1", "n", "d" }, new[] { copy.OrderNo, copy.ReceiverName, copy.endDate });
        }
    }
}
