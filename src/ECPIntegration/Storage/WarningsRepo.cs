using UMKBCoreAPI.Api;

namespace RENRILIO.ECPIntegration.Storage
{
    /// <summary>
    /// Resolves alert codes to warning concept ids through the terminology service.
    /// </summary>
    public class WarningsRepo
    {
        private readonly UmkbApiWeb _api;
        private readonly Dictionary<string, ulong?> _ids = new();
        /// <summary>
        /// Codes that the service does not know or failed to resolve, with the reason.
        /// </summary>
        public readonly Dictionary<string, string> failedCodes = new();

        public WarningsRepo(UmkbApiWeb api)
        {
            _api = api;
        }

        /// <summary>
        /// Asked once per code; an unknown code gives null, a failed request throws.
        /// </summary>
        public async Task<ulong?> Get(string code)
        {
            if (_ids.TryGetValue(code, out var id))
                return id;
            List<ulong> ids;
            try
            {
                ids = await _api.GetBelWhere(code);
            }
            catch (Exception ex)
            {
                failedCodes[code] = ex.Message;
                throw;
            }
            id = ids.Count > 0 ? ids[0] : null;
            if (id == null)
                failedCodes[code] = "unknown code";
            return _ids[code] = id;
        }
    }
}
