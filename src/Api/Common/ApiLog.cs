using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.Common
{
    /// <summary>
    /// The calling program's record of its API calls, one parameter a call.
    /// </summary>
    public class ApiLog
    {
        public Guid ID { get; set; }
        public List<ApiLogParameter> Parameter { get; set; }
    }
}
