namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// Keys of the calling program's appSettings.
    /// </summary>
    public enum ConfigSettingsEnums
    {
        /// <summary>
        /// "1" or "true" also logs successful calls.
        /// </summary>
        SYSTEM_IS_LOG,
        /// <summary>
        /// Address of the open platform's route/rest endpoint.
        /// </summary>
        AIKUCUN_API_URL,
        /// <summary>
        /// SQLite connection string of the store that holds the shops' credentials.
        /// </summary>
        DB_CONNECTION_STRING
    }
}
