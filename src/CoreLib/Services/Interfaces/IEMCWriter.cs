using RENRILIO.CoreLib.Data;

namespace RENRILIO.CoreLib.Services.Interfaces
{
    /// <summary>
    /// Writes records of the electronic medical card.
    /// </summary>
    public interface IEMCWriter
    {
        Task AddRecordsTree(List<RENRILIORecord> records);
    }

    /// <summary>
    /// Reads records of the electronic medical card.
    /// </summary>
    public interface IEMCReader
    {
    }
}
