/*
 * Forwards SQL Server informational messages, such as PRINT output, to the application log. It
 * does this by subscribing to each new connection's InfoMessage event as EF Core creates the
 * connection.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;

using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace Administration.Data.EFCore
{
    public class MessagesInterceptor : DbConnectionInterceptor
    {
        private readonly ILogger _logger;

        public MessagesInterceptor(ILogger<MessagesInterceptor> logger)
        {
            _logger = logger;
        }

        public override DbConnection ConnectionCreated(ConnectionCreatedEventData eventData, DbConnection result)
        {
            (eventData.Connection as SqlConnection).InfoMessage += (_, args) =>
            {
                // Each message is logged at Information level with event id 1.
                _logger.LogInformation(1, args.Message);
            };

            return result;
        }
    }
}
