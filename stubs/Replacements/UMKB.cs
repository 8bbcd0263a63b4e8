// Replacement for UMKBCryptography and UMKBCoreAPI (not served): the id decryption and the one
// terminology-service call the migration makes; SM.Measurer's provider, which nothing calls.
using System.Security.Cryptography;
using Newtonsoft.Json;
using UMKBCoreAPI.Api.Keys;

namespace UMKBCryptography
{
    public class Encryptor
    {
        private readonly byte[] _key;

        public Encryptor(string password)
        {
            _key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password));
        }

        /// <summary>
        /// The value is the Base64 of one AES-256 block (ECB, no padding) holding the id as 8
        /// big-endian bytes followed by 8 zero bytes; anything else throws.
        /// </summary>
        public ulong DecryptBigId(string value)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            var block = aes.DecryptEcb(Convert.FromBase64String(value), PaddingMode.None);
            if (block.Length != 16 || block.Skip(8).Any(b => b != 0))
                throw new CryptographicException("Not an encrypted id");
            return System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(block);
        }
    }
}

namespace UMKBCoreAPI.Api.Keys
{
    public class MainKeys
    {
        public KeysUmkb Umkb { get; set; }
    }

    public class KeysUmkb
    {
        public string GetBelWhere { get; set; }
    }
}

namespace UMKBCoreAPI.Api
{
    public class UmkbApiWeb
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly MainKeys _keys;
        private readonly string _url;

        public UmkbApiWeb(MainKeys keys, string url)
        {
            _keys = keys;
            _url = url.TrimEnd('/');
        }

        public UmkbApiWeb(string url) : this(new MainKeys { Umkb = new KeysUmkb() }, url)
        {
        }

        /// <summary>The concept ids bound to a code; empty for an unknown code, a failure status throws.</summary>
        public async Task<List<ulong>> GetBelWhere(string code)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_url}/bel/where?code={Uri.EscapeDataString(code)}");
            request.Headers.Add("key", _keys.Umkb.GetBelWhere);
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<ulong>>(await response.Content.ReadAsStringAsync());
        }
    }
}

namespace SM.Measurer.Services
{
    public class ErsatzMeasurerProvider
    {
    }
}
