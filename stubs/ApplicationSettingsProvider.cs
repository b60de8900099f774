/*
 * Stand-in for the maker's Synemex.Security.B2C.Contracts package, which no registry serves: the
 * look-up of the MyUsers, MyRoles and MyProgress connection strings. This implementation reads
 * them from configuration:
 *   "ApplicationSettings": {
 *     "Labels": { "<label>": { "MyUsers": "...", "MyRoles": "..." } },
 *     "MyProgress": [ { "ReplyUrl": "https://...", "ShortCode": "...", "ConnectionString": "..." } ]
 *   }
 */
using Microsoft.Extensions.Configuration;

namespace Synemex.Security.B2C.Contracts;

public interface IApplicationSettingsProvider
{
    Task<string> GetMyUsersConnectionStringFromLabel(string label, bool throwIfMissing);
    Task<string> GetMyRolesConnectionStringFromLabel(string label, bool throwIfMissing);
    Task<string> GetMPConnectionStringFromReplyUrlOrShortCodeAsync(string replyUrl, string shortCode);
}

public class ConfigurationApplicationSettingsProvider : IApplicationSettingsProvider
{
    private readonly IConfiguration _settings;

    public ConfigurationApplicationSettingsProvider(IConfiguration configuration)
    {
        _settings = configuration.GetSection("ApplicationSettings");
    }

    public Task<string> GetMyUsersConnectionStringFromLabel(string label, bool throwIfMissing) =>
        Task.FromResult(FromLabel(label, "MyUsers", throwIfMissing));

    public Task<string> GetMyRolesConnectionStringFromLabel(string label, bool throwIfMissing) =>
        Task.FromResult(FromLabel(label, "MyRoles", throwIfMissing));

    public Task<string> GetMPConnectionStringFromReplyUrlOrShortCodeAsync(string replyUrl, string shortCode)
    {
        var site = _settings.GetSection("MyProgress").GetChildren().FirstOrDefault(s =>
            (!string.IsNullOrEmpty(replyUrl) && string.Equals(s["ReplyUrl"]?.TrimEnd('/'), replyUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrEmpty(shortCode) && string.Equals(s["ShortCode"], shortCode, StringComparison.OrdinalIgnoreCase)));
        return Task.FromResult(site?["ConnectionString"]
            ?? throw new KeyNotFoundException($"No MyProgress connection string for '{replyUrl ?? shortCode}'."));
    }

    private string FromLabel(string label, string database, bool throwIfMissing)
    {
        var value = _settings[$"Labels:{label}:{database}"];
        if (value == null && throwIfMissing)
        {
            throw new KeyNotFoundException($"No {database} connection string for label '{label}'.");
        }
        return value;
    }
}
