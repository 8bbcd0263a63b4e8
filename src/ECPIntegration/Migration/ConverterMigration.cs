/*
 * Turns patient cards and prescription check logs from the ECPLib models into flat lists of
 * RENRILIORecord rows linked by parent and header ids. ConvertPatient and GetPatientsDiseseases
 * build a protocol header for each block of patient data and hang fact and entity rows under it.
 * Convert and ConvertWithDiagnosis walk a CheckLog's drug groups and loose drugs through ConvDrug,
 * which calls ParseDrug and then ExtractFacts. They then reconcile statuses and cancellation times
 * between group drugs, their child drugs and the closing Pharm protocol row. Errors collect in one
 * StringBuilder and reach ThrowIfNeed only when throwIfNeed is set.
 */
using RENRILIO.CoreLib.Constants;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Data.Enums.Promts;
using RENRILIO.CoreLib.Utils;
using RENRILIO.ECPIntegration;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Extensions;
using ECPLib.Common.Drugs.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using MongoDB.Bson;
using Patient = ECPLib.Common.Patient.Models.Patient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENRILIO.ECPIntegration.Migration;
/// <summary>
/// Stateless helpers; every method builds new records from its arguments, and Convert and
/// ConvertWithDiagnosis also modify the CheckLog's drugs list that is passed in.
/// </summary>
internal static class ConverterMigration
{
    /// <summary>
    /// Builds an empty Allergy entity row at level 920 under the given parent and header, carrying
    /// only the owner ids.
    /// </summary>
    private static RENRILIORecord CreateAllergy(RENRILIOId parent, RENRILIOId header, ulong patientId, ulong? doctorId, ulong? clinicId, ulong? departmentId)
    {
        return new RENRILIORecord(parent, header)
        {
            EndId = ConverterConstants.Allergy,
            Level = 920,
            Type = RENRILIODataType.Entity,
            Status = RENRILIODataStatus.Valid,
            ClinicId = clinicId,
            PatientId = patientId,
            DoctorId = doctorId,
            DepartmentId = departmentId,
        };
    }

    /// <summary>
    /// Serializes the concept into the row's BSON payload and takes EndId from concept.id. The
    /// caller picks parent, header and data type, for example Entity for diagnoses and Fact for
    /// allergies in ConvertPatient.
    /// </summary>
    private static RENRILIORecord ConvertConcept(Concept concept, ulong patientId,
        ulong? doctorId, ulong? clinicId, ulong? departmentId, RENRILIOId parent, RENRILIOId header, RENRILIODataType dataType)
    {
        var bson = concept.ToBsonDocument();
        return new RENRILIORecord(parent, header, bson)
        {
            EndId = IdConverter.ConvertBigIdToUlongId(concept.id),
            Level = 3004,
            Type = dataType,
            Status = RENRILIODataStatus.Valid,
            ParsingPromt = new ParsingPromt(
                contentA: ValueContentType.String, contentB: BsonContentType.Document,
                aContentA: ValueAContentType.Double, aContentB: ValueBContentType.Null,
                aContentC: ValueCContentType.Null, aContentD: ValueDContentType.Null),
            ClinicId = clinicId,
            PatientId = patientId,
            DoctorId = doctorId,
            DepartmentId = departmentId
        };
    }
    /// <summary>
    /// Emits the patient as blocks of rows: an AdditionalInformation protocol holding the whole
    /// patient as BSON, a ConstantParameters/Antrophometric block with sex, birthdate, weight and
    /// height facts, and MainDiagnosis, CoDiagnosis and AllergyAnamnesis protocols with one concept
    /// row per item. When status, CancelledAt and createdAt are given, they overwrite those fields
    /// on every emitted row at the end.
    /// </summary>
    public static bool ConvertPatient(Patient patient, ulong patientId, ulong doctorId, ulong clinicId, ulong? departmentId,
        RENRILIODataStatus? status, DateTime? CancelledAt, DateTime? createdAt,
        out List<RENRILIORecord> records)
    {
        records = new List<RENRILIORecord>();
        var bson = patient.ToBsonDocument();
        // Always added, so records is never empty on return.
        var info = new RENRILIORecord(bson, null)
        {
            EndId = ConverterConstants.AdditionalInformation,
            Type = RENRILIODataType.Protocol,
            Status = RENRILIODataStatus.Valid,
            ParsingPromt = new ParsingPromt(
                contentA: ValueContentType.String, contentB: BsonContentType.Document,
                aContentA: ValueAContentType.Double, aContentB: ValueBContentType.Null,
                aContentC: ValueCContentType.Null, aContentD: ValueDContentType.Null),
            ClinicId = clinicId,
            DepartmentId = departmentId,
            PatientId = patientId,
            DoctorId = doctorId,
        };
        records.Add(info);

        // Held apart from records so the block can be dropped when no anthropometric fact was
        // found.
        var constantRecords = new List<RENRILIORecord>();

        var constParameters = new RENRILIORecord()
        {
            EndId = ConverterConstants.ConstantParameters,
            Type = RENRILIODataType.Protocol,
            DepartmentId = departmentId,
            Status = RENRILIODataStatus.Valid,
            ClinicId = clinicId,
            PatientId = patientId,
            DoctorId = doctorId,
        };
        constantRecords.Add(constParameters);
        // Child of constParameters, used as both parent and header, so the facts below point at
        // antr as parent and at constParameters as header.
        var antr = new RENRILIORecord(constParameters.Id, constParameters.Id, null)
        {
            EndId = ConverterConstants.Antrophometric,
            Type = RENRILIODataType.Entity,
            Status = RENRILIODataStatus.Valid,
            DepartmentId = departmentId,
            ClinicId = clinicId,
            PatientId = patientId,
            DoctorId = doctorId,
        };
        constantRecords.Add(antr);
        // The Sex fact is added for any non-null value. A recognised spelling also sets ValueA and
        // adds a MaleSex or FemaleSex fact; an unrecognised one leaves the Sex fact without
        // ValueA.
        if (patient.sex != null)
        {
            var sex = new RENRILIORecord(antr.Id, constParameters.Id, null)
            {
                EndId = ConverterConstants.Sex,
                Type = RENRILIODataType.Fact,
                Status = RENRILIODataStatus.Valid,
                DepartmentId = departmentId,
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
            };
            constantRecords.Add(sex);
            // The Latin and Cyrillic spellings are matched after ToLower, so "Male" and "MALE"
            // both reach the male branch.
            switch (patient.sex.ToLower())
            {
                case "м":
                case "m":
                case "male":
                case "man":
                case "муж":
                case "мужской":
                    // ValueA is 1 for male and 2 for female.
                    sex.ValueA = 1;
                    var male = new RENRILIORecord(antr.Id, constParameters.Id, null)
                    {
                        EndId = ConverterConstants.MaleSex,
                        Type = RENRILIODataType.Fact,
                        Status = RENRILIODataStatus.Valid,
                        DepartmentId = departmentId,
                        ClinicId = clinicId,
                        PatientId = patientId,
                        DoctorId = doctorId,
                    };
                    constantRecords.Add(male);
                    break;
                case "женский":
                case "жен":
                case "ж":
                case "f":
                case "female":
                case "woman":
                case "w":
                    sex.ValueA = 2;
                    var female = new RENRILIORecord(antr.Id, constParameters.Id, null)
                    {
                        EndId = ConverterConstants.FemaleSex,
                        Type = RENRILIODataType.Fact,
                        Status = RENRILIODataStatus.Valid,
                        DepartmentId = departmentId,
                        ClinicId = clinicId,
                        PatientId = patientId,
                        DoctorId = doctorId,
                    };
                    constantRecords.Add(female);
                    break;
            }
        }
        if (patient.birthdate != null)
        {
            var birthdate = new RENRILIORecord(antr.Id, constParameters.Id, null)
            {
                EndId = ConverterConstants.BirthdateId,
                Type = RENRILIODataType.Fact,
                Status = RENRILIODataStatus.Valid,
                DepartmentId = departmentId,
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
                ValueA = patient.birthdate,
            };
            constantRecords.Add(birthdate);
        }
        if (patient.weight != null)
        {
            // Unlike birthdate and sex, these rows use the two-argument constructor with no BSON
            // argument.
            var weight = new RENRILIORecord(antr.Id, constParameters.Id)
            {
                EndId = ConverterConstants.Weight,
                Type = RENRILIODataType.Fact,
                Status = RENRILIODataStatus.Valid,
                DepartmentId = departmentId,
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
                ValueA = patient.weight,
            };
            constantRecords.Add(weight);
        }
        // The growth field is stored under the Heigh constant.
        if (patient.growth != null)
        {
            var heigh = new RENRILIORecord(antr.Id, constParameters.Id)
            {
                EndId = ConverterConstants.Heigh,
                Type = RENRILIODataType.Fact,
                Status = RENRILIODataStatus.Valid,
                ClinicId = clinicId,
                DepartmentId = departmentId,
                PatientId = patientId,
                DoctorId = doctorId,
                ValueA = patient.growth,
            };
            constantRecords.Add(heigh);
        }
        // The two container rows alone make a count of 2, so the block is kept only if at least
        // one fact was added. For example, a patient with only sex "x" still gives 3 rows and is
        // kept.
        if (constantRecords.Count > 2)
            records.AddRange(constantRecords);

        if (patient.disease != null && patient.disease.Count > 0)
        {
            var mainDiagnosis = new RENRILIORecord()
            {
                EndId = ConverterConstants.MainDiagnosisId,
                Type = RENRILIODataType.Protocol,
                Status = RENRILIODataStatus.Valid,
                DepartmentId = departmentId,
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
            };
            records.Add(mainDiagnosis);
            foreach (var disease in patient.disease)
            {
                // Each diagnosis concept uses the header row as both its parent and its header.
                records.Add(ConvertConcept(disease, patientId, doctorId, clinicId, departmentId, mainDiagnosis.Id, mainDiagnosis.Id, RENRILIODataType.Entity));
            }
        }
        if (patient.co_disease != null && patient.co_disease.Count > 0)
        {
            var coDiagnosis = new RENRILIORecord()
            {
                EndId = ConverterConstants.CoDiagnosisId,
                Type = RENRILIODataType.Protocol,
                Status = RENRILIODataStatus.Valid,
                DepartmentId = departmentId,
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
            };
            records.Add(coDiagnosis);
            foreach (var coDisease in patient.co_disease)
            {
                records.Add(ConvertConcept(coDisease, patientId, doctorId, clinicId, departmentId, coDiagnosis.Id, coDiagnosis.Id, RENRILIODataType.Entity));
            }
        }
        if (patient.allergy != null && patient.allergy.Count > 0)
        {
            var allergyAnamnesis = new RENRILIORecord()
            {
                EndId = ConverterConstants.AllergyAnamnesisId,
                Type = RENRILIODataType.Protocol,
                Status = RENRILIODataStatus.Valid,
                DepartmentId = departmentId,
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
            };
            records.Add(allergyAnamnesis);
            foreach (var alergy in patient.allergy)
            {
                // Allergy concepts take the header row's HeaderId rather than its Id as header and
                // are stored as Fact rows, unlike the Entity diagnosis rows.
                records.Add(ConvertConcept(alergy, patientId, doctorId, clinicId, departmentId, allergyAnamnesis.Id, allergyAnamnesis.HeaderId, RENRILIODataType.Fact));
            }
        }
        // These overrides run after all rows exist, so they also replace the Valid status set on
        // each row above.
        if(status != null)
            foreach(var record in records)
                record.Status = status.Value;
        if (CancelledAt != null)
            foreach (var record in records)
                record.CancellationTime = CancelledAt.Value;
        if(createdAt != null)
            foreach(var record in records)
                record.CreationTime = createdAt.Value;
        // Because the info row is always added, this is true whenever the method returns.
        return records.Count > 0;
    }

    /// <summary>
    /// Same main-diagnosis block as in ConvertPatient, with nothing else. Rows are emitted only
    /// when the patient has at least one disease, so an empty or null list returns false with an
    /// empty list.
    /// </summary>
    public static bool GetPatientsDiseseases(Patient patient, ulong patientId, ulong? doctorId,
        ulong? clinicId, ulong? departmentId, RENRILIODataStatus? status, DateTime? CancelledAt, DateTime? createdAt,
        out List<RENRILIORecord> records)
    {
        records = new List<RENRILIORecord>();
        if (patient.disease != null && patient.disease.Count > 0)
        {
            var mainDiagnosis = new RENRILIORecord
            {
                EndId = ConverterConstants.MainDiagnosisId,
                Type = RENRILIODataType.Protocol,
                Status = RENRILIODataStatus.Valid,
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
                DepartmentId = departmentId
            };
            records.Add(mainDiagnosis);
            foreach (var disease in patient.disease)
            {
                records.Add(ConvertConcept(disease, patientId, doctorId, clinicId, departmentId, mainDiagnosis.Id, mainDiagnosis.Id, RENRILIODataType.Entity));
            }
        }
        if (status != null)
            foreach (var record in records)
                record.Status = status.Value;
        if (CancelledAt != null)
            foreach (var record in records)
                record.CancellationTime = CancelledAt.Value;
        if(createdAt != null)
            foreach (var record in records)
                record.CreationTime = createdAt.Value;
        return records.Count > 0;
    }

    /// <summary>
    /// Converts one check log into drug rows and a closing Pharm protocol row. On an unparsable id
    /// it only logs the failure, and records stays empty unless ThrowIfNeed raises. checkLog.drugs
    /// and checkLog.liquids are iterated without null checks, and grouped drugs are removed from
    /// checkLog.drugs itself.
    /// </summary>
    public static void Convert(CheckLog checkLog, bool throwIfNeed, out List<RENRILIORecord> records)
    {
        records = new List<RENRILIORecord>();
        var errorLog = new StringBuilder();

        // The parsed id becomes the protocol id and the header of every drug row.
        if (TryConvertId(checkLog.id, out var id))
        {
            var allDrugs = checkLog.drugs;
            var drugGroups = checkLog.liquids;
            // A non-numeric patient id falls back to the system patient. Doctor and clinic ids are
            // parsed with ulong.Parse, so a non-empty non-numeric value throws instead of falling
            // back.
            var patientId = ulong.TryParse(checkLog.patientid, out var pat) ? pat : RENRILIOConstants.SystemPatient;
            var doctorId = !string.IsNullOrEmpty(checkLog.doctor_id) ? ulong.Parse(checkLog.doctor_id) : RENRILIOConstants.SystemDoctor;
            var clinicId = !string.IsNullOrEmpty(checkLog.clinic_id) ? ulong.Parse(checkLog.clinic_id) : RENRILIOConstants.SystemLPU;
            ulong? departmentId = null;
            if (ulong.TryParse(checkLog.dep_id, out var dep))
            {
                departmentId = dep;
            }
            // checkLog.date is taken as Unix epoch milliseconds; for example, 86400000 gives
            // 1970-01-02. The DateTime kind here is Unspecified, unlike the Utc kind used for
            // drug.date in ParseDrug.
            var creationTime = new DateTime(1970, 1, 1).AddMilliseconds(checkLog.date);
            // The payload is the whole log without the drug lists, which are emitted as separate
            // rows below.
            var bson = checkLog.ToBsonDocument();
            bson.Remove("drugs");
            bson.Remove("liquids");
            // Each entry of liquids is a group head drug. The drugs that share its group become
            // its children.
            foreach (var drug in drugGroups)
            {
                if (drug.group != null)
                {
                    // The Check result is ignored for group heads; any message still goes into
                    // errorLog.
                    _ = drug.Check(errorLog);
                    if (throwIfNeed)
                        errorLog.ThrowIfNeed();
                    var children = allDrugs
                        .Where(d => d.group == drug.group)
                        .ToList();

                    // Grouped drugs are removed so the loose-drug loop below skips them. This also
                    // shrinks the caller's checkLog.drugs.
                    allDrugs.RemoveAll(d => d.group == drug.group);

                    var drugRecords = ConvDrug(drug, patientId, doctorId, clinicId, departmentId, id, creationTime);
                    var childRecords = new List<RENRILIORecord>();
                    foreach (var child in children)
                    {
                        _ = child.Check(errorLog);
                        if (throwIfNeed)
                            errorLog.ThrowIfNeed();
                        // drugRecords[0] is the head's own drug row, because ConvDrug always puts
                        // it first. Children point to it as parent.
                        var childDrugRecords = ConvDrug(child, patientId, doctorId, clinicId, departmentId, id, creationTime, drugRecords[0].Id);
                        childRecords.AddRange(childDrugRecords);
                    }

                    // A deleted head deletes all children and gives them its own cancellation
                    // time.
                    if (drugRecords[0].Status == RENRILIODataStatus.Deleted)
                    {
                        foreach (var record in childRecords)
                        {
                            record.Status = RENRILIODataStatus.Deleted;
                            record.CancellationTime = drugRecords[0].CancellationTime;
                        }
                    }
                    else if (childRecords.Any() && childRecords.All(r => r.Status == RENRILIODataStatus.MarkedToDelete))
                    {
                        // Only reached when there is at least one child and all children are
                        // MarkedToDelete; the head's drug and fact rows then follow them and are
                        // cancelled at their creation time.
                        foreach (var record in drugRecords)
                        {
                            record.Status = RENRILIODataStatus.MarkedToDelete;
                            record.CancellationTime = record.CreationTime;
                        }
                    }
                    else if (childRecords.Any())
                    {
                        // Otherwise the head lasts as long as its longest-lived child. For
                        // example, children cancelled at 10:00 and 12:00 give the head 12:00.
                        var maxCancellationTime = childRecords.Max(b => b.CancellationTime);
                        foreach (var record in drugRecords)
                            record.CancellationTime = maxCancellationTime;
                    }

                    // Runs after the branches above, so a head with no children always ends
                    // Deleted with its cancellation reset to its creation time, even if it was
                    // already Deleted with another time.
                    if (childRecords.Count == 0)
                    {
                        foreach (var record in drugRecords)
                        {
                            record.CancellationTime = record.CreationTime;
                            record.Status = RENRILIODataStatus.Deleted;
                        }
                    }

                    // Head rows come before their children in the output.
                    records.AddRange(drugRecords);
                    records.AddRange(childRecords);
                }
                else
                {
                    // A group head with a null group is not converted; only this message is
                    // logged.
                    errorLog.Append("drug group is null!\n");
                }

                if (throwIfNeed)
                    errorLog.ThrowIfNeed();
            }
            // Only the drugs left after group removal are handled here. A drug whose Check returns
            // false is skipped silently unless ThrowIfNeed raises on the message Check appended.
            foreach (var drug in allDrugs)
            {
                bool r = drug.Check(errorLog);
                if (r)
                {
                    if (throwIfNeed)
                        errorLog.ThrowIfNeed();
                    var res = ConvDrug(drug, patientId, doctorId, clinicId, departmentId, id, creationTime);
                    records.AddRange(res);
                }
            }

            // The protocol row is built last and reuses the check log id. Its status is derived
            // from the drug rows gathered so far.
            var protocol = new RENRILIORecord(id, id, id, creationTime, bson)
            {
                EndId = ConverterConstants.Pharm,
                Type = RENRILIODataType.Protocol,
                CreationTime = creationTime,
                ParsingPromt = new ParsingPromt(
                contentA: ValueContentType.String, contentB: BsonContentType.Document,
                aContentA: ValueAContentType.Double, aContentB: ValueBContentType.Null,
                aContentC: ValueCContentType.Null, aContentD: ValueDContentType.Null),
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
                DepartmentId = departmentId,
            };

            // Lazy query; it is evaluated in the branches below, before the protocol itself is
            // added.
            var valid = records.Where(r => r.Status == RENRILIODataStatus.Valid);
            // A repealed log is deleted as of now in UTC, whatever the drug statuses are.
            if (checkLog.repeal)
            {
                protocol.CancellationTime = DateTime.UtcNow;
                protocol.Status = RENRILIODataStatus.Deleted;
            }
            else if (records.All(r => r.Status == RENRILIODataStatus.MarkedToDelete))
            {
                // All on an empty list is true, so a log with no converted drugs lands here as
                // MarkedToDelete.
                protocol.CancellationTime = protocol.CreationTime;
                protocol.Status = RENRILIODataStatus.MarkedToDelete;
            }
            else if (records.All(r => r.Status == RENRILIODataStatus.MarkedToDelete || r.Status == RENRILIODataStatus.Deleted))
            {
                // Every row is MarkedToDelete or Deleted and at least one is Deleted; the protocol
                // is deleted at the latest cancellation time among them.
                protocol.CancellationTime = records.Max(r => r.CancellationTime);
                protocol.Status = RENRILIODataStatus.Deleted;
            }
            else if (valid.Any())
            {
                // With any valid row the protocol stays valid until the latest cancellation among
                // the valid rows. If no branch matches, the status and cancellation set by the
                // constructor are kept.
                protocol.CancellationTime = valid.Max(r => r.CancellationTime);
                protocol.Status = RENRILIODataStatus.Valid;
            }
            records.Add(protocol);
            if (throwIfNeed)
            {
                errorLog.ThrowIfNeed();
            }
        }
        else
        {
            // The message carries the raw id, or the text "null", so a failed log can be traced.
            errorLog.Append("Failed to parse checkLog.Id to RENRILIOId! (Guid or ObjectId required!). Id: ");
            errorLog.Append(checkLog.id ?? "null");
            errorLog.AppendLine();
            if (throwIfNeed)
                errorLog.ThrowIfNeed();
        }
    }

    /// <summary>
    /// Identical to Convert step for step, except that a non-null start becomes the protocol's
    /// StartId and every emitted row's RootId.
    /// </summary>
    public static void ConvertWithDiagnosis(CheckLog checkLog, bool throwIfNeed, Guid? start, List<string> dises, out List<RENRILIORecord> records)
    {
        records = new List<RENRILIORecord>();
        var errorLog = new StringBuilder();

        if (TryConvertId(checkLog.id, out var id))
        {
            var allDrugs = checkLog.drugs;
            var drugGroups = checkLog.liquids;
            var patientId = ulong.TryParse(checkLog.patientid, out var pat) ? pat : RENRILIOConstants.SystemPatient;
            var doctorId = !string.IsNullOrEmpty(checkLog.doctor_id) ? ulong.Parse(checkLog.doctor_id) : RENRILIOConstants.SystemDoctor;
            var clinicId = !string.IsNullOrEmpty(checkLog.clinic_id) ? ulong.Parse(checkLog.clinic_id) : RENRILIOConstants.SystemLPU;
            ulong? departmentId = null;
            if (ulong.TryParse(checkLog.dep_id, out var dep))
            {
                departmentId = dep;
            }
            // Same epoch-millisecond conversion as in Convert, giving an Unspecified-kind
            // DateTime.
            var creationTime = new DateTime(1970, 1, 1).AddMilliseconds(checkLog.date);
            var bson = checkLog.ToBsonDocument();
            bson.Remove("drugs");
            bson.Remove("liquids");
            foreach (var drug in drugGroups)
            {
                if (drug.group != null)
                {
                    _ = drug.Check(errorLog);
                    if (throwIfNeed)
                        errorLog.ThrowIfNeed();
                    var children = allDrugs
                        .Where(d => d.group == drug.group)
                        .ToList();

                    // As in Convert, this removes grouped drugs from the caller's checkLog.drugs.
                    allDrugs.RemoveAll(d => d.group == drug.group);

                    var drugRecords = ConvDrug(drug, patientId, doctorId, clinicId, departmentId, id, creationTime);
                    var childRecords = new List<RENRILIORecord>();
                    foreach (var child in children)
                    {
                        _ = child.Check(errorLog);
                        if (throwIfNeed)
                            errorLog.ThrowIfNeed();
                        var childDrugRecords = ConvDrug(child, patientId, doctorId, clinicId, departmentId, id, creationTime, drugRecords[0].Id);
                        childRecords.AddRange(childDrugRecords);
                    }

                    if (drugRecords[0].Status == RENRILIODataStatus.Deleted)
                    {
                        foreach (var record in childRecords)
                        {
                            record.Status = RENRILIODataStatus.Deleted;
                            record.CancellationTime = drugRecords[0].CancellationTime;
                        }
                    }
                    else if (childRecords.Any() && childRecords.All(r => r.Status == RENRILIODataStatus.MarkedToDelete))
                    {
                        foreach (var record in drugRecords)
                        {
                            record.Status = RENRILIODataStatus.MarkedToDelete;
                            record.CancellationTime = record.CreationTime;
                        }
                    }
                    else if (childRecords.Any())
                    {
                        var maxCancellationTime = childRecords.Max(b => b.CancellationTime);
                        foreach (var record in drugRecords)
                            record.CancellationTime = maxCancellationTime;
                    }

                    if (childRecords.Count == 0)
                    {
                        foreach (var record in drugRecords)
                        {
                            record.CancellationTime = record.CreationTime;
                            record.Status = RENRILIODataStatus.Deleted;
                        }
                    }

                    records.AddRange(drugRecords);
                    records.AddRange(childRecords);
                }
                else
                {
                    errorLog.Append("drug group is null!\n");
                }

                if (throwIfNeed)
                    errorLog.ThrowIfNeed();
            }
            foreach (var drug in allDrugs)
            {
                bool r = drug.Check(errorLog);
                if (r)
                {
                    if (throwIfNeed)
                        errorLog.ThrowIfNeed();
                    var res = ConvDrug(drug, patientId, doctorId, clinicId, departmentId, id, creationTime);
                    records.AddRange(res);
                }
            }

            var protocol = new RENRILIORecord(id, id, id, creationTime, bson)
            {
                EndId = ConverterConstants.Pharm,
                Type = RENRILIODataType.Protocol,
                CreationTime = creationTime,
                ParsingPromt = new ParsingPromt(
                contentA: ValueContentType.String, contentB: BsonContentType.Document,
                aContentA: ValueAContentType.Double, aContentB: ValueBContentType.Null,
                aContentC: ValueCContentType.Null, aContentD: ValueDContentType.Null),
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
                DepartmentId = departmentId,
            };

            var valid = records.Where(r => r.Status == RENRILIODataStatus.Valid);
            // Same status reconciliation as in Convert; see the cases there.
            if (checkLog.repeal)
            {
                protocol.CancellationTime = DateTime.UtcNow;
                protocol.Status = RENRILIODataStatus.Deleted;
            }
            else if (records.All(r => r.Status == RENRILIODataStatus.MarkedToDelete))
            {
                protocol.CancellationTime = protocol.CreationTime;
                protocol.Status = RENRILIODataStatus.MarkedToDelete;
            }
            else if (records.All(r => r.Status == RENRILIODataStatus.MarkedToDelete || r.Status == RENRILIODataStatus.Deleted))
            {
                protocol.CancellationTime = records.Max(r => r.CancellationTime);
                protocol.Status = RENRILIODataStatus.Deleted;
            }
            else if (valid.Any())
            {
                protocol.CancellationTime = valid.Max(r => r.CancellationTime);
                protocol.Status = RENRILIODataStatus.Valid;
            }
            records.Add(protocol);
            // Runs after the protocol is added, so the protocol row gets RootId too. Each row
            // receives its own RENRILIOId built from the same Guid.
            if (start is not null)
            {
                protocol.StartId = new(start.Value);

                foreach (var item in records)
                {
                    item.RootId = new(start.Value);
                }
            }

            if (throwIfNeed)
            {
                errorLog.ThrowIfNeed();
            }
        }
        else
        {
            errorLog.Append("Failed to parse checkLog.Id to RENRILIOId! (Guid or ObjectId required!). Id: ");
            errorLog.Append(checkLog.id ?? "null");
            errorLog.AppendLine();
            if (throwIfNeed)
                errorLog.ThrowIfNeed();
        }
    }

    /// <summary>
    /// Returns the drug's own row first and its fact rows after it; Convert relies on that order
    /// when it reads drugRecords[0].
    /// </summary>
    internal static List<RENRILIORecord> ConvDrug(Drug drug, ulong patientId,
        ulong? doctorId, ulong? clinicId, ulong? department, RENRILIOId protocolId, DateTime creationTime,
        RENRILIOId? parent = default)
    {
        var records = new List<RENRILIORecord>();
        var drugRecord = ParseDrug(drug, patientId, doctorId, clinicId, department, protocolId,
            creationTime, parent);
        records.Add(drugRecord);
        records.AddRange(ExtractFacts(drug, drugRecord));
        return records;
    }

    /// <summary>
    /// Builds the Level 3010 entity row for one drug. The header is the protocol id, the payload is
    /// the drug as BSON, and Value holds the UTF-8 bytes of drug.key. The object initializer runs
    /// after the constructor, so ParentId ends up null for top-level drugs and the group head's id
    /// for children.
    /// </summary>
    internal static RENRILIORecord ParseDrug(Drug drug, ulong patientId,
        ulong? doctorId, ulong? clinicId, ulong? department, RENRILIOId protocolId, DateTime creationTime,
        RENRILIOId? parent = default)
    {
        // drug.id must be a decimal ulong; otherwise the method throws ArgumentException with an
        // empty message, which stops the whole conversion.
        if (ulong.TryParse(drug.id, out var eid))
        {
            // Status and cancellation time come from the drug itself, with the protocol creation
            // time passed in as the reference.
            var cancellationInfo = drug.GetCancellationTimeAndStatus(creationTime);
            var cancellationTime = cancellationInfo.cancellationTime;
            var status = cancellationInfo.status;

            // A zero date means the drug has no timestamp of its own and inherits the protocol
            // time. Otherwise, for example 3600000 gives 01:00 UTC on 1970-01-01.
            DateTime drugCreationTime = drug.date == 0 ? creationTime
                : DateTime.UnixEpoch.AddMilliseconds(drug.date);

            var bson = drug.ToBsonDocument();
            var bytes = BytesParser.ConvertTextByUTF8(drug.key);
            return new RENRILIORecord(protocolId, protocolId, bson)
            {
                CreationTime = drugCreationTime,
                CancellationTime = cancellationTime,
                ParentId = parent,
                Level = 3010,
                EndId = IdConverter.ConvertBigIdToUlongId(eid),
                Type = RENRILIODataType.Entity,
                Status = status,
                DepartmentId = department,
                ParsingPromt = new ParsingPromt(
                    contentA: ValueContentType.Text, contentB: BsonContentType.Document,
                    aContentA: ValueAContentType.Double, aContentB: ValueBContentType.Null,
                    aContentC: ValueCContentType.Null, aContentD: ValueDContentType.Null),
                ClinicId = clinicId,
                PatientId = patientId,
                DoctorId = doctorId,
                Value = bytes
            };
        }
        throw new ArgumentException("");
    }

    /// <summary>
    /// Derives child rows from the drug's fields. Each row copies status, creation and cancellation
    /// time and owner ids from drugRecord, so it must run after ParseDrug and before any later
    /// status change is made to the group.
    /// </summary>
    internal static List<RENRILIORecord> ExtractFacts(Drug drug, RENRILIORecord drugRecord)
    {
        var records = new List<RENRILIORecord>();
        if (!string.IsNullOrEmpty(drug.mnnid))
        {
            // The mnn row has no parent, only drugRecord's header, is typed DrugPanelDose and
            // copies only PatientId among the owner ids.
            var record = new RENRILIORecord(null, drugRecord.HeaderId, drugRecord.CreationTime)
            {
                EndId = IdConverter.ConvertBigIdToUlongId(drug.mnnid),
                Type = RENRILIODataType.DrugPanelDose,
                Status = drugRecord.Status,
                CancellationTime = drugRecord.CancellationTime,
                CreationTime = drugRecord.CreationTime,
                PatientId = drugRecord.PatientId,
            };
            records.Add(record);
        }
        // Duration and frequency are added only when the id parses as ulong. Anything else is
        // dropped without an error.
        if (!string.IsNullOrEmpty(drug.duration_id)
            && ulong.TryParse(drug.duration_id, out var durationId))
        {
            var record = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId)
            {
                CreationTime = drugRecord.CreationTime,
                CancellationTime = drugRecord.CancellationTime,
                Level = 3015,
                EndId = IdConverter.ConvertBigIdToUlongId(durationId),
                Type = RENRILIODataType.Fact,
                Status = drugRecord.Status,
                ClinicId = drugRecord.ClinicId,
                PatientId = drugRecord.PatientId,
                DoctorId = drugRecord.DoctorId,
                DepartmentId = drugRecord.DepartmentId
            };
            records.Add(record);
        }
        if (!string.IsNullOrEmpty(drug.freq_id)
            && ulong.TryParse(drug.freq_id, out var freqId))
        {
            var record = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId)
            {
                CreationTime = drugRecord.CreationTime,
                Level = 3014,
                EndId = IdConverter.ConvertBigIdToUlongId(freqId),
                Type = RENRILIODataType.Fact,
                Status = drugRecord.Status,
                ClinicId = drugRecord.ClinicId,
                PatientId = drugRecord.PatientId,
                DoctorId = drugRecord.DoctorId,
                DepartmentId = drugRecord.DepartmentId,
                CancellationTime = drugRecord.CancellationTime,
            };
            records.Add(record);
        }
        if (drug.dosage != null)
        {
            // Form and method values of "0" are treated like empty and produce no row.
            if (!string.IsNullOrEmpty(drug.dosage.form)
                && drug.dosage.form != "0")
            {
                // The form id goes into ValueA under the fixed PharmFormId, while method below
                // uses its own id as EndId.
                var record = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId)
                {
                    CreationTime = drugRecord.CreationTime,
                    Level = 3012,
                    EndId = ConverterConstants.PharmFormId,
                    Type = RENRILIODataType.Fact,
                    Status = drugRecord.Status,
                    ClinicId = drugRecord.ClinicId,
                    PatientId = drugRecord.PatientId,
                    DoctorId = drugRecord.DoctorId,
                    DepartmentId = drugRecord.DepartmentId,
                    CancellationTime = drugRecord.CancellationTime,
                    ValueA = IdConverter.ConvertBigIdToUlongId(drug.dosage.form),
                };
                records.Add(record);
            }
            if (!string.IsNullOrEmpty(drug.dosage.method)
                && drug.dosage.method != "0")
            {
                var record = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId)
                {
                    Level = 3013,
                    EndId = IdConverter.ConvertBigIdToUlongId(drug.dosage.method),
                    Type = RENRILIODataType.Fact,
                    Status = drugRecord.Status,
                    ClinicId = drugRecord.ClinicId,
                    PatientId = drugRecord.PatientId,
                    DoctorId = drugRecord.DoctorId,
                    DepartmentId = drugRecord.DepartmentId,
                    CancellationTime = drugRecord.CancellationTime,
                    CreationTime = drugRecord.CreationTime,
                };
                records.Add(record);
            }
            if (drug.dosage.dosage != null)
            {
                // One row per dosage entry. ValueA and ValueC hold the amounts, and ValueB and
                // ValueD hold the parsed unit ids.
                foreach (var d in drug.dosage.dosage)
                {
                    var record = new RENRILIORecord(drugRecord.Id, drugRecord.HeaderId)
                    {
                        Level = 3011,
                        EndId = ConverterConstants.DosageId,
                        Type = RENRILIODataType.Fact,
                        Status = drugRecord.Status,
                        ClinicId = drugRecord.ClinicId,
                        PatientId = drugRecord.PatientId,
                        DoctorId = drugRecord.DoctorId,
                        DepartmentId = drugRecord.DepartmentId,
                        CancellationTime = drugRecord.CancellationTime,
                        CreationTime = drugRecord.CreationTime,
                        ValueA = d.value_1,
                        ValueB = ParseDosageId(d.id_1),
                        ValueC = d.value_2,
                        ValueD = ParseDosageId(d.id_2),
                    };
                    records.Add(record);
                }
            }
        }
        return records;
    }
    /// <summary>
    /// Null stays null, and a number string such as "12" becomes 12.0. uint.Parse throws on any
    /// text that is not a non-negative 32-bit integer, and that exception propagates out of
    /// ExtractFacts.
    /// </summary>
    private static double? ParseDosageId(string? id)
    {
        if (id != null)
        {
            return uint.Parse(id);
        }
        return null;
    }

    /// <summary>
    /// ObjectId is tried first, so a 24-hex-digit id is never read as a Guid. When false is
    /// returned, id still holds a value, and callers must ignore it.
    /// </summary>
    public static bool TryConvertId(string checkLogId, out RENRILIOId id)
    {
        if (ObjectId.TryParse(checkLogId, out var objId))
        {
            id = new RENRILIOId(objId);
            return true;
        }
        var r = Guid.TryParse(checkLogId, out var guid);
        id = new RENRILIOId(guid);
        return r;
    }
}
