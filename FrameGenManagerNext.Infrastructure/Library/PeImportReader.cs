/*
 * Lists the DLL names a PE executable imports, both normal and delay-loaded, by reading the
 * descriptor tables straight from the file. GetImportedDlls lets PEReader parse the headers.
 * ReadDescriptors then walks each table over the same FileStream, converting RVAs to file offsets
 * with RvaToFileOffset and reading null-terminated names with ReadAscii. Every read moves the
 * shared stream position.
 */
using System.Reflection.PortableExecutable;
using System.Text;

namespace FrameGenManagerNext.Infrastructure.Library;

/// <summary>
/// Reads a PE file's import and delay-import tables directly from disk.
/// </summary>
public static class PeImportReader
{
    private const int MaxDescriptors = 4096;
    private const int MaxModuleNameLength = 512;

    /// <summary>Names of the DLLs the executable imports, empty if the file isn't a valid PE or can't be read.</summary>
    public static IReadOnlyList<string> GetImportedDlls(string exePath)
    {
        try
        {
            using var stream = File.OpenRead(exePath);
            // LeaveOpen keeps the stream usable for the manual reads in ReadDescriptors; the outer
            // using disposes it.
            using var reader = new PEReader(stream, PEStreamOptions.LeaveOpen);
            var headers = reader.PEHeaders;
            var peHeader = headers.PEHeader;
            // PEHeader is null when the image has no optional header, and then there are no data
            // directories to read.
            if (peHeader is null)
            {
                return Array.Empty<string>();
            }

            // Case-insensitive set, so a DLL named in both tables, or in different casing, appears
            // once.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // PE layout: an import descriptor is 20 bytes with its name RVA at offset 12, and a
            // delay-load descriptor is 32 bytes with its name RVA at offset 4.
            ReadDescriptors(stream, headers, peHeader.ImportTableDirectory, descriptorSize: 20, nameFieldOffset: 12, names);
            ReadDescriptors(stream, headers, peHeader.DelayImportTableDirectory, descriptorSize: 32, nameFieldOffset: 4, names);
            return names.ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BadImageFormatException or ArgumentException)
        {
            return Array.Empty<string>();
        }
    }

    private static void ReadDescriptors(
        FileStream stream,
        PEHeaders headers,
        DirectoryEntry directory,
        int descriptorSize,
        int nameFieldOffset,
        HashSet<string> names)
    {
        // A zero size or address means the image has no such table.
        if (directory.Size <= 0 || directory.RelativeVirtualAddress <= 0)
        {
            return;
        }

        var tableOffset = RvaToFileOffset(headers, directory.RelativeVirtualAddress);
        if (tableOffset is null)
        {
            return;
        }

        var descriptor = new byte[descriptorSize];
        // MaxDescriptors bounds the loop when a table has no terminating entry.
        for (var index = 0; index < MaxDescriptors; index++)
        {
            // Worked example: table at file offset 0x1A00, index 2, size 20 gives position 0x1A28.
            stream.Position = tableOffset.Value + (long)index * descriptorSize;
            if (stream.Read(descriptor, 0, descriptor.Length) != descriptor.Length)
            {
                return;
            }

            var empty = true;
            for (var offset = 0; offset < descriptor.Length; offset++)
            {
                if (descriptor[offset] != 0)
                {
                    empty = false;
                    break;
                }
            }

            // An all-zero descriptor ends the table, as the PE format defines.
            if (empty)
            {
                return;
            }

            var nameRva = BitConverter.ToInt32(descriptor, nameFieldOffset);
            var nameOffset = RvaToFileOffset(headers, nameRva);
            if (nameOffset is null)
            {
                // A name RVA outside every section skips only this descriptor, and the loop goes
                // on with the next one.
                continue;
            }

            var name = ReadAscii(stream, nameOffset.Value);
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        }
    }

    private static long? RvaToFileOffset(PEHeaders headers, int rva)
    {
        foreach (var section in headers.SectionHeaders)
        {
            // Using the larger of the two sizes also maps RVAs that fall in the part of a section
            // beyond its raw data.
            var mappedSize = Math.Max(section.VirtualSize, section.SizeOfRawData);
            if (rva >= section.VirtualAddress && rva < section.VirtualAddress + mappedSize)
            {
                // Worked example: section at RVA 0x2000 with raw data at 0x400, RVA 0x2010 gives
                // file offset 0x410.
                return (long)section.PointerToRawData + (rva - section.VirtualAddress);
            }
        }

        return null;
    }

    private static string? ReadAscii(Stream stream, long offset)
    {
        stream.Position = offset;
        // Names longer than 512 bytes are cut to their first 512 bytes.
        Span<byte> buffer = stackalloc byte[MaxModuleNameLength];
        var length = 0;
        while (length < buffer.Length)
        {
            var value = stream.ReadByte();
            // ReadByte returns 0 at the name's terminator and -1 at end of file; both end the
            // name.
            if (value <= 0)
            {
                break;
            }

            buffer[length++] = (byte)value;
        }

        return length == 0 ? null : Encoding.ASCII.GetString(buffer[..length]);
    }
}
