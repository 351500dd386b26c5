/*
 * Turns puzzle JSON into a compact share code and back. The JSON becomes UTF-8 bytes, is gzipped
 * only when that shrinks a long payload, and is then written as unpadded Base64url and placed as
 * the g query value of a share URL. Decoding reverses this and recognises gzip by its header
 * bytes. TryDecodeToJson sits in front of decoding: it accepts raw JSON, a whole URL or just the
 * code, and it reports failures as short error strings instead of exceptions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>arco.t v2: the share code (Base64url gzip).</summary>
    public static class GameShareCodec
    {
        public const string GQueryParam = "g";

        private const int GzipThresholdBytes = 256;

        public static string EncodeJsonToGParam(string json)
        {
            if (string.IsNullOrEmpty(json))
                throw new ArgumentException("Empty JSON", nameof(json));

            byte[] raw = Encoding.UTF8.GetBytes(json);
            byte[] compressed = raw;
            // Gzip is tried only above the threshold and kept only if it is smaller. For example,
            // 300 bytes that compress to 180 are sent as gzip, while a 200-byte payload always
            // stays plain.
            if (raw.Length > GzipThresholdBytes)
            {
                byte[] gz = GzipCompress(raw);
                if (gz.Length < raw.Length)
                    compressed = gz;
            }

            return Base64UrlEncode(compressed);
        }

        public static string BuildShareUrl(string json)
        {
            string g = EncodeJsonToGParam(json);
            return "https://games.example/arcotet/play/current?g=" + g;
        }

        public static string DecodeGParamToJson(string gParam)
        {
            if (string.IsNullOrWhiteSpace(gParam))
                throw new ArgumentException("Empty g param", nameof(gParam));

            byte[] data = Base64UrlDecode(gParam.Trim());
            if (IsGzip(data))
                data = GzipDecompress(data);

            return Encoding.UTF8.GetString(data);
        }

        private static bool IsGzip(byte[] data)
        {
            // Checks the two-byte gzip signature 1F 8B. Plain payloads are JSON beginning with
            // '{', so they never match.
            return data != null && data.Length >= 2 && data[0] == 0x1F && data[1] == 0x8B;
        }

        private static byte[] GzipCompress(byte[] raw)
        {
            using (var ms = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so that its final block and
                // trailer are flushed into ms. leaveOpen keeps ms readable after that disposal.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                    gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        private static byte[] GzipDecompress(byte[] compressed)
        {
            using (var input = new MemoryStream(compressed))
            using (var gz = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gz.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Accepts JSON starting with <c>{</c>, a whole share URL, or the value of the <c>g</c> parameter.
        /// </summary>
        public static bool TryDecodeToJson(string input, out string json, out string error)
        {
            json = null;
            error = null;
            if (string.IsNullOrWhiteSpace(input))
            {
                error = "empty";
                return false;
            }

            string trimmed = input.Trim();
            // Text that already looks like a JSON object is passed through unchecked. Only encoded
            // input is decoded and validated.
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                json = trimmed;
                return true;
            }

            string gParam = ExtractGParam(trimmed);
            if (string.IsNullOrEmpty(gParam))
            {
                error = "no_g_param";
                return false;
            }

            try
            {
                json = DecodeGParamToJson(gParam);
                // Decoding can yield any text, so the result must still start like a JSON object
                // to count as success.
                if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("{", StringComparison.Ordinal))
                {
                    json = null;
                    error = "invalid_decoded_json";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Invalid Base64 or a corrupt gzip stream throws, and the exception message
                // becomes the error string.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Extracts the value of <c>g</c> from a URL or from still URL-encoded parameters.</summary>
        public static string ExtractGParam(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            string trimmed = input.Trim();
            // Three forms are tried in order: the g entry of a query string, then whatever follows
            // the last '=', then the whole text as a bare code unless it starts like a URL or
            // JSON. For example, 'p?g=abc&x=1' gives 'abc', 'x=1' gives '1' and 'abc' gives 'abc'.
            int q = trimmed.IndexOf('?');
            if (q >= 0)
            {
                string query = trimmed.Substring(q + 1);
                string fromQuery = ParseQueryParam(query, GQueryParam);
                if (!string.IsNullOrEmpty(fromQuery))
                    return fromQuery;
            }

            // This fallback checks no key name and does no percent-decoding.
            if (trimmed.Contains("="))
            {
                int lastEq = trimmed.LastIndexOf('=');
                if (lastEq >= 0 && lastEq < trimmed.Length - 1)
                    return trimmed.Substring(lastEq + 1);
            }

            if (trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("{", StringComparison.Ordinal))
                return null;

            return trimmed;
        }

        private static string ParseQueryParam(string query, string name)
        {
            // The first part starting exactly with 'g=' wins, compared case-sensitively, and its
            // value is percent-decoded.
            string[] parts = query.Split('&');
            string prefix = name + "=";
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (!part.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                return Uri.UnescapeDataString(part.Substring(prefix.Length));
            }
            return null;
        }

        private static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data)
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }

        private static byte[] Base64UrlDecode(string data)
        {
            string s = data.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length: a remainder of 2 needs '==' and a remainder of
            // 3 needs '='. A remainder of 1 is not valid Base64, so FromBase64String throws.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }

            return Convert.FromBase64String(s);
        }
    }
}
