using System;

namespace Torvoza.Kingshop.Api.Common
{
    /// <summary>
    /// One call in an ApiLog, found by the guid that the caller passes in.
    /// </summary>
    public class ApiLogParameter
    {
        public Guid guid { get; set; }
        public DateTime RequestDateTime { get; set; }
        public string RequestParam { get; set; }
        public string Result { get; set; }
        public bool IsSuccess { get; set; }
        public string ThirdApiName { get; set; }
    }
}
