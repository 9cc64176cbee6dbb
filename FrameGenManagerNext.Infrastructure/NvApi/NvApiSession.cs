/*
 * Opens the NVIDIA API library, starts a driver-settings session and exposes profile lookup,
 * profile and application creation, and setting reads and writes on that session. Open resolves
 * functions through nvapi_QueryInterface in a fixed order: initialize, create session, then load
 * settings. On failure it undoes the steps already done before freeing the library. The instance
 * owns the library handle, the session and the unload function until Dispose releases them in
 * reverse order. Depending on the method, failures surface as null, a raw status, an empty string
 * or an NvApiException.
 */
using System.Runtime.InteropServices;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.Infrastructure.NvApi;

internal sealed class NvApiSession : IDisposable
{
    private readonly nint _library;
    private readonly nint _session;
    private readonly NvApiNative.GetBaseProfileDelegate _getBaseProfile;
    private readonly NvApiNative.FindProfileDelegate _findProfile;
    private readonly NvApiNative.CreateProfileDelegate _createProfile;
    private readonly NvApiNative.CreateApplicationDelegate _createApplication;
    private readonly NvApiNative.FindApplicationDelegate _findApplication;
    private readonly NvApiNative.GetSettingDelegate _getSetting;
    private readonly NvApiNative.SetSettingDelegate _setSetting;
    private readonly NvApiNative.DeleteSettingDelegate _deleteSetting;
    private readonly NvApiNative.SaveSettingsDelegate _saveSettings;
    private readonly NvApiNative.ProfileInfoDelegate _profileInfo;
    /// <summary>
    /// These are nullable so Dispose can skip them. Open resolves the destroy function with
    /// TryGetDelegate, so its absence does not fail Open.
    /// </summary>
    private readonly NvApiNative.DestroySessionDelegate? _destroySession;
    private readonly NvApiNative.UnloadDelegate? _unload;
    /// <summary>
    /// Set on the first Dispose, so later calls do nothing and the library is freed only once.
    /// </summary>
    private bool _disposed;

    private NvApiSession(
        nint library,
        nint session,
        NvApiNative.GetBaseProfileDelegate getBaseProfile,
        NvApiNative.FindProfileDelegate findProfile,
        NvApiNative.CreateProfileDelegate createProfile,
        NvApiNative.CreateApplicationDelegate createApplication,
        NvApiNative.FindApplicationDelegate findApplication,
        NvApiNative.GetSettingDelegate getSetting,
        NvApiNative.SetSettingDelegate setSetting,
        NvApiNative.DeleteSettingDelegate deleteSetting,
        NvApiNative.SaveSettingsDelegate saveSettings,
        NvApiNative.ProfileInfoDelegate profileInfo,
        NvApiNative.DestroySessionDelegate? destroySession,
        NvApiNative.UnloadDelegate? unload)
    {
        _library = library;
        _session = session;
        _getBaseProfile = getBaseProfile;
        _findProfile = findProfile;
        _createProfile = createProfile;
        _createApplication = createApplication;
        _findApplication = findApplication;
        _getSetting = getSetting;
        _setSetting = setSetting;
        _deleteSetting = deleteSetting;
        _saveSettings = saveSettings;
        _profileInfo = profileInfo;
        _destroySession = destroySession;
        _unload = unload;
    }

    /// <summary>
    /// On success the returned session owns the loaded library, the driver session and the unload
    /// function, and the caller must Dispose it.
    /// </summary>
    public static Result<NvApiSession> Open()
    {
        if (!NativeLibrary.TryLoad("nvapi64.dll", out var library))
        {
            return Result<NvApiSession>.Fail(new AppError(ErrorCode.NvApiUnavailable, "nvapi64.dll could not be loaded."));
        }

        var session = nint.Zero;
        NvApiNative.UnloadDelegate? unload = null;
        var initialized = false;
        try
        {
            var queryAddress = NativeLibrary.GetExport(library, "nvapi_QueryInterface");
            var query = Marshal.GetDelegateForFunctionPointer<NvApiNative.QueryInterface>(queryAddress);
            var initialize = GetDelegate<NvApiNative.InitializeDelegate>(query, NvApiNative.IdInitialize);
            // Unload is resolved before Initialize runs so every later failure path can call it.
            // The initialized flag tells the catch block whether unloading is needed.
            unload = GetDelegate<NvApiNative.UnloadDelegate>(query, NvApiNative.IdUnload);
            var initStatus = initialize();
            // Initialization failed here, so there is nothing to unload and only the library is
            // freed.
            if (initStatus != 0) return FailAndFree(library, ErrorCode.NvApiUnavailable, $"NvAPI_Initialize returned {initStatus}.");
            initialized = true;
            var createSession = GetDelegate<NvApiNative.CreateSessionDelegate>(query, NvApiNative.IdCreateSession);
            var sessionStatus = createSession(out session);
            // Failures after initialization are undone in reverse order: destroy any created
            // session, then unload, then free the library inside FailAndFree.
            if (sessionStatus != 0)
            {
                TryUnload(unload);
                return FailAndFree(library, ErrorCode.NvApiUnavailable, $"DRS_CreateSession returned {sessionStatus}.");
            }
            var load = GetDelegate<NvApiNative.LoadSettingsDelegate>(query, NvApiNative.IdLoadSettings);
            var loadStatus = load(session);
            if (loadStatus != 0)
            {
                TryDestroySession(library, session);
                TryUnload(unload);
                return FailAndFree(library, ErrorCode.NvApiUnavailable, $"DRS_LoadSettings returned {loadStatus}.");
            }
            var getBaseProfile = GetDelegate<NvApiNative.GetBaseProfileDelegate>(query, NvApiNative.IdGetBaseProfile);
            var findProfile = GetDelegate<NvApiNative.FindProfileDelegate>(query, NvApiNative.IdFindProfile);
            var createProfile = GetDelegate<NvApiNative.CreateProfileDelegate>(query, NvApiNative.IdCreateProfile);
            var createApplication = GetDelegate<NvApiNative.CreateApplicationDelegate>(query, NvApiNative.IdCreateApplication);
            var findApplication = GetDelegate<NvApiNative.FindApplicationDelegate>(query, NvApiNative.IdFindApplicationByName);
            var getSetting = GetDelegate<NvApiNative.GetSettingDelegate>(query, NvApiNative.IdGetSetting);
            var setSetting = GetDelegate<NvApiNative.SetSettingDelegate>(query, NvApiNative.IdSetSetting);
            var deleteSetting = GetDelegate<NvApiNative.DeleteSettingDelegate>(query, NvApiNative.IdDeleteProfileSetting);
            var saveSettings = GetDelegate<NvApiNative.SaveSettingsDelegate>(query, NvApiNative.IdSaveSettings);
            var profileInfo = GetDelegate<NvApiNative.ProfileInfoDelegate>(query, NvApiNative.IdProfileInfo);
            // Only the destroy function may be missing. Every other lookup throws through
            // GetDelegate and lands in the catch below.
            var destroySession = TryGetDelegate<NvApiNative.DestroySessionDelegate>(query, NvApiNative.IdDestroySession);
            return Result<NvApiSession>.Ok(new NvApiSession(library, session, getBaseProfile, findProfile, createProfile, createApplication, findApplication, getSetting, setSetting, deleteSetting, saveSettings, profileInfo, destroySession, unload));
        }
        catch (Exception exception) when (exception is EntryPointNotFoundException or ArgumentException or InvalidOperationException)
        {
            // Catches a missing export, including a zero pointer from GetDelegate. It undoes only
            // the completed steps, judged by whether a session handle was written and whether
            // initialization succeeded.
            if (session != nint.Zero) TryDestroySession(library, session);
            if (initialized) TryUnload(unload);
            NativeLibrary.Free(library);
            return Result<NvApiSession>.Fail(new AppError(ErrorCode.NvApiUnavailable, exception.Message));
        }
    }

    /// <summary>
    /// Returns null when the lookup fails, the driver gives back a null handle or no executable is
    /// known, so callers never have to read a status code.
    /// </summary>
    public nint? FindProfileForExe(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return null;
        // The buffer carries the same path and is passed to the driver alongside the string
        // argument.
        var applicationBuffer = NvApiNative.CreateApplicationBuffer(executablePath);
        try
        {
            var status = _findApplication(_session, executablePath, out var profile, applicationBuffer);
            return status == 0 && profile != nint.Zero ? profile : null;
        }
        finally
        {
            Marshal.FreeHGlobal(applicationBuffer);
        }
    }

    public string GetProfileName(nint profile)
    {
        var buffer = NvApiNative.CreateProfileInfoBuffer();
        try
        {
            // A nonzero status gives an empty string. On success the name is read from the
            // 2048-character field at byte 4 of the filled info buffer.
            return _profileInfo(_session, profile, buffer) == 0 ? NvApiNative.ReadString(buffer, 4, 2048) : string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public nint? FindProfile(string name)
    {
        var status = _findProfile(_session, name, out var profile);
        if (status == 0) return profile;
        // This one status yields null instead of an exception. Any other nonzero status throws an
        // NvApiException naming the operation.
        if (status == unchecked((int)0xFFFFFF5D)) return null;
        throw new NvApiException(status, "DRS_FindProfileByName");
    }

    /// <summary>
    /// Throws on any nonzero status, so a returned handle always comes from a successful create.
    /// </summary>
    public nint CreateProfile(string name)
    {
        var buffer = NvApiNative.CreateProfileBuffer(name);
        try
        {
            var status = _createProfile(_session, buffer, out var profile);
            if (status != 0) throw new NvApiException(status, "DRS_CreateProfile");
            return profile;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Returns the raw status rather than throwing, leaving the caller to decide which failures
    /// matter.
    /// </summary>
    public int CreateApplication(nint profile, string executablePath)
    {
        var buffer = NvApiNative.CreateApplicationBuffer(executablePath);
        try
        {
            return _createApplication(_session, profile, buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Asks the driver for the base profile on every call, and answers false if that request fails.
    /// FindProfilesForExe calls this once per enumerated profile.
    /// </summary>
    public bool IsBaseProfile(nint profile)
    {
        var status = _getBaseProfile(_session, out var baseProfile);
        return status == 0 && baseProfile == profile;
    }

    /// <summary>
    /// The buffer is pre-filled with the setting ID. On status 0 the value at SettingCurrentOffset
    /// is returned, otherwise null; the extra output is discarded.
    /// </summary>
    public uint? ReadSetting(nint profile, uint settingId)
    {
        var buffer = NvApiNative.CreateSettingBuffer(settingId);
        try
        {
            var status = _getSetting(_session, profile, settingId, buffer, out _);
            return status == 0 ? NvApiNative.GetSettingValue(buffer) : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public int SetDword(nint profile, uint settingId, uint value)
    {
        var buffer = NvApiNative.CreateSettingBuffer(settingId);
        try
        {
            NvApiNative.SetSettingValue(buffer, value);
            // Both trailing arguments are passed as 0 and the status is returned unchanged;
            // nothing here calls Save.
            return _setSetting(_session, profile, buffer, 0, 0);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Returns the raw status, like SetDword and CreateApplication.
    /// </summary>
    public int DeleteSetting(nint profile, uint settingId) => _deleteSetting(_session, profile, settingId);

    public void Save()
    {
        var status = _saveSettings(_session);
        if (status != 0) throw new NvApiException(status, "DRS_SaveSettings");
    }

    /// <summary>
    /// Releases the session, then unload, then the library; the delegates point into the library,
    /// so it is freed last. A throwing destroy call is swallowed so the remaining steps still run.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_destroySession is not null)
        {
            try { _destroySession(_session); } catch (Exception) { /* best effort cleanup */ }
        }
        TryUnload(_unload);
        NativeLibrary.Free(_library);
    }

    private static T GetDelegate<T>(NvApiNative.QueryInterface query, uint id) where T : Delegate
    {
        var pointer = query(id);
        // A zero pointer becomes EntryPointNotFoundException, which Open's exception filter turns
        // into a failed Result.
        if (pointer == nint.Zero) throw new EntryPointNotFoundException($"NVAPI export 0x{id:X8} was not found.");
        return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    private static T? TryGetDelegate<T>(NvApiNative.QueryInterface query, uint id) where T : Delegate
    {
        var pointer = query(id);
        return pointer == nint.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    /// <summary>
    /// Frees only the library, so callers must destroy the session and unload first.
    /// </summary>
    private static Result<NvApiSession> FailAndFree(nint library, ErrorCode code, string message)
    {
        NativeLibrary.Free(library);
        return Result<NvApiSession>.Fail(new AppError(code, message));
    }

    private static void TryUnload(NvApiNative.UnloadDelegate? unload)
    {
        try
        {
            unload?.Invoke();
        }
        catch (Exception)
        {
            // Unloading is best effort.
        }
    }

    private static void TryDestroySession(nint library, nint session)
    {
        try
        {
            // No instance exists yet on Open's failure paths, so the query function is resolved
            // again from the library.
            var query = Marshal.GetDelegateForFunctionPointer<NvApiNative.QueryInterface>(NativeLibrary.GetExport(library, "nvapi_QueryInterface"));
            var destroy = TryGetDelegate<NvApiNative.DestroySessionDelegate>(query, NvApiNative.IdDestroySession);
            destroy?.Invoke(session);
        }
        catch (Exception)
        {
            // A failed create path is already terminal; do not hide the original DRS status.
        }
    }

    /// <summary>
    /// Enumerates every profile whose application list contains the executable.
    /// </summary>
    public IReadOnlyList<nint> FindProfilesForExe(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        // The enumeration functions are not kept from Open, so they are resolved again on every
        // call. A missing one throws EntryPointNotFoundException to the caller.
        var query = Marshal.GetDelegateForFunctionPointer<NvApiNative.QueryInterface>(NativeLibrary.GetExport(_library, "nvapi_QueryInterface"));
        var enumProfiles = GetDelegate<NvApiNative.EnumProfilesDelegate>(query, NvApiNative.IdEnumProfiles);
        var enumApplications = GetDelegate<NvApiNative.EnumApplicationsDelegate>(query, NvApiNative.IdEnumApplications);
        var matches = new List<nint>();
        var seen = new HashSet<nint>();
        // The direct lookup runs first, and recording it in seen keeps the enumeration loop from
        // adding it twice. The base profile is never returned.
        var directMatch = FindProfileForExe(executablePath);
        if (directMatch is { } direct && !IsBaseProfile(direct) && seen.Add(direct))
        {
            matches.Add(direct);
        }
        const int applicationSlots = NvApiNative.ApplicationSlots;
        const int applicationSlotSize = NvApiNative.ApplicationBufferSize;
        // One block of 32 application entries is reused for every profile, and
        // ProfileBindsExecutable rewrites the slot headers before each call.
        var applicationBuffer = NvApiNative.AllocateZeroed(applicationSlots * applicationSlotSize);
        try
        {
            for (uint index = 0; ; index++)
            {
                // Any nonzero status ends the loop, so enumeration stops at the first index the
                // driver rejects.
                if (enumProfiles(_session, index, out var profile) != 0)
                {
                    break;
                }
                // seen.Add runs before the binding check, so each profile's applications are read
                // at most once, even if enumeration repeats a handle.
                if (profile != nint.Zero && !IsBaseProfile(profile) &&
                    seen.Add(profile) && ProfileBindsExecutable(enumApplications, applicationBuffer, profile, executablePath))
                {
                    matches.Add(profile);
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(applicationBuffer);
        }
        return matches;
    }

    private bool ProfileBindsExecutable(NvApiNative.EnumApplicationsDelegate enumApplications, nint buffer, nint profile, string executablePath)
    {
        const int slots = NvApiNative.ApplicationSlots;
        const int slotSize = NvApiNative.ApplicationBufferSize;
        InitializeApplicationSlots(buffer, slots, slotSize);
        var count = (uint)slots;
        // count goes in as 32 and comes back as the number of entries written. Only entries from
        // start index 0 are examined, and a nonzero status counts as no binding.
        if (enumApplications(_session, profile, 0, ref count, buffer) != 0)
        {
            return false;
        }
        // Math.Min keeps the loop within the 32 slots even if the returned count is larger.
        for (var i = 0; i < Math.Min((int)count, slots); i++)
        {
            var slot = i * slotSize;
            // Each entry is checked at four string fields, and a match in any of them counts.
            foreach (var offset in ApplicationNameOffsets)
            {
                var stored = NvApiNative.ReadString(buffer + slot + offset, 0, 2048);
                if (MatchesExecutable(stored, executablePath))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Starts of four 2048-character fields within an application entry: 8, then every 4096 bytes
    /// (2048 UTF-16 units). The last field ends at 16392, inside the 20492-byte entry.
    /// </summary>
    private static readonly int[] ApplicationNameOffsets = [8, 4104, 8200, 12296];

    private static void InitializeApplicationSlots(nint buffer, int slots, int slotSize)
    {
        // Each entry's header is 20492 | (4 << 16) = 282636, matching CreateApplicationBuffer.
        // Only the headers are rewritten; the other bytes keep their earlier contents.
        var slotHeader = slotSize | (NvApiNative.ApplicationVersion << 16);
        for (var i = 0; i < slots; i++)
        {
            Marshal.WriteInt32(buffer, i * slotSize, slotHeader);
        }
    }

    /// <summary>
    /// Forward slashes become backslashes before comparing, and a blank stored value never matches.
    /// For "C:\Games\Foo\bin\game.exe", the exact full path matches, and "game.exe" matches by file
    /// name. "bin\game.exe" matches as the suffix "\bin\game.exe", while "D:\game.exe" is rooted
    /// but unequal, so it gives false.
    /// </summary>
    private static bool MatchesExecutable(string stored, string executablePath)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return false;
        }
        var storedValue = stored.Replace('/', '\\').Trim();
        // A relative executablePath is resolved against the current directory before comparing.
        var fullPath = Path.GetFullPath(executablePath).Replace('/', '\\');
        if (string.Equals(storedValue, fullPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var fileName = Path.GetFileName(fullPath);
        if (!storedValue.Contains('\\', StringComparison.Ordinal))
        {
            return string.Equals(storedValue, fileName, StringComparison.OrdinalIgnoreCase);
        }
        if (Path.IsPathRooted(storedValue))
        {
            return false;
        }
        var suffix = "\\" + storedValue;
        return fullPath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed class NvApiException : Exception
{
    /// <summary>
    /// The message names the operation and the status, and ResultCode keeps the raw status for
    /// callers.
    /// </summary>
    public NvApiException(int resultCode, string operation) : base($"{operation} returned NVAPI status {resultCode}.") => ResultCode = resultCode;
    public int ResultCode { get; }
}
