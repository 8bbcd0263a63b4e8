/*
 * Declares the ECP repository contract and two classes that take their dependencies through the
 * constructor and keep them in readonly fields. ECPRepository works over the record store through
 * IEMCReader and IEMCWriter, and it also holds an EntitiesRepository and a WarningsRepo.
 * EntitiesRepository holds the terminology client UmkbApiWeb. Both classes take an
 * ErsatzMeasurerProvider, and the same instance can be passed to both.
 */
using RENRILIO.CoreLib.Services.Interfaces;
using SM.Measurer.Services;
using UMKBCoreAPI.Api;

namespace RENRILIO.ECPIntegration.Storage
{
    public interface IECPRepository
    {
    }

    /// <summary>
    /// ECP data over the record store; the migration only builds it.
    /// </summary>
    public class ECPRepository : IECPRepository
    {
        private readonly IEMCReader _reader;
        private readonly IEMCWriter _writer;
        private readonly EntitiesRepository _entities;
        private readonly ErsatzMeasurerProvider _measurer;
        private readonly WarningsRepo _warnings;

        /// <summary>
        /// Stores each argument as given, without null checks.
        /// </summary>
        public ECPRepository(IEMCReader reader, IEMCWriter writer, EntitiesRepository entities, ErsatzMeasurerProvider measurer, WarningsRepo warnings)
        {
            _reader = reader;
            _writer = writer;
            _entities = entities;
            _measurer = measurer;
            _warnings = warnings;
        }
    }

    /// <summary>
    /// Terminology entities; the migration only builds it.
    /// </summary>
    public class EntitiesRepository
    {
        private readonly UmkbApiWeb _api;
        private readonly ErsatzMeasurerProvider _measurer;

        public EntitiesRepository(UmkbApiWeb api, ErsatzMeasurerProvider measurer)
        {
            _api = api;
            _measurer = measurer;
        }
    }
}
