/*
 * Reads, sets and restores the driver's Smooth Motion DWORD for one game executable through NVAPI
 * driver-settings sessions, running each blocking operation on the thread pool. A read finds the
 * profile that nominates the executable and reports its value, its name and whether that name
 * carries the manager prefix. Setting resolves every non-base profile that nominates the
 * executable, or falls back to a prefixed dedicated profile. It records the values found before
 * writing unless a record for the same profile set already exists, then writes, saves and checks
 * each profile by reading it back in a fresh session. Restoring writes back or deletes the
 * recorded originals, and it deletes the record only when every read-back matches.
 */
using System.Globalization;
using FrameGenManagerNext.Core.Features.SmoothMotion;
using FrameGenManagerNext.Domain.Results;
using FrameGenManagerNext.Infrastructure.NvApi;
using Microsoft.Extensions.Logging;

namespace FrameGenManagerNext.Infrastructure.SmoothMotion;

/// <summary>
/// Profile-aware Smooth Motion boundary. The game's executable is authoritative: the driver profile
/// carrying that exact executable is the one changed. A dedicated NVDRS profile is used only when the
/// driver cannot identify one; DLSS "Override" and "Current Preset" are never modified.
/// </summary>
public sealed class NvApiSmoothMotion : INvApiSmoothMotion
{
    /// <summary>
    /// This one setting ID is used for every read, write and delete in this class.
    /// </summary>
    private const uint SmoothMotionSettingId = NvApiNative.SmoothMotionSettingId;

    /// <summary>
    /// Holds original values keyed by target directory. SetCore writes them, and RestoreCore
    /// consumes them and deletes the record.
    /// </summary>
    private readonly SmProfileStore _store;
    private readonly ILogger<NvApiSmoothMotion> _logger;

    public NvApiSmoothMotion(SmProfileStore store, ILogger<NvApiSmoothMotion> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Reads the executable's driver profile without applying or mutating DRS. NVAPI/driver failures degrade to
    /// an unknown state.
    /// </summary>
    public Task<SmoothMotionSettingState> GetStateAsync(string exePath, CancellationToken cancellationToken)
    {
        // Task.Run keeps the blocking NVAPI calls off the caller's thread. The token can only stop
        // the work before it starts, not an NVAPI call already running.
        return Task.Run(() => GetStateCore(exePath), cancellationToken);
    }

    /// <summary>
    /// Reads the Smooth Motion state for many executables using one NVAPI session per batch.
    /// </summary>
    public Task<IReadOnlyList<SmoothMotionSettingState>> GetStatesAsync(IReadOnlyList<string> exePaths, CancellationToken cancellationToken)
    {
        // The explicit type argument lets the List returned by GetStatesCore be handed back as a
        // read-only list.
        return Task.Run<IReadOnlyList<SmoothMotionSettingState>>(() => GetStatesCore(exePaths), cancellationToken);
    }

    /// <summary>
    /// One session serves all paths, and results keep the input order. If the session cannot open,
    /// every path gets the same unknown state, so the output length still equals the input count.
    /// </summary>
    private static List<SmoothMotionSettingState> GetStatesCore(IReadOnlyList<string> exePaths)
    {
        var opened = NvApiSession.Open();
        if (opened.IsFailure)
        {
            return exePaths.Select(_ => new SmoothMotionSettingState(null, string.Empty, false, opened.Error?.Diagnostic)).ToList();
        }

        using var session = opened.Value;
        var results = new List<SmoothMotionSettingState>(exePaths.Count);
        foreach (var exePath in exePaths)
        {
            // ReadState turns driver errors into an unknown state for each executable, so one bad
            // path does not abort the rest of the batch.
            results.Add(ReadState(session, exePath));
        }

        return results;
    }

    public Task<SmoothMotionChangeResult> SetAsync(string game, string targetDirectory, string exePath, bool enabled, CancellationToken cancellationToken)
    {
        return Task.Run(() => SetCore(game, targetDirectory, exePath, enabled), cancellationToken);
    }

    public Task<SmoothMotionChangeResult> RestoreAsync(string game, string targetDirectory, string exePath, CancellationToken cancellationToken)
    {
        return Task.Run(() => RestoreCore(game, targetDirectory, exePath), cancellationToken);
    }

    private static SmoothMotionSettingState GetStateCore(string exePath)
    {
        var opened = NvApiSession.Open();
        if (opened.IsFailure)
        {
            return new SmoothMotionSettingState(null, string.Empty, false, opened.Error?.Diagnostic);
        }

        using var session = opened.Value;
        return ReadState(session, exePath);
    }

    /// <summary>
    /// Enabled is null when no usable profile exists or the setting is absent on it. Otherwise any
    /// nonzero raw value counts as on, so 1 gives true and 0 gives false.
    /// </summary>
    private static SmoothMotionSettingState ReadState(NvApiSession session, string exePath)
    {
        try
        {
            var profileHandle = session.FindProfileForExe(exePath);
            // The base profile is rejected so the global value is never reported as if it belonged
            // to this game.
            if (profileHandle is null || session.IsBaseProfile(profileHandle.Value))
            {
                return new SmoothMotionSettingState(null, string.Empty, false, "No driver profile is associated with this executable.");
            }

            var profileName = session.GetProfileName(profileHandle.Value);
            if (string.IsNullOrWhiteSpace(profileName))
            {
                return new SmoothMotionSettingState(null, string.Empty, false, "The driver profile name could not be read.");
            }

            var rawValue = session.ReadSetting(profileHandle.Value, SmoothMotionSettingId);
            var enabled = rawValue.HasValue ? rawValue.Value != 0 : (bool?)null;
            bool managed = profileName.StartsWith(NvApiNative.ProfilePrefix, StringComparison.Ordinal);
            return new SmoothMotionSettingState(enabled, profileName, managed, null);
        }
        catch (Exception ex) when (ex is NvApiException or InvalidOperationException)
        {
            return new SmoothMotionSettingState(null, string.Empty, false, ex.Message);
        }
    }

    private SmoothMotionChangeResult SetCore(string game, string targetDirectory, string exePath, bool enabled)
    {
        var opened = NvApiSession.Open();
        if (opened.IsFailure)
        {
            return Failure(opened.Error?.Diagnostic ?? "NVAPI is unavailable.");
        }

        using var session = opened.Value;
        try
        {
            // ResolveTargets may create a dedicated profile, and that profile stays in place even
            // if a later step fails.
            var targets = ResolveTargets(session, game, exePath);
            if (targets.Count == 0)
            {
                return Failure("No usable driver profile could be found or created for this executable.");
            }

            var existing = _store.Load(targetDirectory);
            // Both name lists are sorted ordinally so that order does not matter. For example, a
            // recorded ["B","A"] and a resolved ["A","B"] compare equal, and the stored record is
            // kept unchanged.
            var existingProfiles = existing?.AllTargets().Select(target => target.Profile).OrderBy(name => name, StringComparer.Ordinal).ToList() ?? [];
            var currentProfiles = targets.Select(target => target.Name).OrderBy(name => name, StringComparer.Ordinal).ToList();

            // Never capture our own write as the user's original state. Repeated operations against the
            // same profile set keep the original record unchanged; when the set changes, profiles
            // already recorded keep their recorded original.
            if (existing is null || !existingProfiles.SequenceEqual(currentProfiles, StringComparer.Ordinal))
            {
                // Each target reuses its recorded entry when the names match exactly. Otherwise
                // its current value is read here, before the writes below, and Had notes whether
                // the setting existed at all.
                var originals = targets.Select(target =>
                {
                    var recorded = existing?.AllTargets().FirstOrDefault(entry => string.Equals(entry.Profile, target.Name, StringComparison.Ordinal));
                    if (recorded is not null) return recorded;
                    var current = session.ReadSetting(target.Profile, SmoothMotionSettingId);
                    return new SmProfileTarget(target.Name, target.Name.StartsWith(NvApiNative.ProfilePrefix, StringComparison.Ordinal), current.HasValue, current);
                }).ToList();
                // The record's top-level fields copy the first target, and the full list goes into
                // Targets.
                _store.Save(new SmProfileRecord(game, exePath, targets[0].Name, originals[0].Ours, originals[0].Had, originals[0].HadValue, targetDirectory) { Targets = originals });
            }

            // The setting is written as 1 for on and 0 for off.
            uint value = enabled ? 1u : 0u;
            foreach (var target in targets)
            {
                // A nonzero status is only logged and does not stop the loop; success is decided
                // by the read-back.
                var status = session.SetDword(target.Profile, SmoothMotionSettingId, value);
                _logger.LogDebug("Smooth Motion write profile={Profile} status={Status}", target.Name, status);
            }
            // The settings are saved once, after all writes and before the read-backs, which each
            // open their own session.
            session.Save();

            var readBacks = targets.Select(target => ReadBack(target.Name, exePath)).ToList();
            // Every profile must read back exactly the written value. A missing setting reads back
            // as null and fails the check.
            bool ok = readBacks.All(readBack => readBack == value);
            var profileSummary = string.Join(", ", targets.Select(target => $"'{target.Name}'"));
            var message = ok ? $"Smooth Motion {(enabled ? "enabled" : "disabled")} in {profileSummary}." : $"Read-back mismatch: expected {value}, got {string.Join(", ", readBacks.Select(readBack => readBack?.ToString(CultureInfo.InvariantCulture) ?? "none"))} ({profileSummary}).";
            _logger.LogInformation("Smooth Motion set game={Game} enabled={Enabled} profiles={Profiles} readBack={ReadBack}", game, enabled, profileSummary, string.Join(",", readBacks.Select(readBack => readBack?.ToString(CultureInfo.InvariantCulture) ?? "none")));
            // Only the first read-back value and the first profile name are carried in the result.
            return new SmoothMotionChangeResult(ok, readBacks.FirstOrDefault(), targets[0].Name, message);
        }
        catch (Exception ex) when (ex is NvApiException or InvalidOperationException or IOException or ArgumentException)
        {
            _logger.LogError(ex, "Could not set Smooth Motion for {Game}", game);
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// Names are deduplicated without regard to case, and the first handle seen for each name is
    /// kept. Only when no named non-base profile exists does it fall back to the dedicated profile.
    /// </summary>
    private static List<(nint Profile, string Name)> ResolveTargets(NvApiSession session, string game, string exePath)
    {
        var result = new List<(nint Profile, string Name)>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Drivers may contain multiple nominations for the same executable. Apply to every non-base owner.
        foreach (var profile in session.FindProfilesForExe(exePath))
        {
            if (session.IsBaseProfile(profile))
            {
                continue;
            }

            var name = session.GetProfileName(profile);
            if (!string.IsNullOrWhiteSpace(name) && names.Add(name))
            {
                result.Add((profile, name));
            }
        }

        if (result.Count > 0)
        {
            return result;
        }

        // Last resort only: create a Manager-dedicated profile. Never mutate base Global Profile.
        var dedicatedName = NvApiNative.ProfilePrefix + game;
        var dedicated = session.FindProfile(dedicatedName);
        // An existing profile with the dedicated name is reused, so repeated calls do not create
        // another one.
        if (dedicated is null || session.IsBaseProfile(dedicated.Value))
        {
            dedicated = session.CreateProfile(dedicatedName);
        }

        // This guard also covers the handle returned by CreateProfile.
        if (session.IsBaseProfile(dedicated.Value))
        {
            return result;
        }

        var actualName = session.GetProfileName(dedicated.Value);
        // A nonzero status from CreateApplication means the executable was not attached, so the
        // profile is not used and the result stays empty.
        if (string.IsNullOrWhiteSpace(actualName) || session.CreateApplication(dedicated.Value, exePath) != 0)
        {
            return result;
        }

        result.Add((dedicated.Value, actualName));
        return result;
    }

    /// <summary>
    /// A missing record counts as success with nothing to do. A record with no targets is deleted
    /// and reported the same way.
    /// </summary>
    private SmoothMotionChangeResult RestoreCore(string game, string targetDirectory, string exePath)
    {
        var loaded = _store.Load(targetDirectory);
        if (loaded is null)
        {
            return new SmoothMotionChangeResult(true, null, string.Empty, "No Smooth Motion record exists for this game.");
        }

        var opened = NvApiSession.Open();
        if (opened.IsFailure)
        {
            return Failure(opened.Error?.Diagnostic ?? "NVAPI is unavailable.");
        }

        using var session = opened.Value;
        try
        {
            var recordedTargets = loaded.AllTargets();
            if (recordedTargets.Count == 0)
            {
                _store.Delete(targetDirectory);
                return new SmoothMotionChangeResult(true, null, string.Empty, "No Smooth Motion record exists for this game.");
            }

            var resolved = new List<(nint Profile, SmProfileTarget Target)>();
            foreach (var recordedTarget in recordedTargets)
            {
                // The lookup tries the recorded profile name first and falls back to the profile
                // that nominates the executable.
                var profile = session.FindProfile(recordedTarget.Profile);
                if (profile is null || session.IsBaseProfile(profile.Value))
                {
                    // Name can disappear after a driver replacement. The exact executable mapping is the
                    // safe recovery handle.
                    profile = session.FindProfileForExe(exePath);
                }
                // Targets that cannot be resolved are skipped, and the remaining targets are still
                // restored.
                if (profile is null || session.IsBaseProfile(profile.Value))
                {
                    continue;
                }
                resolved.Add((profile.Value, recordedTarget));
            }

            // If no target resolves, the record is deleted and the result still reports success.
            if (resolved.Count == 0)
            {
                _store.Delete(targetDirectory);
                return new SmoothMotionChangeResult(true, null, loaded.Profile, "The driver profile no longer exists.");
            }

            foreach (var entry in resolved)
            {
                // Had=true with HadValue=0 writes 0 back. Had=false means the setting did not
                // exist originally, so it is deleted rather than set to 0.
                uint? toRestore = entry.Target.Had ? entry.Target.HadValue : null;
                if (toRestore is { } restoreValue)
                {
                    session.SetDword(entry.Profile, SmoothMotionSettingId, restoreValue);
                }
                else
                {
                    session.DeleteSetting(entry.Profile, SmoothMotionSettingId);
                }
            }
            session.Save();

            var readBacks = resolved.Select(entry => ReadBack(entry.Target.Profile, exePath)).ToList();
            // readBacks is indexed in the same order as resolved. A target that originally lacked
            // the setting must now read back as null.
            bool restoreMatched = resolved.Select((entry, index) =>
                entry.Target.Had ? readBacks[index] == entry.Target.HadValue : readBacks[index] is null).All(match => match);
            if (restoreMatched)
            {
                // On a mismatch the record is kept, so a later restore still has the original
                // values.
                _store.Delete(targetDirectory);
            }

            var message = restoreMatched ? "Smooth Motion restored to the original value in all matching driver profiles." : "Restore read-back mismatch in at least one driver profile.";
            _logger.LogInformation("Smooth Motion restore game={Game} profiles={Profiles} ok={Ok} readBack={ReadBack}", game, string.Join(",", resolved.Select(entry => entry.Target.Profile)), restoreMatched, string.Join(",", readBacks.Select(readBack => readBack?.ToString(CultureInfo.InvariantCulture) ?? "none")));
            return new SmoothMotionChangeResult(restoreMatched, readBacks.FirstOrDefault(), resolved[0].Target.Profile, message);
        }
        catch (Exception ex) when (ex is NvApiException or InvalidOperationException or IOException)
        {
            _logger.LogError(ex, "Could not restore Smooth Motion for {Game}", game);
            return Failure(ex.Message);
        }
    }

    /// <summary>
    /// Opens a separate session and looks up the profile by name first, then by executable. It
    /// returns null when the session fails, no profile is found or the setting is absent.
    /// </summary>
    private static uint? ReadBack(string profileName, string exePath)
    {
        var opened = NvApiSession.Open();
        if (opened.IsFailure)
        {
            return default;
        }
        using var session = opened.Value;
        var profileHandle = session.FindProfile(profileName) ?? session.FindProfileForExe(exePath);
        return profileHandle is null ? default : session.ReadSetting(profileHandle.Value, SmoothMotionSettingId);
    }

    /// <summary>
    /// Reports failure with no value and an empty profile name.
    /// </summary>
    private static SmoothMotionChangeResult Failure(string message)
    {
        return new SmoothMotionChangeResult(false, null, string.Empty, message);
    }
}
