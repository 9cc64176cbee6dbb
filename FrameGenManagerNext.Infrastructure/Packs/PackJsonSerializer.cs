/*
 * Loads asset pack manifests from disk into AssetPack values and writes them back as JSON, with
 * one shared options instance for both directions. LoadFromFile turns the expected failures
 * (missing file, malformed JSON, denied access, other I/O errors) into failed Result values that
 * carry the full path, instead of throwing. Only a blank path argument throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Packs;
using FrameGenManagerNext.Domain.Results;

namespace FrameGenManagerNext.Infrastructure.Packs;

/// <summary>
/// Reads and writes asset pack documents using the shared pack serializer options.
/// </summary>
public static class PackJsonSerializer
{
    /// <summary>
    /// Built once and shared by reading and writing, so a manifest written by Serialize can be read
    /// back with the same naming and enum rules.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static Result<AssetPack> LoadFromFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A missing file is reported as PackNotFound before any read is attempted. If the file
        // disappears after this check, the read throws an IOException, which the branch below
        // reports as AssetMissing.
        if (!File.Exists(path))
        {
            return Result<AssetPack>.Fail(AppError.Create(ErrorCode.PackNotFound, ("path", Path.GetFullPath(path))));
        }

        try
        {
            var json = File.ReadAllText(path);
            // Unknown properties are rejected by the options, so a misspelled manifest key
            // surfaces as PackInvalid instead of being silently ignored.
            var pack = JsonSerializer.Deserialize<AssetPack>(json, Options);

            // Deserialize returns null for a document that is the JSON literal null, and that case
            // is reported as PackInvalid rather than an empty success.
            return pack is null
                ? Result<AssetPack>.Fail(AppError.Create(ErrorCode.PackInvalid, ("path", Path.GetFullPath(path)), ("reason", "json is empty")))
                : Result<AssetPack>.Ok(pack);
        }
        catch (JsonException exception)
        {
            return Result<AssetPack>.Fail(AppError.Create(
                ErrorCode.PackInvalid,
                ("path", Path.GetFullPath(path)),
                ("reason", exception.Message)));
        }
        catch (UnauthorizedAccessException exception)
        {
            return Result<AssetPack>.Fail(AppError.Create(
                ErrorCode.AccessDenied,
                ("path", Path.GetFullPath(path)),
                ("reason", exception.Message)));
        }
        catch (IOException exception)
        {
            return Result<AssetPack>.Fail(AppError.Create(
                ErrorCode.AssetMissing,
                ("path", Path.GetFullPath(path)),
                ("reason", exception.Message)));
        }
    }

    public static string Serialize(AssetPack pack)
    {
        ArgumentNullException.ThrowIfNull(pack);
        return JsonSerializer.Serialize(pack, Options);
    }

    /// <summary>
    /// Reading accepts property names in any case, comments and trailing commas. Writing emits
    /// camelCase names, indented output, and enums as camelCase strings.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() =>
        new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };
}
