/*
 * Plain options holder with a single string setting and no behaviour of its own.
 */
namespace Administration.Data.Models.Options
{
    public class ConfiguredAppSettings
    {
        /// <summary>
        /// Represents the label for the application configuration settings.
        /// </summary>
        public string AppConfigLabel { get; set; }
    }
}
