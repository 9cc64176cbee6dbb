using FrameGenManagerNext.Core.Features.Framegen;
using FrameGenManagerNext.Domain.Errors;
using FrameGenManagerNext.Domain.Gpu;
using FrameGenManagerNext.Domain.Ini;
using FrameGenManagerNext.Domain.Packs;
using FrameGenManagerNext.Domain.Safety;

namespace FrameGenManagerNext.Tests.Foundation;

public class FoundationRulesTests
{
    /// <summary>
    /// The rows are, in order: a Unix absolute path, a rooted backslash path, a drive-absolute
    /// path, a drive-relative path, a UNC path, a parent escape and whitespace.
    /// </summary>
    [Theory]
    [InlineData("/etc/passwd")]
    [InlineData("\\Windows\\x.dll")]
    [InlineData("C:\\Games\\x.dll")]
    [InlineData("C:x.dll")]
    [InlineData("\\\\server\\share\\x.dll")]
    [InlineData("bin/../../x.dll")]
    [InlineData("  ")]
    public void SafePath_rejects_rooted_drive_and_parent_forms(string path)
    {
        var result = SafePath.NormalizeRelativePath(path);

        Assert.True(result.IsFailure);
        // Either failure code is accepted for these forms.
        Assert.Contains(result.Error!.Code, new[] { ErrorCode.InvalidPath, ErrorCode.UnsafePath });
    }

    [Fact]
    public void SafePath_normalises_backslashes_and_combines_under_its_root()
    {
        // Backslashes become "/", and empty and "." segments are dropped.
        Assert.Equal("bin/x64/proxy.dll", SafePath.NormalizeRelativePath(".\\bin\\x64//./proxy.dll").Value);

        var root = Path.Combine(Path.GetTempPath(), "fgm-root");
        var combined = SafePath.CombineUnderRoot(root, "bin\\x.dll");

        Assert.Equal(Path.Combine(root, "bin", "x.dll"), combined.Value);
        Assert.True(SafePath.IsUnderRoot(root, combined.Value!));
        // A sibling sharing the root as a string prefix is not under the root.
        Assert.False(SafePath.IsUnderRoot(root, root + "2"));
        Assert.True(SafePath.CombineUnderRoot(root, "../x.dll").IsFailure);
        // A filesystem root counts as protected.
        Assert.True(SafePath.IsProtectedSystemDirectory(Path.GetPathRoot(root)!));
        Assert.False(SafePath.IsProtectedSystemDirectory(root));
    }

    private static readonly AssetPack IniPack = new() { Ini = new AssetPackIni { Target = "fg.ini", Template = "fg.ini" } };

    private const string Template = "[FrameGeneration]\r\nEngine=DLSS\r\nMaxGeneratedFrames=1\r\n[DLSSG]\r\nOptimized=0\r\nPreset=A\r\n[XeSSFG]\r\nFlowResolution=Coarse\r\nUseHudless=0\r\n";

    [Fact]
    public void FrameGenIniBuilder_validates_caps_xess_and_writes_only_the_active_engine()
    {
        // Four frames and the unknown engine "FSR" are both refused.
        Assert.Throws<ArgumentException>(() => FrameGenIniBuilder.Validate(FrameGenOptions.Default with { MaxGeneratedFrames = 4 }));
        Assert.Throws<ArgumentException>(() => FrameGenIniBuilder.Validate(FrameGenOptions.Default with { Engine = "FSR" }));

        // XeSS caps the frames at 3 (5 becomes 3) and writes only XeSSFG, so the DLSSG preset
        // stays "A" from the template.
        var xess = IniDocument.Parse(FrameGenIniBuilder.Build(IniPack, Template, FrameGenOptions.Default with { Engine = "XeSS", MaxGeneratedFrames = 5, Preset = "C", XeSsFlowResolution = "Fine" }));
        Assert.Equal("3", xess.GetValue("FrameGeneration", "MaxGeneratedFrames"));
        Assert.Equal("Fine", xess.GetValue("XeSSFG", "FlowResolution"));
        Assert.Equal("A", xess.GetValue("DLSSG", "Preset"));

        // DLSS keeps 5 frames and writes its own preset, leaving the XeSSFG section as in the
        // template.
        var dlss = IniDocument.Parse(FrameGenIniBuilder.Build(IniPack, Template, FrameGenOptions.Default with { MaxGeneratedFrames = 5, Preset = "B" }));
        Assert.Equal("5", dlss.GetValue("FrameGeneration", "MaxGeneratedFrames"));
        Assert.Equal("B", dlss.GetValue("DLSSG", "Preset"));
        Assert.Equal("Coarse", dlss.GetValue("XeSSFG", "FlowResolution"));
    }

    [Fact]
    public void AssetPackValidator_reports_each_fault_of_a_bad_pack()
    {
        // Several faults at once: schema version 2, an id with a space and a capital letter, a
        // target that climbs out with "..", and a non-hex hash. Each is asserted by its code.
        var pack = new AssetPack
        {
            SchemaVersion = 2,
            Id = "Bad Id",
            Version = "1.0",
            DisplayName = "Bad",
            GpuRoutes = ["Sm86"],
            Files = [new AssetPackFile { Source = "a.dll", Target = "../a.dll", Role = "proxy", Sha256 = "xyz", Size = 1 }],
        };

        var codes = AssetPackValidator.ValidateSchema(pack).Errors.Select(error => error.Code).ToList();

        Assert.Contains("PACK-001", codes);
        Assert.Contains("PACK-002", codes);
        Assert.Contains("PACK-008", codes);
        Assert.Contains("PACK-012", codes);
    }

    /// <summary>
    /// For Sm86, driver 581.42 passes frame generation but not smooth motion, and 579.99 passes
    /// neither. Routes other than Sm86 and Sm75 gate by route alone.
    /// </summary>
    [Theory]
    [InlineData(GpuRoute.Sm86, "581.42", GpuFeatureGate.Supported, GpuFeatureGate.DriverTooOld)]
    [InlineData(GpuRoute.Sm75, "616.64", GpuFeatureGate.Supported, GpuFeatureGate.Supported)]
    [InlineData(GpuRoute.Sm86, "579.99", GpuFeatureGate.DriverTooOld, GpuFeatureGate.DriverTooOld)]
    [InlineData(GpuRoute.NotNeeded, "620.00", GpuFeatureGate.GpuNotNeeded, GpuFeatureGate.GpuNotNeeded)]
    [InlineData(GpuRoute.Gtx16, "620.00", GpuFeatureGate.GpuNotSupported, GpuFeatureGate.GpuNotSupported)]
    [InlineData(GpuRoute.Unknown, "620.00", GpuFeatureGate.Unknown, GpuFeatureGate.Unknown)]
    public void GpuCompatibility_gates_by_route_and_driver(GpuRoute route, string driver, GpuFeatureGate frameGeneration, GpuFeatureGate smoothMotion)
    {
        Assert.Equal(frameGeneration, GpuCompatibility.EvaluateFrameGeneration(route, driver));
        Assert.Equal(smoothMotion, GpuCompatibility.EvaluateSmoothMotion(route, driver));
    }
}
