/*
 * Options holder carrying one setting, the name of the import storage account.
 */
namespace Administration.Data.Models.Options
{
    public class AzureStorageImportConnectionDetails
    {
        public string ImportStorageAccount { get; set; }
    }
}
