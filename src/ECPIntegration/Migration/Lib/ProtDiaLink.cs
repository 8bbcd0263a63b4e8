/*
 * Document shape that maps a string id, stored as the BSON _id, to one diagnosis Guid and a list
 * of strings.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.IdGenerators;
using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using ECPLib.Common.Patient.Models;
using System.Security.Cryptography;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Services.Repositories;
using MongoDB.Bson.IO;
using RENRILIO.CoreLib.Services;
using Newtonsoft.Json;

namespace RENRILIO.ECPIntegration.Migration.Lib
{
    public class ProtDiaLink
    {
        [BsonId]
        public string id { get; set; }
        public Guid Diagnosis { get; set; }
        /// <summary>
        /// Starts empty so callers can add entries without a null check.
        /// </summary>
        public List<string> disiseas { get; set; } = new List<string>();
    }
    
}
