namespace Torvoza.Kingshop.Api.Interface
{
    /// <summary>
    /// One shop's credentials on the open platform.
    /// </summary>
    public class ApiInfo
    {
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string SellerNo { get; set; }
    }
}
