namespace Administration.Data.Models.Options
{
    /// <summary>
    /// Represents configuration settings for dynamic connection strings.
    /// </summary>
    public class DynamicConnectionStringOptions
    {
        /// <summary>
        /// Gets or sets the default connection string.
        /// </summary>
        public string DefaultConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the report database connection string.
        /// </summary>
        public string ReportConnectionString { get; set; }
    }
}
