using Administration.Data.Models.DTO;

namespace Administration.Data.Contracts
{
    /// <summary>
    /// Represents an import record.
    /// </summary>
    public interface IImportRecord
    {
        /// <summary>
        /// Retrieves the organization reference. If this is not implemented in a 
        /// interface consumer then null will be the default returned value.
        /// </summary>
        string GetOrganisationReference() { return null; }

        /// <summary>
        /// Retrieves the group reference. If this is not implemented in a 
        /// interface consumer then null will be the default returned value.
        /// </summary>
        string GetGroupReference() { return null; }
    }
}
