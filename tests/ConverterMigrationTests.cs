/*
 * Checks ConverterMigration's turning of patients and check logs into RENRILIORecord lists by
 * asserting record EndIds, statuses, values and times. Small builders make the inputs: Log wraps
 * drugs in a log for patient "5" dated Jan1, and D makes a drug. Convert and Protocol run the log
 * conversion and pick out its output. Encrypt makes the kind of encrypted concept id that
 * Cipher.DecryptPatient is expected to turn back into its number, and MigrationJobTests reuses it
 * to seed encrypted patient data.
 */
using System.Security.Cryptography;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Migration;
using UMKBCryptography;
using Xunit;

public class ConverterMigrationTests
{
    /// <summary>
    /// Epoch milliseconds. The tests below expect Dec31 and Jan2 to come back as 2023-12-31 and
    /// 2024-01-02 cancellation times, one day either side of Jan1.
    /// </summary>
    private const long Jan1 = 1704067200000, Dec31 = 1703980800000, Jan2 = 1704153600000;
    /// <summary>
    /// Same day as Jan1, the log date. The tests expect it wherever a time taken from the log's
    /// creation is used.
    /// </summary>
    private static readonly DateTime Created = new(2024, 1, 1);

    /// <summary>
    /// Null liquids become an empty list, so callers passing only drugs still give the converter a
    /// non-null list.
    /// </summary>
    internal static CheckLog Log(List<Drug> drugs, List<Drug> liquids = null, bool repeal = false, string id = "65920000a1b2c3d4e5f60001") =>
        new() { id = id, patientid = "5", date = Jan1, repeal = repeal, drugs = drugs, liquids = liquids ?? [] };

    /// <summary>
    /// An end of 0 leaves end_date unset. Dec31 makes a drug end before the log date, and Jan2
    /// makes it end after it.
    /// </summary>
    internal static Drug D(string id, string group = null, bool repeal = false, long end = 0) =>
        new() { id = id, group = group, repeal = repeal, end_date = end };

    /// <summary>
    /// Passes true as the second argument in every test that goes through this helper and returns
    /// only the out list.
    /// </summary>
    private static List<RENRILIORecord> Convert(CheckLog log)
    {
        ConverterMigration.Convert(log, true, out var records);
        return records;
    }

    /// <summary>
    /// Single throws unless exactly one record carries the Pharm EndId, so each use also checks
    /// that a log yields one protocol record.
    /// </summary>
    private static RENRILIORecord Protocol(CheckLog log) => Convert(log).Single(r => r.EndId == ConverterConstants.Pharm);

    /// <summary>
    /// Builds one 16-byte block with the id big-endian in the first 8 bytes and zeros after. It is
    /// encrypted with AES-ECB without padding under the SHA-256 of the migration password, then
    /// Base64-encoded.
    /// </summary>
    internal static string Encrypt(ulong id)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Migrator.Password));
        var block = new byte[16];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(block, id);
        return System.Convert.ToBase64String(aes.EncryptEcb(block, PaddingMode.None));
    }

    [Fact]
    public void ConvertPatient_FullPatient_GivesFactsDiagnosesAndAllergies()
    {
        var patient = new Patient
        {
            sex = "M", birthdate = 315532800000, weight = 80, growth = 180,
            disease = [new Concept { id = "500" }], co_disease = [new Concept { id = "510" }], allergy = [new Concept { id = "520" }],
        };
        // Passes no status, end or creation overrides (the four nulls), so the converter's own
        // values apply.
        ConverterMigration.ConvertPatient(patient, 5, 1, 2, null, null, null, null, out var records);

        // The expected order shows each container record before what it holds: 14 records for a
        // patient with sex, birth date, weight, growth and one concept in each of the three lists.
        Assert.Equal(new ulong[]
        {
            ConverterConstants.AdditionalInformation, ConverterConstants.ConstantParameters, ConverterConstants.Antrophometric,
            ConverterConstants.Sex, ConverterConstants.MaleSex, ConverterConstants.BirthdateId, ConverterConstants.Weight,
            ConverterConstants.Heigh, ConverterConstants.MainDiagnosisId, 500, ConverterConstants.CoDiagnosisId, 510,
            ConverterConstants.AllergyAnamnesisId, 520,
        }, records.Select(r => r.EndId));
        // Sex is stored both as ValueA (1 for "M", 2 for "ж") and as a separate MaleSex or
        // FemaleSex record.
        Assert.Equal(1, records.Single(r => r.EndId == ConverterConstants.Sex).ValueA);
        Assert.Equal(RENRILIODataType.Fact, records.Single(r => r.EndId == 520).Type);
        Assert.Equal(RENRILIODataType.Entity, records.Single(r => r.EndId == 500).Type);

        ConverterMigration.ConvertPatient(new Patient { sex = "ж" }, 5, 1, 2, null, null, null, null, out records);
        Assert.Equal(2, records.Single(r => r.EndId == ConverterConstants.Sex).ValueA);
        Assert.Contains(records, r => r.EndId == ConverterConstants.FemaleSex);
    }

    [Fact]
    public void ConvertPatient_UnknownSexAndEmptyPatient()
    {
        // An unrecognised sex still gives a Sex record, but with a null ValueA and no MaleSex or
        // FemaleSex child.
        ConverterMigration.ConvertPatient(new Patient { sex = "?" }, 5, 1, 2, null, null, null, null, out var records);
        Assert.Null(records.Single(r => r.EndId == ConverterConstants.Sex).ValueA);
        Assert.DoesNotContain(records, r => r.EndId is ConverterConstants.MaleSex or ConverterConstants.FemaleSex);

        // No sex, birth date, weight or growth: no empty container pair.
        ConverterMigration.ConvertPatient(new Patient(), 5, 1, 2, null, null, null, null, out records);
        // Only AdditionalInformation remains, so ConstantParameters and Antrophometric are left
        // out when nothing would go under them.
        Assert.Equal(ConverterConstants.AdditionalInformation, Assert.Single(records).EndId);
    }

    [Fact]
    public void ConvertPatient_OverridesReachEveryRecord()
    {
        var end = new DateTime(3000, 1, 1);
        // With weight 70 and disease 500 the records are AdditionalInformation,
        // ConstantParameters, Antrophometric, Weight, MainDiagnosisId and 500, giving 6.
        ConverterMigration.ConvertPatient(new Patient { weight = 70, disease = [new Concept { id = "500" }] }, 5, 1, 2, null,
            RENRILIODataStatus.User, end, Created, out var records);
        Assert.Equal(6, records.Count);
        Assert.All(records, r => Assert.Equal((RENRILIODataStatus.User, end, Created), (r.Status, r.CancellationTime, r.CreationTime)));
    }

    [Fact]
    public void Convert_GroupStatusFollowsItsChildren()
    {
        // A deleted group deletes its children at its own cancellation time.
        var records = Convert(Log([D("101", "g")], [D("100", "g", end: Dec31)]));
        // The liquid 100 ends on Dec31, before the log's Jan1, so it counts as deleted, and drug
        // 101 in group "g" takes that status and time.
        Assert.All(records.Where(r => r.EndId is 100 or 101), r => Assert.Equal(RENRILIODataStatus.Deleted, r.Status));
        Assert.Equal(new DateTime(2023, 12, 31), records.Single(r => r.EndId == 101).CancellationTime);

        // All children marked to delete: the group follows, at its creation time.
        var group = Convert(Log([D("101", "g", repeal: true), D("102", "g", repeal: true)], [D("100", "g")])).Single(r => r.EndId == 100);
        // Both drugs in "g" are repealed, so the group, though not ended itself, is marked to
        // delete at Created.
        Assert.Equal((RENRILIODataStatus.MarkedToDelete, Created), (group.Status, group.CancellationTime));

        // No children: deleted at its creation time.
        group = Convert(Log([], [D("100", "g")])).Single(r => r.EndId == 100);
        Assert.Equal((RENRILIODataStatus.Deleted, Created), (group.Status, group.CancellationTime));
    }

    [Fact]
    public void Convert_ProtocolStatusPrecedence()
    {
        // A repealed log deletes the protocol whatever its drugs say.
        Assert.Equal(RENRILIODataStatus.Deleted, Protocol(Log([D("1")], repeal: true)).Status);

        var marked = Protocol(Log([D("1", repeal: true)]));
        Assert.Equal((RENRILIODataStatus.MarkedToDelete, Created), (marked.Status, marked.CancellationTime));

        // One drug already ended (Dec31) and one repealed: Deleted wins over MarkedToDelete, at
        // Created.
        var deleted = Protocol(Log([D("1", end: Dec31), D("2", repeal: true)]));
        Assert.Equal((RENRILIODataStatus.Deleted, Created), (deleted.Status, deleted.CancellationTime));

        // No drug repealed and one still running to Jan2: the protocol stays Valid and its
        // cancellation time is the latest drug end, 2024-01-02.
        var valid = Protocol(Log([D("1", end: Jan2), D("2", end: Dec31)]));
        Assert.Equal((RENRILIODataStatus.Valid, new DateTime(2024, 1, 2)), (valid.Status, valid.CancellationTime));
    }

    [Fact]
    public void Convert_BadIdsThrow()
    {
        // A log id that is not hex, or a drug id that is not a number, makes the conversion throw
        // rather than give records.
        Assert.ThrowsAny<Exception>(() => Convert(Log([D("1")], id: "not-an-id")));
        Assert.ThrowsAny<Exception>(() => Convert(Log([D("x1")])));
    }

    [Fact]
    public void ConvertWithDiagnosis_SetsStartIdAndEveryRootId()
    {
        var start = Guid.NewGuid();
        // The given Guid becomes the Pharm record's StartId and the RootId of all records from the
        // log.
        ConverterMigration.ConvertWithDiagnosis(Log([D("1"), D("2")]), true, start, [], out var records);
        Assert.Equal(start, records.Single(r => r.EndId == ConverterConstants.Pharm).StartId.Guid);
        Assert.All(records, r => Assert.Equal(start, r.RootId.Guid));
    }

    [Fact]
    public void Cipher_DecryptPatient()
    {
        var patient = Cipher.DecryptPatient(new Patient { disease = [new() { id = Encrypt(42) }], allergy = [new() { id = "500" }] },
            new Encryptor(Migrator.Password));
        // The encrypted id comes back as "42", and the plain allergy id "500" is expected back
        // unchanged.
        Assert.Equal(("42", "500"), (patient.disease[0].id, patient.allergy[0].id));
        // A null patient is expected to give a non-null result rather than throw.
        Assert.NotNull(Cipher.DecryptPatient(null, new Encryptor(Migrator.Password)));
    }
}
