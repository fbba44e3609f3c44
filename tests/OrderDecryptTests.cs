using AiKuCunOpenApi;
using Microsoft.Data.Sqlite;
using Torvoza.Kingshop.Api.AiKuCunSafe;
using Torvoza.Kingshop.Api.Common;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Decryption, search indexes and the store lookup through OrderDecrypt, against the
    /// platform's stand-in on a free loopback port and a temporary store made from src/schema.sql.
    /// </summary>
    public class OrderDecryptTests : IDisposable
    {
        private const string Secret = "s3cret";
        private readonly OpenApiServer _server;
        private readonly string _db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public OrderDecryptTests()
        {
            // Binding to port 0 lets the system pick a free loopback port. The probe is then
            // stopped so that the listener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new OpenApiServer("http://127.0.0.1:" + port + "/", new Dictionary<string, string> { { "shop-long", Secret } });
            _server.Start();
            ConfigurationManager.AppSettings["AIKUCUN_API_URL"] = "http://127.0.0.1:" + port + "/route/rest";
            ConfigurationManager.AppSettings["DB_CONNECTION_STRING"] = "Data Source=" + _db;
            using (var connection = new SqliteConnection("Data Source=" + _db))
            {
                connection.Open();
                // schema.sql is read from the test output directory and must create KSCustomer
                // before the inserts below run.
                var command = new SqliteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), connection);
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO KSCustomer VALUES (@Id, 'ks2', 30, @AppKey, @AppSecret, 'seller')";
                foreach (var shop in new[] { new[] { "short", "k", "other" }, new[] { "long", "shop-long", Secret } })
                {
                    // The parameters are cleared so that each row's insert does not add a second
                    // set with the same names.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@Id", shop[0]);
                    command.Parameters.AddWithValue("@AppKey", shop[1]);
                    command.Parameters.AddWithValue("@AppSecret", shop[2]);
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            _server.Stop();
            // Pooled connections keep the file open, so they are released first or File.Delete
            // fails.
            SqliteConnection.ClearAllPools();
            File.Delete(_db);
        }

        /// <summary>
        /// Returns the registered parameter so that the test can read what DecryptValue writes into
        /// the caller's log.
        /// </summary>
        private static ApiLogParameter NewApiLog(Guid guid)
        {
            var parameter = new ApiLogParameter { guid = guid };
            SingleInstanceVariable.ApiLogs.Add(new ApiLog { ID = SingleInstanceVariable.ApiGuID, Parameter = new List<ApiLogParameter> { parameter } });
            return parameter;
        }

        [Fact]
        public void DecryptValueDecryptsFieldsAndMarksTheCallersLog()
        {
            // The first order has three ciphertexts and a blank address. The second has text that
            // is not ciphertext as its name, a ciphered address, and no phone or mobile at all.
            var orders = new List<orderSensitiveInfo>
            {
                new orderSensitiveInfo { OrderNo = "1", EOrderID = "ch_1", ReceiverPhone = OpenApiServer.Encrypt(Secret, "021-5555"), ReceiverMobile = OpenApiServer.Encrypt(Secret, "13800138000"), ReceiverName = OpenApiServer.Encrypt(Secret, "张三"), ReceiverAddress = " " },
                new orderSensitiveInfo { OrderNo = "2", EOrderID = "ch_2", ReceiverName = "not-a-cipher", ReceiverAddress = OpenApiServer.Encrypt(Secret, "上海") }
            };
            var guid = Guid.NewGuid();
            var log = NewApiLog(guid);

            var result = new OrderDecrypt("shop-long", Secret, "seller").DecryptValue(orders, guid);

            Assert.Equal(new[] { "021-5555", "13800138000", "张三", null }, new[] { result[0].ReceiverPhone, result[0].ReceiverMobile, result[0].ReceiverName, result[0].ReceiverAddress });
            // The name that passed IsEncryptData but could not be decrypted comes back null, and
            // the fields that were never set stay null.
            Assert.Equal(new[] { null, null, null, "上海" }, new[] { result[1].ReceiverPhone, result[1].ReceiverMobile, result[1].ReceiverName, result[1].ReceiverAddress });
            Assert.True(log.IsSuccess);
            Assert.Equal("aikucun.delivery.order.decrypt", log.ThirdApiName);
            // The logged request contains not-a-cipher, so non-blank text is sent to the platform
            // even when it cannot be decrypted.
            Assert.Contains("not-a-cipher", log.RequestParam);
        }

        [Fact]
        public void DecryptValueWithAWrongSecretReturnsTheInputAndLogsTheFailure()
        {
            string cipherText = OpenApiServer.Encrypt(Secret, "张三");
            var orders = new List<orderSensitiveInfo> { new orderSensitiveInfo { EOrderID = "ch_1", ReceiverName = cipherText } };
            var guid = Guid.NewGuid();
            var log = NewApiLog(guid);

            var result = new OrderDecrypt("shop-long", "wrong", "seller").DecryptValue(orders, guid);

            // On failure the same list instance comes back unchanged, and the ciphertext is
            // written to the daily log file.
            Assert.Same(orders, result);
            Assert.Equal(cipherText, result[0].ReceiverName);
            Assert.False(log.IsSuccess);
            // This is the folder and daily file name that Log.SaveLog uses.
            string logFile = Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains(cipherText, File.ReadAllText(logFile));
        }

        [Fact]
        public void SearchValueReplacesAllSixFieldsByTheirIndexes()
        {
            string[] values = { "021-5555", "13800138000", "张三", "上海", "138", "张" };
            var order = new orderSensitiveInfo { EOrderID = "ch_1", ReceiverPhone = values[0], ReceiverMobile = values[1], ReceiverName = values[2], ReceiverAddress = values[3], KeyWordByPhone = values[4], KeyWordByText = values[5] };

            var result = new OrderDecrypt("shop-long", Secret, "seller").SearchValue("ch", new List<orderSensitiveInfo> { order })[0];

            Assert.Equal(values.Select(v => OpenApiServer.SearchIndex(Secret, v)), new[] { result.ReceiverPhone, result.ReceiverMobile, result.ReceiverName, result.ReceiverAddress, result.KeyWordByPhone, result.KeyWordByText });
        }

        [Fact]
        public void CredentialsComeFromTheStoreAndTheLongestAppKeyWins()
        {
            var dtKSCust = new DataTable();
            dtKSCust.Columns.Add("KS2Customer_ID");
            dtKSCust.Rows.Add("ks2");
            // The table's row ks2 matches both shops, and the longer AppKey, shop-long, has to be
            // chosen over k for decryption to succeed. OrderDecrypt("long") looks up that shop by
            // its KSCustomer_ID.
            foreach (var orderDecrypt in new[] { new OrderDecrypt(dtKSCust), new OrderDecrypt("long") })
            {
                var order = new orderSensitiveInfo { EOrderID = "ch_1", ReceiverName = OpenApiServer.Encrypt(Secret, "张三") };
                Assert.Equal("张三", orderDecrypt.DecryptValue(new List<orderSensitiveInfo> { order }, Guid.NewGuid())[0].ReceiverName);
            }

            // When no shop matches, the constructor throws instead of carrying on without
            // credentials.
            dtKSCust.Rows[0]["KS2Customer_ID"] = "unknown";
            Assert.Equal("没有找到对应的爱库存店铺信息!", Assert.Throws<Exception>(() => new OrderDecrypt(dtKSCust)).Message);
        }
    }
}
