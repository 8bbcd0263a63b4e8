namespace RENRILIO.ECPIntegration.Constants
{
    /// <summary>
    /// Doctor and clinic that the records of ECP's current patient data are written under.
    /// </summary>
    public static class ECPSystemConstants
    {
        public const ulong SystemECPDoctor = 1;
        public const ulong SystemECPLPU = 1;
    }
}
