/*
 * Declares reading and writing an organisation's terminology, either whole or as a single key,
 * language and value, and reading the current terms keyed by string.
 */
using Administration.Data.Models;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface ITerminologyDataService
{
    Task<Dictionary<string, TranslatedProperty>> GetCurrentTerminology(Guid organisationId);

    Task<Terminology> GetTerminology(Guid organisationId);
    Task<Terminology> UpdateTerminology(Guid organisationId, Terminology terminology);
    Task UpdateSingleTerminology(Guid organisationId, string terminologyKey, string language, string terminologyValue);
}
