/*
 * Encrypts text records into per-category hash chains on disk, and reads numeric weather and
 * surface values out of flight events. Each ProtectedSessionStore creates a random AES-256 key for
 * the session and writes a manifest holding that key wrapped by DPAPI. Each record is hashed into
 * its category's chain, encrypted with AES-GCM and appended as one JSON line to that category's
 * .jtl file. A seal file lists each chain's record count and last hash; it is rewritten on
 * request, after each protected file and on Dispose, after which writes are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using JetTrack.Models;

namespace JetTrack.Recording
{
    /// <summary>
    /// Holds both ends of one interval between samples: times, sequence numbers, ground state,
    /// altitude and ground speed.
    /// </summary>
    internal sealed record RawTimingGap(
        DateTime StartUtc,
        DateTime EndUtc,
        double DurationSeconds,
        long FromSequence,
        long ToSequence,
        bool FromOnGround,
        bool ToOnGround,
        double FromAltitudeAmslFt,
        double ToAltitudeAmslFt,
        double FromGroundSpeedKt,
        double ToGroundSpeedKt);

    internal sealed record FlightEnvironment(
        double WindDirectionDeg,
        double WindVelocityKt,
        double AmbientTemperatureC,
        double TotalAirTemperatureC,
        double SeaLevelPressureMb,
        double KohlsmanSettingMb,
        double SurfaceType)
    {
        /// <summary>
        /// Any key that is missing or null in the event's data comes back as 0.0, so the result
        /// never lacks a field.
        /// </summary>
        public static FlightEnvironment FromEvent(FlightEvent evt)
        {
            return new FlightEnvironment(
                Get(evt, "ambient_wind_direction_deg"),
                Get(evt, "ambient_wind_velocity_kt"),
                Get(evt, "ambient_temperature_c"),
                Get(evt, "total_air_temperature_c"),
                Get(evt, "sea_level_pressure_mb"),
                Get(evt, "kohlsman_setting_mb"),
                Get(evt, "surface_type"));
        }

        private static double Get(FlightEvent evt, string key)
        {
            // Boxed numbers are widened to double in the order below; any other type falls through
            // to parsing its invariant string form.
            if (!evt.Data.TryGetValue(key, out var value) || value == null)
                return 0.0;
            if (value is double d) return d;
            if (value is float f) return f;
            if (value is int i) return i;
            if (value is long l) return l;
            // Strings are parsed with a dot decimal whatever the machine's culture, and anything
            // unparsable becomes 0.0.
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0.0;
        }
    }




    public sealed class ProtectedSessionStore : IDisposable
    {
        private const int AesKeyBytes = 32;
        private const int AesNonceBytes = 12;
        private const int AesTagBytes = 16;
        private readonly byte[] _sessionKey;
        private readonly string _sessionId;
        private readonly string _clientVersion;
        /// <summary>
        /// Holds one chain per sanitised category, so names that sanitise alike, such as "a b" and
        /// "a.b", share the "a_b" chain and file.
        /// </summary>
        private readonly Dictionary<string, ChainState> _chains = new(StringComparer.OrdinalIgnoreCase);
        private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = false };
        private readonly JsonSerializerOptions _prettyJsonOptions = new() { WriteIndented = true };
        private bool _disposed;

        public string ProtectedDirectory { get; }

        public ProtectedSessionStore(string sessionDirectory, string sessionId, string clientVersion)
        {
            _sessionId = sessionId;
            _clientVersion = clientVersion;
            ProtectedDirectory = Path.Combine(sessionDirectory, "protected");
            Directory.CreateDirectory(ProtectedDirectory);
            // The key must exist before WriteManifest runs, because the manifest stores the
            // wrapped key.
            _sessionKey = RandomNumberGenerator.GetBytes(AesKeyBytes);
            WriteManifest();
        }

        public void WriteProtectedRecord(string category, string plainText)
        {
            if (_disposed) return;
            if (string.IsNullOrWhiteSpace(category)) category = "unknown";
            var safeCategory = SafeCategory(category);
            if (!_chains.TryGetValue(safeCategory, out var chain))
            {
                chain = new ChainState();
                _chains[safeCategory] = chain;
            }

            // Count is raised before hashing, so a category's first record has sequence 1 and an
            // empty previous hash.
            chain.Count++;
            var previousHash = chain.FinalHashHex ?? "";
            var utc = DateTime.UtcNow.ToString("O");
            var plainBytes = Encoding.UTF8.GetBytes(plainText ?? "");
            var plainSha = Hex(SHA256.HashData(plainBytes));
            // Binds the category, sequence, previous record hash and plaintext hash together. For
            // example, record 2 of "gps" hashes "gps|2|<hash of record 1>|<sha of text>".
            var chainMaterial = $"{safeCategory}|{chain.Count}|{previousHash}|{plainSha}";
            var recordHash = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(chainMaterial)));

            // A fresh random 12-byte nonce is drawn for every record under the same session key.
            var nonce = RandomNumberGenerator.GetBytes(AesNonceBytes);
            var tag = new byte[AesTagBytes];
            var cipher = new byte[plainBytes.Length];
            // The chain material is passed as associated data, so decryption fails if a record is
            // moved to another position or category.
            var aad = Encoding.UTF8.GetBytes(chainMaterial);
            using (var aes = new AesGcm(_sessionKey, AesTagBytes))
                aes.Encrypt(nonce, plainBytes, cipher, tag, aad);

            var envelope = new ProtectedLogEnvelope
            {
                Version = 1,
                Category = safeCategory,
                Sequence = chain.Count,
                Utc = utc,
                PreviousHash = previousHash,
                PlainSha256 = plainSha,
                RecordHash = recordHash,
                Cipher = "AES-256-GCM",
                Nonce = Convert.ToBase64String(nonce),
                Tag = Convert.ToBase64String(tag),
                Aad = Convert.ToBase64String(aad),
                Data = Convert.ToBase64String(cipher)
            };

            var file = Path.Combine(ProtectedDirectory, safeCategory + ".jtl");
            // Each envelope goes on its own line of compact JSON, so the file holds one record per
            // line.
            File.AppendAllText(file, JsonSerializer.Serialize(envelope, _jsonOptions) + Environment.NewLine, Encoding.UTF8);
            // The chain head moves forward only after the line has been appended.
            chain.FinalHashHex = recordHash;
        }

        public void ProtectExistingFile(string sourcePath, string category)
        {
            // A missing source file is skipped without a record or a new seal.
            if (!File.Exists(sourcePath)) return;
            var text = File.ReadAllText(sourcePath, Encoding.UTF8);
            // The whole file becomes one record, and the seal is then rewritten to show the new
            // chain head.
            WriteProtectedRecord(category, text);
            WriteSeal();
        }

        public void WriteSeal()
        {
            if (_disposed) return;
            var seal = new
            {
                Product = "Jet Track",
                Version = _clientVersion,
                SessionId = _sessionId,
                SealedUtc = DateTime.UtcNow.ToString("O"),
                ProtectedLogFormat = "jtl-aes-gcm-v1",
                ChainAlgorithm = "SHA-256",
                CipherAlgorithm = "AES-256-GCM",
                KeyProtection = "DPAPI CurrentUser for local development; server-issued session key required for production validation",
                Streams = _chains.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(
                    kvp => kvp.Key,
                    kvp => new { kvp.Value.Count, FinalHashHex = kvp.Value.FinalHashHex ?? "" },
                    StringComparer.OrdinalIgnoreCase)
            };
            // The seal is overwritten each time, so it always reflects the latest counts and
            // hashes.
            File.WriteAllText(Path.Combine(ProtectedDirectory, "session_seal.json"), JsonSerializer.Serialize(seal, _prettyJsonOptions), Encoding.UTF8);
        }

        private void WriteManifest()
        {
            // Only the wrapped key is written out; the raw session key stays in memory.
            var keyProtection = ProtectLocalKey(_sessionKey);
            var manifest = new
            {
                Product = "Jet Track",
                Version = _clientVersion,
                SessionId = _sessionId,
                CreatedUtc = DateTime.UtcNow.ToString("O"),
                ProtectedLogFormat = "jtl-aes-gcm-v1",
                CipherAlgorithm = "AES-256-GCM",
                ChainAlgorithm = "SHA-256",
                KeyProtection = keyProtection.Scheme,
                ProtectedSessionKey = keyProtection.ProtectedKeyBase64,
                ProductionNote = "Production should replace local DPAPI key wrapping with a server-issued session secret/key and server-side validation before PIREP filing."
            };
            File.WriteAllText(Path.Combine(ProtectedDirectory, "session_manifest.json"), JsonSerializer.Serialize(manifest, _prettyJsonOptions), Encoding.UTF8);
        }

        /// <summary>
        /// Wraps the key with DPAPI for the current Windows user. On any failure it returns an
        /// empty key string, so the manifest then holds no copy of the key.
        /// </summary>
        private static (string Scheme, string ProtectedKeyBase64) ProtectLocalKey(byte[] key)
        {
            try
            {
                var protectedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
                return ("DPAPI-CurrentUser", Convert.ToBase64String(protectedKey));
            }
            catch
            {
                return ("Unavailable-DevelopmentFallback-NoKeyStored", "");
            }
        }

        /// <summary>
        /// Lowercases the name and maps every character outside a-z, 0-9, '_' and '-' to '_'. For
        /// example, "GPS Track!" becomes "gps_track_". Only an empty input gives "unknown".
        /// </summary>
        private static string SafeCategory(string category)
        {
            var sb = new StringBuilder(category.Length);
            var lower = category.ToLowerInvariant();
            foreach (var ch in lower)
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-')
                    sb.Append(ch);
                else
                    sb.Append('_');
            }
            return sb.Length == 0 ? "unknown" : sb.ToString();
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, high nibble first; 0xAF becomes "af".
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            var chars = new char[bytes.Length * 2];
            const string digits = "0123456789abcdef";
            for (var i = 0; i < bytes.Length; i++)
            {
                chars[i * 2] = digits[bytes[i] >> 4];
                chars[i * 2 + 1] = digits[bytes[i] & 0x0f];
            }
            return new string(chars);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The seal must be written before the key is zeroed and the flag set, because
            // WriteSeal returns early once _disposed is true.
            WriteSeal();
            CryptographicOperations.ZeroMemory(_sessionKey);
            _disposed = true;
        }

        /// <summary>
        /// The running state of one category's chain: records written so far and the last record
        /// hash, null until the first write.
        /// </summary>
        private sealed class ChainState
        {
            public long Count { get; set; }
            public string? FinalHashHex { get; set; }
        }

        /// <summary>
        /// The JSON shape of one line in a .jtl file; binary fields are Base64 and the hashes are
        /// lowercase hex.
        /// </summary>
        private sealed class ProtectedLogEnvelope
        {
            public int Version { get; set; }
            public string Category { get; set; } = "";
            public long Sequence { get; set; }
            public string Utc { get; set; } = "";
            public string PreviousHash { get; set; } = "";
            public string PlainSha256 { get; set; } = "";
            public string RecordHash { get; set; } = "";
            public string Cipher { get; set; } = "";
            public string Nonce { get; set; } = "";
            public string Tag { get; set; } = "";
            public string Aad { get; set; } = "";
            public string Data { get; set; } = "";
        }
    }
}
