/*
 * Checks and issues license keys of the form Base64(JSON) + "." + Base64(signature), where the
 * signature is RSA over the JSON bytes using SHA-256. GenerateLicenseKey serializes a LicenseInfo,
 * signs its UTF-8 bytes with a private key supplied by the caller and joins the two Base64 parts
 * with a dot. ValidateLicense splits a key, verifies the signature with the embedded public key,
 * and only then deserializes the JSON and checks the machine binding and the station count.
 * ValidateLicense reports every failure through a LicenseInfo with IsValid false and a message,
 * and does not throw.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace TalraNix.Shared.License
{
    /// <summary>
    /// 授权信息（RSA-2048 SHA256 签名）
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// These short JSON names are the payload's wire format; renaming one changes which field a
        /// key's JSON fills.
        /// </summary>
        [JsonProperty("mid")]
        public string MachineId { get; set; }
        [JsonProperty("sc")]
        public int StationCount { get; set; }
        [JsonProperty("brand")]
        public string Brand { get; set; }
        [JsonProperty("lid")]
        public string LicenseId { get; set; }
        [JsonProperty("iat")]
        public string IssuedAt { get; set; }
        [JsonProperty("cust")]
        public string CustomerName { get; set; }

        /// <summary>
        /// Runtime results only. JsonIgnore keeps them out of the serialized JSON, so they are
        /// never part of the signed payload.
        /// </summary>
        [JsonIgnore]
        public bool IsValid { get; set; }
        [JsonIgnore]
        public string ErrorMessage { get; set; }

        public override string ToString()
        {
            return $"MachineId={MachineId}, StationCount={StationCount}, Brand={this.Brand}, LicenseId={LicenseId}, IssuedAt={IssuedAt}";
        }
    }

    public static class LicenseManager
    {
        // RSA-2048 公钥存储在 DLL 中，公钥只能验签不能签名
        // RSA 私钥严禁进入安装包、DLL、exe 或客户端内存
        private const string PUBLIC_KEY_XML =
            "<RSAKeyValue>" +
            "<Modulus>s5j7zj6sKWGafxhkalWHmbVC5yUNKV43OYEIjzTyryVHiTHY+2IyRKN/gyVsixUo49KzqPvwAnQw3RUzbdkZWpI/l6hNM5BqXAhw3Rc2n0MkZS2A6GVOvFMMOU0zQA8hm8LsF/b31A2JozP7KBBqLZSpw1v9Wkahl8SRbtcFtteG+cPdUYMHZTCxZHs9hy1HnS0/CcaqQfKpTw7Hu+6d6fA5Itj6R1cr3A0OHp9Y6prNxscb8MBjRZKsPPC4ttf5mgsmwpDwj1N0Dca9TSg1v8K9zGorAskAPtOwwpjHVN8dV73kW6Yg1Sc9svKaoiVdSXlYNFac2WJfj1dcMnyZJQ==</Modulus>" +
            "<Exponent>AQAB</Exponent>" +
            "</RSAKeyValue>";

        /// <summary>
        /// 运行时校验授权（运行时只持有公钥）
        /// 先验签名，再校验 MachineId 绑定
        /// </summary>
        public static LicenseInfo ValidateLicense(string licenseKey, string expectedMachineId)
        {
            // This placeholder is returned on every failure path. On success a different object,
            // the deserialized info, is returned instead.
            var result = new LicenseInfo { IsValid = false };

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                result.ErrorMessage = "注册码不能为空";
                return result;
            }

            try
            {
                // 解析 "Base64Json.Base64Signature" 格式
                string[] parts = licenseKey.Trim().Split('.');
                // A key with no dot, or with more than one, is rejected here. Base64 text never
                // contains '.', so a well-formed key splits into exactly two parts.
                if (parts.Length != 2)
                {
                    result.ErrorMessage = "注册码格式错误";
                    return result;
                }

                string licenseJson = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                byte[] signatureBytes = Convert.FromBase64String(parts[1]);

                // The verified bytes are the UTF-8 encoding of the decoded text, which matches how
                // GenerateLicenseKey encodes the JSON it signs.
                byte[] licenseBytes = Encoding.UTF8.GetBytes(licenseJson);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PUBLIC_KEY_XML);

                    // 验签
                    if (!rsa.VerifyData(licenseBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes))
                    {
                        result.ErrorMessage = "注册码签名验证失败，可能被篡改";
                        return result;
                    }
                }

                // 签名通过，才解析授权信息
                LicenseInfo info = JsonConvert.DeserializeObject<LicenseInfo>(licenseJson);
                if (info == null)
                {
                    result.ErrorMessage = "注册码内容解析失败";
                    return result;
                }

                // 绑定当前机器
                if (!string.IsNullOrEmpty(info.MachineId) && !string.Equals(info.MachineId, expectedMachineId, StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorMessage = "注册码与当前机器不匹配";
                    return result;
                }

                // A count of zero or less is refused even when the signature is valid.
                if (info.StationCount <= 0)
                {
                    result.ErrorMessage = "授权站点数无效";
                    return result;
                }

                info.IsValid = true;
                info.ErrorMessage = null;
                return info;
            }
            catch (FormatException)
            {
                result.ErrorMessage = "注册码Base64解码失败";
                return result;
            }
            catch (CryptographicException ex)
            {
                result.ErrorMessage = "加密验证异常: " + ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "验证异常: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// （后台工具使用）用私钥签发注册码
        /// </summary>
        public static string GenerateLicenseKey(string machineId, int stationCount, string brand, string customerName, string privateKeyXml)
        {
            // The ID has the form "LIC-" + local date as yyyyMMdd + "-" + the first 8 hex
            // characters of a new GUID in upper case.
            string licenseId = "LIC-" + DateTime.Now.ToString("yyyyMMdd") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();

            var json = JsonConvert.SerializeObject(new LicenseInfo
            {
                MachineId = machineId,
                StationCount = stationCount,
                Brand = brand,
                LicenseId = licenseId,
                IssuedAt = DateTime.Now.ToString("yyyy-MM-dd"),
                CustomerName = customerName ?? ""
            });

            // These exact bytes are both signed and Base64-encoded into the key. The validator
            // re-encodes the decoded text and so gets the same bytes.
            byte[] licenseBytes = Encoding.UTF8.GetBytes(json);

            using (var rsa = new RSACryptoServiceProvider())
            {
                // privateKeyXml must include the private RSA parameters, because SignData needs
                // them to produce a signature.
                rsa.FromXmlString(privateKeyXml);
                byte[] signature = rsa.SignData(licenseBytes, CryptoConfig.MapNameToOID("SHA256"));

                string licenseB64 = Convert.ToBase64String(licenseBytes);
                string sigB64 = Convert.ToBase64String(signature);
                return licenseB64 + "." + sigB64;
            }
        }
    }
}
