/*
 * Fixed concept ids for the nodes of the record tree, running from 1001 to 1016 with no value
 * repeated, so a node's kind can be told from its id alone.
 */
namespace RENRILIO.ECPIntegration.Constants
{
    /// <summary>
    /// Concept ids of the record tree's nodes.
    /// </summary>
    public static class ConverterConstants
    {
        /// <summary>
        /// This is a concept id and is not RENRILIODataType.Allergy, whose enum value is 4.
        /// </summary>
        public const ulong Allergy = 1001;
        public const ulong AdditionalInformation = 1002;
        public const ulong ConstantParameters = 1003;
        public const ulong Antrophometric = 1004;
        public const ulong Sex = 1005;
        public const ulong MaleSex = 1006;
        public const ulong FemaleSex = 1007;
        public const ulong BirthdateId = 1008;
        public const ulong Weight = 1009;
        public const ulong Heigh = 1010;
        public const ulong MainDiagnosisId = 1011;
        public const ulong CoDiagnosisId = 1012;
        public const ulong AllergyAnamnesisId = 1013;
        public const ulong Pharm = 1014;
        public const ulong PharmFormId = 1015;
        public const ulong DosageId = 1016;
    }
}
