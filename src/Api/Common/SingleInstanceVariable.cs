using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.Common
{
    /// <summary>
    /// State shared by the whole program: the API logs, and the ID of this program's own log.
    /// </summary>
    public class SingleInstanceVariable
    {
        public static List<ApiLog> ApiLogs { get; } = new List<ApiLog>();
        public static Guid ApiGuID { get; set; } = Guid.NewGuid();
    }
}
