using ECPLib.Common.Patient.Models;
using System;

namespace RENRILIO.ECPIntegration.Migration
{
    /// <summary>
    /// Модель, из которой берем Diagnosis
    /// </summary>
    public class CheckLog2 : CheckLog
    {
        /// <summary>
        /// Ид диагнозов
        /// </summary>
        public Guid? Diagnosis;


    }
}
