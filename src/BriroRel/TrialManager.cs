/*
 * Keeps an evaluation start time and a last-seen time for each product, stored twice: as a
 * per-user registry value and as a hidden file under local application data. Each copy is Base64
 * JSON followed by an HMAC-SHA256, keyed from the product ID and a machine identity. Check reads
 * both copies, accepts only those whose MAC and fields verify, and merges them. It then decides
 * between clock rollback, expired and active, and writes the merged record back to both places. A
 * first run with neither copy present starts a new evaluation. If something is stored but nothing
 * verifies, the result is tampering.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriroRel;

/// <summary>
/// Outcome of Check. Only Active counts as usable. Failure results from BuildFailure leave
/// StartedUtc and ExpiresUtc at their default values.
/// </summary>
public sealed class TrialResult
{
    public TrialStatus Status { get; init; }
    public bool IsUsable => Status == TrialStatus.Active;
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset ExpiresUtc { get; init; }
    public int DaysRemaining { get; init; }
    public string Message { get; init; } = string.Empty;
}

public static class TrialManager
{
    public const int DefaultTrialDays = 30;

    /// <summary>
    /// How far the current time may fall behind the stored last-seen time before it counts as
    /// rollback. With last seen 10:00, a time of 09:57 passes (09:57 + 5 min = 10:02), while 09:54
    /// fails (09:59 &lt; 10:00).
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

    private const string RegistryRoot = @"Software\MELDANIX Software Works\Trials";
    private const string RegistryValueName = "TrialState";
    private const string FileName = ".pcdtrial";
    /// <summary>
    /// Mixed into every MAC key, so changing it makes every existing stored record fail
    /// verification.
    /// </summary>
    private const string IntegritySalt = "MELDANIX-SOFTWARE-WORKS-TRIAL-INTEGRITY-V1";

    /// <summary>
    /// The platform test comes before the argument checks, so non-Windows callers get
    /// UnsupportedPlatform and never an exception. On Windows, a product ID that is blank after
    /// trimming, or a trialDays value below 1, throws.
    /// </summary>
    public static TrialResult Check(string productId, int trialDays = DefaultTrialDays)
    {
        if (!OperatingSystem.IsWindows())
        {
            return BuildFailure(
                TrialStatus.UnsupportedPlatform,
                "The MELDANIX trial system is intended for Windows applications.");
        }

        var normalizedProductId = NormalizeProductId(productId);
        if (normalizedProductId.Length == 0)
        {
            throw new ArgumentException("Product ID is required.", nameof(productId));
        }
        if (trialDays < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(trialDays));
        }

        var now = DateTimeOffset.UtcNow;
        var registry = ReadRegistry(normalizedProductId);
        var file = ReadFile(normalizedProductId);

        // A new evaluation starts only when both copies are absent. If either copy exists but
        // fails to verify, this branch is skipped and the merge below decides.
        if (registry.State == ReadState.Missing && file.State == ReadState.Missing)
        {
            var newRecord = new TrialRecord
            {
                ProductId = normalizedProductId,
                StartedUtc = now,
                LastSeenUtc = now
            };

            // The new record is saved before returning. SaveBoth swallows any write failure, so
            // the result is Active even if nothing was stored.
            SaveBoth(newRecord);
            return BuildActive(newRecord, now, trialDays);
        }

        // One valid copy is enough. An invalid or missing copy next to a valid one is overwritten
        // by the next save of the merged record.
        var record = MergeValidRecords(normalizedProductId, registry, file);
        if (record is null)
        {
            return BuildFailure(
                TrialStatus.Tampered,
                "The local evaluation record could not be verified.");
        }

        // Detect a clock moving backwards. Normal small variations are tolerated.
        if (now + ClockRollbackTolerance < record.LastSeenUtc)
        {
            // The rollback path saves nothing, so the stored LastSeenUtc keeps the later time and
            // later checks keep failing until the clock catches up.
            return new TrialResult
            {
                Status = TrialStatus.ClockRollbackDetected,
                StartedUtc = record.StartedUtc,
                ExpiresUtc = record.StartedUtc.AddDays(trialDays),
                DaysRemaining = 0,
                Message = "The Windows clock appears to have moved backwards."
            };
        }

        // A record started at 12:00 on day 0 with 30 days expires at 12:00 on day 30. A check at
        // exactly that instant already counts as expired.
        var expires = record.StartedUtc.AddDays(trialDays);
        if (now >= expires)
        {
            // LastSeenUtc only ever moves forward, so an expired check still records the latest
            // time seen.
            if (now > record.LastSeenUtc)
            {
                record.LastSeenUtc = now;
                SaveBoth(record);
            }

            return new TrialResult
            {
                Status = TrialStatus.Expired,
                StartedUtc = record.StartedUtc,
                ExpiresUtc = expires,
                DaysRemaining = 0,
                Message = "The evaluation period has expired."
            };
        }

        // Keep the most recent valid observation. This does not allow a user to
        // recover expired time by moving the clock backwards.
        if (now > record.LastSeenUtc)
        {
            record.LastSeenUtc = now;
        }

        // The record is saved on every active check, even when LastSeenUtc did not move, which
        // restores a copy that was missing or invalid.
        SaveBoth(record);
        return BuildActive(record, now, trialDays);
    }

    /// <summary>
    /// Days round up: 29.2 days left shows 30 and 0.1 days shows 1. A brand-new record gives
    /// exactly 30.0, shown as 30. Max keeps the value from going below zero.
    /// </summary>
    private static TrialResult BuildActive(
        TrialRecord record,
        DateTimeOffset nowUtc,
        int trialDays)
    {
        var expires = record.StartedUtc.AddDays(trialDays);
        var remainingDays = (expires - nowUtc).TotalDays;
        var days = Math.Max(0, (int)Math.Ceiling(remainingDays));

        return new TrialResult
        {
            Status = TrialStatus.Active,
            StartedUtc = record.StartedUtc,
            ExpiresUtc = expires,
            DaysRemaining = days,
            Message = $"Evaluation active - {days} day(s) remaining."
        };
    }

    private static TrialResult BuildFailure(TrialStatus status, string message)
    {
        return new TrialResult
        {
            Status = status,
            DaysRemaining = 0,
            Message = message
        };
    }

    /// <summary>
    /// Returns null only when neither copy is valid. A single valid copy is returned as a clone,
    /// and two valid copies are combined field by field.
    /// </summary>
    private static TrialRecord? MergeValidRecords(
        string productId,
        ReadResult registry,
        ReadResult file)
    {
        var a = registry.State == ReadState.Valid ? registry.Record : null;
        var b = file.State == ReadState.Valid ? file.Record : null;

        if (a is null && b is null)
        {
            return null;
        }

        if (a is null)
        {
            return Clone(b!);
        }

        if (b is null)
        {
            return Clone(a);
        }

        return new TrialRecord
        {
            ProductId = productId,

            // The earliest valid start time is retained, which closes the
            // "delete one copy and restart" loophole.
            StartedUtc = a.StartedUtc <= b.StartedUtc ? a.StartedUtc : b.StartedUtc,

            // The latest valid observation is retained, which closes the
            // "move the clock backwards" loophole.
            LastSeenUtc = a.LastSeenUtc >= b.LastSeenUtc ? a.LastSeenUtc : b.LastSeenUtc
        };
    }

    /// <summary>
    /// Copies the record so that Check can change LastSeenUtc without touching the instance held in
    /// the ReadResult.
    /// </summary>
    private static TrialRecord Clone(TrialRecord source)
    {
        return new TrialRecord
        {
            ProductId = source.ProductId,
            StartedUtc = source.StartedUtc,
            LastSeenUtc = source.LastSeenUtc
        };
    }

    /// <summary>
    /// An absent key or value gives null, which ParseStoredValue maps to Missing. Any exception
    /// while reading maps to Invalid instead, so a registry read error cannot start a new
    /// evaluation.
    /// </summary>
    private static ReadResult ReadRegistry(string productId)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                RegistryRoot + @"\" + productId,
                writable: false);

            var value = key?.GetValue(RegistryValueName) as string;
            return ParseStoredValue(productId, value);
        }
        catch
        {
            return new ReadResult(ReadState.Invalid, null);
        }
    }

    /// <summary>
    /// Uses the same mapping as the registry reader: a missing file, or one holding only
    /// whitespace, is Missing, and any read error is Invalid.
    /// </summary>
    private static ReadResult ReadFile(string productId)
    {
        try
        {
            var path = GetTrialFilePath(productId);
            if (!File.Exists(path))
            {
                return new ReadResult(ReadState.Missing, null);
            }

            var value = File.ReadAllText(path, Encoding.UTF8);
            return ParseStoredValue(productId, value);
        }
        catch
        {
            return new ReadResult(ReadState.Invalid, null);
        }
    }

    /// <summary>
    /// The expected format is "&lt;Base64 JSON&gt;.&lt;Base64 MAC&gt;". Base64 never contains a
    /// dot, so splitting at the first dot is unambiguous. The MAC is checked in fixed time before
    /// the JSON is parsed. After that, the record must name this product and have both times set,
    /// with last seen not earlier than start. Because the key depends on the product ID and the
    /// machine identity, a value copied from another product or machine fails here.
    /// </summary>
    private static ReadResult ParseStoredValue(string productId, string? protectedText)
    {
        if (string.IsNullOrWhiteSpace(protectedText))
        {
            return new ReadResult(ReadState.Missing, null);
        }

        try
        {
            var parts = protectedText.Split('.', 2);
            if (parts.Length != 2)
            {
                return new ReadResult(ReadState.Invalid, null);
            }

            var recordBytes = Convert.FromBase64String(parts[0]);
            var actualMac = Convert.FromBase64String(parts[1]);
            var expectedMac = ComputeMac(productId, recordBytes);

            if (!CryptographicOperations.FixedTimeEquals(actualMac, expectedMac))
            {
                return new ReadResult(ReadState.Invalid, null);
            }

            var record = JsonSerializer.Deserialize<TrialRecord>(recordBytes);
            if (record is null ||
                !string.Equals(NormalizeProductId(record.ProductId), productId, StringComparison.Ordinal) ||
                record.StartedUtc == default ||
                record.LastSeenUtc == default ||
                record.LastSeenUtc < record.StartedUtc)
            {
                return new ReadResult(ReadState.Invalid, null);
            }

            // Stores the normalized ID so later saves use the same registry subkey and file
            // folder.
            record.ProductId = productId;
            return new ReadResult(ReadState.Valid, record);
        }
        catch
        {
            return new ReadResult(ReadState.Invalid, null);
        }
    }

    /// <summary>
    /// Writes the same stored string to both places. Each write fails on its own and silently, so
    /// Check never reports a save failure.
    /// </summary>
    private static void SaveBoth(TrialRecord record)
    {
        var stored = BuildStoredValue(record);

        try
        {
            // CreateSubKey opens the key if it already exists, so repeated saves overwrite the
            // single value.
            using var key = Registry.CurrentUser.CreateSubKey(
                RegistryRoot + @"\" + record.ProductId,
                writable: true);

            key.SetValue(RegistryValueName, stored, RegistryValueKind.String);
        }
        catch
        {
            // File storage may still provide evaluation enforcement.
        }

        try
        {
            var path = GetTrialFilePath(record.ProductId);
            var directory = Path.GetDirectoryName(path);

            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, stored, Encoding.UTF8);

            try
            {
                // SetAttributes replaces the file's attributes with Hidden alone.
                File.SetAttributes(path, FileAttributes.Hidden);
            }
            catch
            {
                // Hiding the file is helpful but not required.
            }
        }
        catch
        {
            // Registry storage may still provide evaluation enforcement.
        }
    }

    /// <summary>
    /// The MAC covers the exact JSON bytes that are stored, so verification never depends on
    /// serializing the record again.
    /// </summary>
    private static string BuildStoredValue(TrialRecord record)
    {
        var recordBytes = JsonSerializer.SerializeToUtf8Bytes(record);
        var mac = ComputeMac(record.ProductId, recordBytes);

        return
            Convert.ToBase64String(recordBytes) +
            "." +
            Convert.ToBase64String(mac);
    }

    private static byte[] ComputeMac(string productId, byte[] data)
    {
        using var hmac = new HMACSHA256(DeriveIntegrityKey(productId));
        return hmac.ComputeHash(data);
    }

    /// <summary>
    /// The key is the SHA-256 of "salt|productID|machine", which ties every stored value to one
    /// product and one machine identity.
    /// </summary>
    private static byte[] DeriveIntegrityKey(string productId)
    {
        var machine = GetMachineIdentity();
        var combined = $"{IntegritySalt}|{productId}|{machine}";
        return SHA256.HashData(Encoding.UTF8.GetBytes(combined));
    }

    /// <summary>
    /// Uses the Windows MachineGuid value when it can be read and is not blank, otherwise the
    /// machine name. On a machine using the name, a rename changes the key and both stored copies
    /// stop verifying.
    /// </summary>
    private static string GetMachineIdentity()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography",
                writable: false);

            var value = key?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim().ToUpperInvariant();
            }
        }
        catch
        {
            // Fall through to the machine name.
        }

        return Environment.MachineName.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Gives one folder per normalized product ID under the current user's local application data.
    /// </summary>
    private static string GetTrialFilePath(string productId)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MELDANIX Software Works",
            "Trials",
            productId,
            FileName);
    }

    /// <summary>
    /// Null becomes empty, and the value is trimmed and upper-cased, so "abc " and "ABC" share one
    /// record.
    /// </summary>
    private static string NormalizeProductId(string? productId)
    {
        return (productId ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// These property names are the JSON field names. A stored record missing a time deserializes
    /// with a default value and is rejected by ParseStoredValue.
    /// </summary>
    private sealed class TrialRecord
    {
        public DateTimeOffset StartedUtc { get; set; }
        public DateTimeOffset LastSeenUtc { get; set; }
        public string ProductId { get; set; } = string.Empty;
    }

    private sealed record ReadResult(ReadState State, TrialRecord? Record);

    /// <summary>
    /// Check treats these states differently: Missing (nothing stored) can lead to a new
    /// evaluation, while Invalid (stored but unreadable or unverified) never does.
    /// </summary>
    private enum ReadState
    {
        Missing,
        Valid,
        Invalid
    }
}
