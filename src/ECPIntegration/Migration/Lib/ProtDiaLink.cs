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
using ECPLib.Common.Billing.Client;
using RENRILIO.CoreLib.Entities;
using RENRILIO.ECPIntegration.Lib.Entities;
using RENRILIO.CoreLib.Services;
using RENRILIO.CoreLib.Data.Transforms.v2;
using Newtonsoft.Json;

namespace RENRILIO.ECPIntegration.Migration.Lib
{
    public class ProtDiaLink
    {
        [BsonId]
        public string id { get; set; }
        public Guid Diagnosis { get; set; }
        public List<string> disiseas { get; set; } = new List<string>();
    }
    
}
