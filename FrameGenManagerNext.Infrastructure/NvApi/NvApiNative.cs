/*
 * Builds and reads the unmanaged buffers that the NVIDIA driver-settings functions take, and
 * declares the delegate types those functions are called through. Every buffer starts with a
 * 32-bit header that combines its byte size and a structure version. Text is stored as
 * fixed-width, zero-terminated UTF-16 fields of 2048 characters. Buffers come from AllocHGlobal
 * and the caller owns them; NvApiSession frees each one in a finally block after the native call.
 */
using System.Runtime.InteropServices;

namespace FrameGenManagerNext.Infrastructure.NvApi;

/// <summary>
/// Raw NVIDIA DRS definitions. No version-specific property indexes belong here:
/// every setting is represented by its 32-bit setting ID.
/// </summary>
internal static class NvApiNative
{
    /// <summary>
    /// NvApiSession passes these function IDs to nvapi_QueryInterface to obtain each function
    /// pointer. A zero pointer back is treated as the function being unavailable.
    /// </summary>
    public const uint IdInitialize = 0x0150E828;
    public const uint IdUnload = 0xD22BDD7E;
    public const uint IdCreateSession = 0x0694D52E;
    public const uint IdLoadSettings = 0x375DBD6B;
    public const uint IdGetBaseProfile = 0xDA8466A0;
    public const uint IdFindProfile = 0x7E4A9A0B;
    public const uint IdCreateProfile = 0xCC176068;
    public const uint IdCreateApplication = 0x4347A9DE;
    public const uint IdSetSetting = 0x8A2CF5F5;
    public const uint IdSaveSettings = 0xFCBC7E14;
    public const uint IdDeleteProfile = 0x17093206;
    public const uint IdFindApplicationByName = 0xEEE566B2;
    public const uint IdDeleteProfileSetting = 0xD20D29DF;
    public const uint IdGetSetting = 0xEA99498D;
    public const uint IdProfileInfo = 0x61CD6FD6;
    public const uint IdDestroySession = 0xDAD9CFF8;
    public const uint IdEnumProfiles = 0xBC371EE0;
    public const uint IdEnumApplications = 0x7FA2173A;
    public const uint SmoothMotionSettingId = 0xB0D384C0;
    /// <summary>
    /// Byte sizes of the setting, profile and application buffers. Each is also written into that
    /// buffer's header, and all stay below 65536, so the size fits in the header's low 16 bits.
    /// </summary>
    public const int SettingBufferSize = 12320;
    public const int ProfileBufferSize = 4116;
    public const int ApplicationBufferSize = 20492;
    /// <summary>
    /// Byte offset of the setting's value inside a setting buffer, shared by SetSettingValue and
    /// GetSettingValue.
    /// </summary>
    public const int SettingCurrentOffset = 8220;
    /// <summary>
    /// FindProfilesForExe reserves this many application entries per enumeration, one block of 32 ×
    /// 20492 = 655744 bytes.
    /// </summary>
    public const int ApplicationSlots = 32;
    public const int ApplicationVersion = 4;
    public const string PlaceholderName = "PLACEHOLDER";
    public const string ProfilePrefix = "FrameGen Manager - ";

    /// <summary>
    /// AllocHGlobal returns uninitialized memory, so a zero array of the same size is copied over
    /// it; unwritten name bytes and fields then read as zero.
    /// </summary>
    public static nint AllocateZeroed(int size)
    {
        var pointer = Marshal.AllocHGlobal(size);
        Marshal.Copy(new byte[size], 0, pointer, size);
        return pointer;
    }

    /// <summary>
    /// The low 16 bits hold the size and the version sits above them. For example, a 4116-byte
    /// profile buffer at version 1 gives 4116 | 65536 = 69652.
    /// </summary>
    public static void WriteVersion(nint buffer, int size, int version) => Marshal.WriteInt32(buffer, 0, size | (version << 16));

    /// <summary>
    /// Copies at most maxChars − 1 UTF-16 code units and always writes a zero terminator after
    /// them, so a 2048-character field keeps 2047 characters. "PLACEHOLDER" takes 22 bytes plus a
    /// 2-byte terminator.
    /// </summary>
    public static void WriteString(nint buffer, int offset, int maxChars, string value)
    {
        var length = Math.Min(value.Length, maxChars - 1);
        for (var i = 0; i < length; i++)
        {
            Marshal.WriteInt16(buffer, offset + (i * 2), value[i]);
        }

        Marshal.WriteInt16(buffer, offset + (length * 2), 0);
    }

    /// <summary>
    /// Stops at the first zero code unit or after maxChars units, so even an unterminated field is
    /// read only within its bounds.
    /// </summary>
    public static string ReadString(nint buffer, int offset, int maxChars)
    {
        var chars = new char[maxChars];
        var count = 0;
        for (var i = 0; i < maxChars; i++)
        {
            var value = (char)Marshal.ReadInt16(buffer, offset + (i * 2));
            if (value == 0) break;
            chars[count++] = value;
        }

        return new string(chars, 0, count);
    }

    /// <summary>
    /// Layout: the header is at 0 and a placeholder name fills the 2048-character field at bytes
    /// 4–4099. The setting ID sits at 4100, just past that field, and the value sits at
    /// SettingCurrentOffset. ReadSetting and SetDword both start from this buffer.
    /// </summary>
    public static nint CreateSettingBuffer(uint settingId)
    {
        var buffer = AllocateZeroed(SettingBufferSize);
        WriteVersion(buffer, SettingBufferSize, 1);
        WriteString(buffer, 4, 2048, PlaceholderName);
        Marshal.WriteInt32(buffer, 4100, unchecked((int)settingId));
        return buffer;
    }

    public static void SetSettingValue(nint settingBuffer, uint value)
    {
        Marshal.WriteInt32(settingBuffer, SettingCurrentOffset, unchecked((int)value));
    }

    public static uint GetSettingValue(nint settingBuffer)
    {
        return unchecked((uint)Marshal.ReadInt32(settingBuffer, SettingCurrentOffset));
    }

    public static nint CreateProfileBuffer(string name)
    {
        var buffer = AllocateZeroed(ProfileBufferSize);
        WriteVersion(buffer, ProfileBufferSize, 1);
        WriteString(buffer, 4, 2048, name);
        return buffer;
    }

    /// <summary>
    /// Uses structure version 4 instead of 1. The path field starts at byte 8, leaving bytes 4–7
    /// zero.
    /// </summary>
    public static nint CreateApplicationBuffer(string executablePath)
    {
        var buffer = AllocateZeroed(ApplicationBufferSize);
        WriteVersion(buffer, ApplicationBufferSize, ApplicationVersion);
        WriteString(buffer, 8, 2048, executablePath);
        return buffer;
    }

    /// <summary>
    /// Only the header is set here. GetProfileName passes this buffer to the profile-info call and
    /// then reads the name from byte 4.
    /// </summary>
    public static nint CreateProfileInfoBuffer()
    {
        var buffer = AllocateZeroed(ProfileBufferSize);
        WriteVersion(buffer, ProfileBufferSize, 1);
        return buffer;
    }

    /// <summary>
    /// All of these use the C calling convention. NvApiSession treats an int return of 0 as success
    /// and any other value as a failure status.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate nint QueryInterface(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int InitializeDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int UnloadDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int CreateSessionDelegate(out nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int DestroySessionDelegate(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int LoadSettingsDelegate(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int SaveSettingsDelegate(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetBaseProfileDelegate(nint session, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int FindProfileDelegate(nint session, [MarshalAs(UnmanagedType.LPWStr)] string name, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int CreateProfileDelegate(nint session, nint profileBuffer, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int DeleteProfileDelegate(nint session, nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int CreateApplicationDelegate(nint session, nint profile, nint applicationBuffer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int FindApplicationDelegate(nint session, [MarshalAs(UnmanagedType.LPWStr)] string executablePath, out nint profile, nint applicationBuffer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetSettingDelegate(nint session, nint profile, uint settingId, nint settingBuffer, out uint extra);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int SetSettingDelegate(nint session, nint profile, nint settingBuffer, uint a, uint b);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int DeleteSettingDelegate(nint session, nint profile, uint settingId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int ProfileInfoDelegate(nint session, nint profile, nint infoBuffer);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int EnumProfilesDelegate(nint session, uint index, out nint profile);
    /// <summary>
    /// count goes in as the buffer's slot capacity, and ProfileBindsExecutable reads it back as the
    /// number of entries filled.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int EnumApplicationsDelegate(nint session, nint profile, uint startIndex, ref uint count, nint applicationBuffer);
}
