/*
 * Declares virus scanning of raw bytes or of a Base64 string; each scan returns a bool paired with
 * a byte array.
 */
using Administration.Data.Utility;

namespace Synemex.Tenant.Data.Interfaces
{
    public interface IVirusScanService
    {
        /// <summary>
        /// Exposes the error string as a read-only property.
        /// </summary>
        string VIRUS_SCAN_ERROR_STRING { get; }
        Task<(bool, byte[])> ScanAsync(byte[] streamToScan);
        Task<(bool, byte[])> ScanBase64Async(string streamToScan);
    }
}
