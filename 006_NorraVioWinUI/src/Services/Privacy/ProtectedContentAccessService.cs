using System.Security.Cryptography;
using System.Text.Json;

namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Verifies the optional protected-content password against a salted PBKDF2 verifier kept in
/// the application folder. The password gates access inside the app only; student data stays
/// encrypted by the vault whatever this password is.
/// </summary>
public sealed class ProtectedContentAccessService : IProtectedContentAccessService
{
    /// <summary>
    /// Each verifier stores its own iteration count, so changing this affects only passwords set
    /// afterwards.
    /// </summary>
    private const int Iterations = 310_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    /// <summary>
    /// _gate guards _verifier and _unlocked. IsConfigurationCorrupted is only written by Load
    /// during construction.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _configurationPath;
    private Verifier? _verifier;
    private bool _unlocked;

    public ProtectedContentAccessService()
        : this(GetDefaultConfigurationPath())
    {
    }

    public ProtectedContentAccessService(string configurationPath)
    {
        _configurationPath = configurationPath;
        // A damaged file leaves _verifier null and IsConfigurationCorrupted true. TryUnlock and
        // SetPassword then refuse, while RemovePassword reports no password configured.
        Load();
    }

    public static string GetDefaultConfigurationPath() =>
        Path.Combine(ApplicationDataPaths.ApplicationDirectory, "protected-content.json");

    public bool IsPasswordConfigured { get { lock (_gate) return _verifier is not null; } }
    public bool IsUnlocked { get { lock (_gate) return _unlocked; } }
    public bool IsConfigurationCorrupted { get; private set; }

    public bool TryUnlock(string password)
    {
        lock (_gate)
        {
            // With no password configured, this always returns false.
            if (IsConfigurationCorrupted || _verifier is null || !Matches(_verifier, password))
            {
                return false;
            }

            _unlocked = true;
            return true;
        }
    }

    public ProtectedContentPasswordChangeResult SetPassword(string currentPassword, string newPassword)
    {
        lock (_gate)
        {
            if (IsConfigurationCorrupted)
            {
                return new(false, "ProtectedContent.VerifierCorrupt", "The password configuration is damaged.");
            }

            // Before any password exists, currentPassword is not checked.
            if (_verifier is not null && !Matches(_verifier, currentPassword))
            {
                return new(false, "ProtectedContent.InvalidPassword", "The current password was not correct.");
            }

            // Checked after the current password, so a wrong current password is reported first.
            // Whitespace-only passwords are rejected.
            if (string.IsNullOrWhiteSpace(newPassword))
            {
                return new(false, "ProtectedContent.PasswordEmpty", "Enter a new password.");
            }

            // A fresh salt on every change, so the same password gives a different verifier.
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            _verifier = new Verifier(Convert.ToBase64String(salt), Convert.ToBase64String(Derive(newPassword, salt, Iterations)), Iterations);
            Save();
            // Changing the password ends the current unlock; the new one must be entered.
            _unlocked = false;
            return new(true, "ProtectedContent.PasswordChanged", "The password was changed.");
        }
    }

    public ProtectedContentPasswordChangeResult RemovePassword(string currentPassword)
    {
        lock (_gate)
        {
            if (_verifier is null)
            {
                return new(true, "ProtectedContent.PasswordNotConfigured", "No password is configured.");
            }

            if (!Matches(_verifier, currentPassword))
            {
                return new(false, "ProtectedContent.InvalidPassword", "The current password was not correct.");
            }

            _verifier = null;
            File.Delete(_configurationPath);
            _unlocked = false;
            return new(true, "ProtectedContent.PasswordRemoved", "The password was removed.");
        }
    }

    public void Lock()
    {
        lock (_gate) _unlocked = false;
    }

    private static bool Matches(Verifier verifier, string password)
    {
        var expected = Convert.FromBase64String(verifier.Hash);
        // A null password is derived as the empty string.
        var actual = Derive(password ?? string.Empty, Convert.FromBase64String(verifier.Salt), verifier.Iterations);
        // The comparison time does not depend on where the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, HashBytes);

    private void Load()
    {
        if (!File.Exists(_configurationPath))
        {
            return;
        }

        try
        {
            var verifier = JsonSerializer.Deserialize<Verifier>(File.ReadAllText(_configurationPath));
            // Requires at least one iteration, a 16-byte salt and a 32-byte hash. Invalid Base64
            // throws FormatException, which the catch below maps to corrupted.
            if (verifier is null || verifier.Iterations < 1 ||
                Convert.FromBase64String(verifier.Salt).Length != SaltBytes ||
                Convert.FromBase64String(verifier.Hash).Length != HashBytes)
            {
                IsConfigurationCorrupted = true;
                return;
            }

            _verifier = verifier;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or IOException)
        {
            IsConfigurationCorrupted = true;
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_configurationPath)!);
        // Written to a .tmp file and then moved over the target, so an interrupted write leaves
        // the previous verifier file intact.
        var temporaryPath = _configurationPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_verifier));
        File.Move(temporaryPath, _configurationPath, overwrite: true);
    }

    private sealed record Verifier(string Salt, string Hash, int Iterations);
}
