/*
 * Decrypts the ids in a patient's disease, co_disease and allergy lists in place, using
 * Encryptor.DecryptBigId. A null patient yields a new empty Patient. Otherwise the same instance
 * is returned, already modified.
 */
using ECPLib.Common.Patient.Models;
using System;
using UMKBCryptography;

namespace RENRILIO.ECPIntegration.Migration
{
    public static class Cipher
    {
        /// <summary>
        /// The * quantifier means an empty string also matches, along with any run of ASCII digits.
        /// </summary>
        public const string IsNumeric = @"^[0-9]*$";
        public const uint LiquidId = 690001089;

        /// <summary>
        /// Расшифровываем id диагнозов, коморбидных диагнозов и аллергий
        /// </summary>
        public static Patient DecryptPatient(Patient patient, Encryptor service)
        {
            if (patient == null)
            {
                return new Patient();
            }
            // Диагнозы
            if (patient.disease != null)
            {
                for (int i = 0; i < patient.disease.Count; i++)
                {
                    // Each item has its own try, so if decryption fails that id keeps its original
                    // value and the loop goes on. A list can end up only partly decrypted.
                    try {  patient.disease[i].id = service.DecryptBigId(patient.disease[i].id).ToString(); } 
                    catch (Exception ) {}
                }
            }
            // Коморбидные диагнозы
            if (patient.co_disease != null)
            {
                for (int i = 0; i < patient.co_disease.Count; i++)
                {
                    // Same per-item handling as for the main diagnoses.
                    try {  patient.co_disease[i].id = service.DecryptBigId(patient.co_disease[i].id).ToString(); }
                    catch (Exception ) {}
                }
            }
            // Аллергии
            if (patient.allergy != null)
            {
                for (int i = 0; i < patient.allergy.Count; i++)
                {
                    try {  patient.allergy[i].id = service.DecryptBigId(patient.allergy[i].id).ToString(); }
                    catch (Exception ) {}
                }
            }
            // The caller's original reference sees the same changes, because the lists were edited
            // directly.
            return patient;
        }
    }
}
