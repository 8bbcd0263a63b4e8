// Replacement for ECPLib (not served): the ECP source models, only the members the migration uses,
// named as the source documents name them.
namespace ECPLib.Common.General.Models
{
    public class Concept
    {
        public string id { get; set; }
    }
}

namespace ECPLib.Common.Patient.Models
{
    using ECPLib.Common.Checkup.Models;
    using ECPLib.Common.Drugs.Models;
    using ECPLib.Common.General.Models;

    public class Patient
    {
        public string id { get; set; }
        public string sex { get; set; }
        /// <summary>Epoch milliseconds.</summary>
        public long? birthdate { get; set; }
        public double? weight { get; set; }
        public double? growth { get; set; }
        public List<Concept> disease { get; set; }
        public List<Concept> co_disease { get; set; }
        public List<Concept> allergy { get; set; }
    }

    /// <summary>One pharmacotherapy protocol (check log) of a patient.</summary>
    public class CheckLog
    {
        public string id { get; set; }
        public string patientid { get; set; }
        public string doctor_id { get; set; }
        public string clinic_id { get; set; }
        public string dep_id { get; set; }
        /// <summary>Epoch milliseconds.</summary>
        public long date { get; set; }
        public bool repeal { get; set; }
        public Patient patient { get; set; }
        public List<Drug> drugs { get; set; }
        public List<Drug> liquids { get; set; }
        public List<Alert> warnings { get; set; }
    }
}

namespace ECPLib.Common.Drugs.Models
{
    public class Drug
    {
        public string id { get; set; }
        public string key { get; set; }
        public string group { get; set; }
        public string mnnid { get; set; }
        public string duration_id { get; set; }
        public string freq_id { get; set; }
        /// <summary>Epoch milliseconds, 0 when the drug has no own date.</summary>
        public long date { get; set; }
        /// <summary>Epoch milliseconds, 0 when the drug has no end.</summary>
        public long end_date { get; set; }
        public bool repeal { get; set; }
        public DrugDosage dosage { get; set; }
    }

    public class DrugDosage
    {
        public string form { get; set; }
        public string method { get; set; }
        public List<Dose> dosage { get; set; }
    }

    public class Dose
    {
        public double? value_1 { get; set; }
        public double? value_2 { get; set; }
        public string id_1 { get; set; }
        public string id_2 { get; set; }
    }
}

namespace ECPLib.Common.Checkup.Models
{
    public class Alert
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Title { get; set; }
        public int Level { get; set; }
        public bool Sticky { get; set; }
    }
}

namespace ECPLib.Checkup.Models
{
    public class Warning
    {
        public double? value { get; set; }
        public string title { get; set; }
        public string message { get; set; }
    }
}
