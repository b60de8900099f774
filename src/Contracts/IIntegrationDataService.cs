/*
 * Declares reading a tenant's integration for an organisation, recording its last run, and
 * updating its group and user integrations.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IIntegrationDataService
    {
        Task<Integration> GetIntegrationByTenantAndOrganisationId(Guid tenantId, Guid organisationId);
        Task UpdateIntegrationLastRun(Guid integrationId);
        Task UpdateIntegrationGroup(GroupIntegration integration);
        Task UpdateIntegrationUser(UserIntegration integration);
    }
}
