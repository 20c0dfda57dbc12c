using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PaviseApp
{
    /// <summary>
    /// The signed update manifest, a flat JSON object:
    /// {"version":"a.b.c.d","size":n,"sha256":"64 lowercase hex","urls":["https://..."],"signature":"base64"}.
    /// The signature is RSA PKCS#1 v1.5 over SHA-256 of the UTF-8 text
    /// "pavise-update-manifest-1\n" + version + "\n" + size + "\n" + sha256 + "\n" + one line per url.
    /// Every failure is an InvalidDataException or a CryptographicException.
    /// </summary>
    internal static class SelfUpdateManifest
    {
        /// <summary>
        /// RSA public key (XML form) of the release signer. This build carries none, so every
        /// manifest is refused and the dialog offers the manual download.
        /// </summary>
        private const string PublicKeyXml = "";
        private const long MaxSize = 128L * 1024 * 1024;
        private const int MaxUrls = 8;

        internal static SelfUpdatePackage ParseAndVerify(string manifestText)
        {
            if (string.IsNullOrEmpty(manifestText) || manifestText.Length > 64 * 1024) throw new InvalidDataException("更新清单为空或过大。");
            Dictionary<string, object> fields = new JsonReader(manifestText).ReadObject();
            string version = Field<string>(fields, "version");
            long size = Field<long>(fields, "size");
            string sha256 = Field<string>(fields, "sha256");
            List<string> urls = Field<List<string>>(fields, "urls");
            string signature = Field<string>(fields, "signature");
            if (fields.Count != 5) throw new InvalidDataException("更新清单含有未知字段。");
            Version parsed;
            if (!Version.TryParse(version, out parsed) || parsed.Revision < 0 || parsed.ToString(4) != version) throw new InvalidDataException("更新清单版本无效。");
            if (size <= 0 || size > MaxSize) throw new InvalidDataException("更新清单大小无效。");
            if (sha256.Length != 64) throw new InvalidDataException("更新清单摘要无效。");
            foreach (char ch in sha256) if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) throw new InvalidDataException("更新清单摘要无效。");
            if (urls.Count == 0 || urls.Count > MaxUrls) throw new InvalidDataException("更新清单下载地址无效。");
            StringBuilder signed = new StringBuilder("pavise-update-manifest-1\n");
            signed.Append(version).Append('\n').Append(size.ToString(CultureInfo.InvariantCulture)).Append('\n').Append(sha256).Append('\n');
            foreach (string url in urls)
            {
                Uri ignored;
                if (!IsHttpsUrl(url, out ignored) || url.IndexOf('\n') >= 0) throw new InvalidDataException("更新清单下载地址必须为 HTTPS。");
                signed.Append(url).Append('\n');
            }
            byte[] signatureBytes;
            try { signatureBytes = Convert.FromBase64String(signature); }
            catch (FormatException) { throw new InvalidDataException("更新清单签名格式无效。"); }
            Verify(Encoding.UTF8.GetBytes(signed.ToString()), signatureBytes);
            return new SelfUpdatePackage { Version = version, Size = size, Sha256 = sha256, DownloadUrls = urls.ToArray(), ManifestText = manifestText };
        }

        private static void Verify(byte[] data, byte[] signature)
        {
            if (PublicKeyXml.Length == 0) throw new CryptographicException("此版本未内置更新签名公钥，无法验证更新清单。");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PublicKeyXml);
                if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("更新清单签名无效。");
            }
        }

        private static T Field<T>(Dictionary<string, object> fields, string name)
        {
            object value;
            if (!fields.TryGetValue(name, out value) || !(value is T)) throw new InvalidDataException("更新清单缺少字段 " + name + "。");
            return (T)value;
        }

        /// <summary>
        /// An absolute https URL with a host and no user information.
        /// </summary>
        internal static bool IsHttpsUrl(string text, out Uri uri)
        {
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0 && uri.UserInfo.Length == 0) return true;
            uri = null;
            return false;
        }

        /// <summary>
        /// A redirect must stay on HTTPS. Other hosts are allowed, because the feed is signed and
        /// the download is checked against the signed size and SHA-256.
        /// </summary>
        internal static bool IsAllowedRedirect(Uri original, Uri next)
        {
            Uri checkedOriginal, checkedNext;
            return original != null && next != null && IsHttpsUrl(original.AbsoluteUri, out checkedOriginal) && IsHttpsUrl(next.AbsoluteUri, out checkedNext);
        }

        /// <summary>
        /// Reads one flat JSON object whose values are strings, non-negative integers or arrays of
        /// strings. Duplicate names and any other value kind are refused.
        /// </summary>
        private sealed class JsonReader
        {
            private readonly string text;
            private int index;

            internal JsonReader(string text) { this.text = text; }

            internal Dictionary<string, object> ReadObject()
            {
                Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.Ordinal);
                Expect('{');
                if (Peek() != '}')
                {
                    do
                    {
                        string name = ReadString();
                        Expect(':');
                        if (fields.ContainsKey(name)) throw Bad();
                        fields.Add(name, ReadValue());
                    } while (TryTake(','));
                }
                Expect('}');
                if (Peek() != '\0') throw Bad();
                return fields;
            }

            private object ReadValue()
            {
                char c = Peek();
                if (c == '"') return ReadString();
                if (c == '[')
                {
                    List<string> items = new List<string>();
                    Expect('[');
                    if (Peek() != ']') do items.Add(ReadString()); while (TryTake(','));
                    Expect(']');
                    return items;
                }
                if (c < '0' || c > '9') throw Bad();
                int start = index;
                while (index < text.Length && text[index] >= '0' && text[index] <= '9') index++;
                long number;
                if (index - start > 18 || (text[start] == '0' && index - start > 1) ||
                    !long.TryParse(text.Substring(start, index - start), NumberStyles.None, CultureInfo.InvariantCulture, out number)) throw Bad();
                return number;
            }

            private string ReadString()
            {
                Expect('"');
                StringBuilder value = new StringBuilder();
                for (;;)
                {
                    if (index >= text.Length) throw Bad();
                    char c = text[index++];
                    if (c == '"') return value.ToString();
                    if (c < ' ') throw Bad();
                    if (c != '\\') { value.Append(c); continue; }
                    if (index >= text.Length) throw Bad();
                    char e = text[index++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': value.Append(e); break;
                        case 'b': value.Append('\b'); break;
                        case 'f': value.Append('\f'); break;
                        case 'n': value.Append('\n'); break;
                        case 'r': value.Append('\r'); break;
                        case 't': value.Append('\t'); break;
                        case 'u':
                            int code;
                            if (index + 4 > text.Length || !int.TryParse(text.Substring(index, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) throw Bad();
                            value.Append((char)code); index += 4; break;
                        default: throw Bad();
                    }
                }
            }

            private char Peek()
            {
                while (index < text.Length && (text[index] == ' ' || text[index] == '\t' || text[index] == '\r' || text[index] == '\n')) index++;
                return index < text.Length ? text[index] : '\0';
            }

            private bool TryTake(char c)
            {
                if (Peek() != c) return false;
                index++;
                return true;
            }

            private void Expect(char c)
            {
                if (!TryTake(c)) throw Bad();
            }

            private static InvalidDataException Bad()
            {
                return new InvalidDataException("更新清单格式无效。");
            }
        }
    }
}
