/*
 * Runs the whole build program end to end and checks the files it leaves, what it prints and how
 * it fails. The constructor gives each test its own temporary working folder, which Dispose
 * restores and deletes. Build copies the sample data, applies one change and calls Program.Main
 * with console output captured. The cases cover Mono and IL2CPP bundles, one and two
 * architectures, plugin signing, feature reports and the Xcode project.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Claunia.PropertyList;
using Xunit;

/// <summary>
/// Runs the program as the editor starts it, on the sample build data, in a fresh working folder that
/// sees the repository's stubs/ as its own.
/// </summary>
public class BuildTests : IDisposable
{
    /// <summary>
    /// Relative to the working folder, so every asserted path lands in this test's temporary
    /// folder.
    /// </summary>
    private const string Contents = "Build/Game.app/Contents";
    /// <summary>
    /// Saved so that Dispose can put back the process-wide working directory and console writer
    /// that the constructor and Build replace.
    /// </summary>
    private readonly string m_StartDir = Environment.CurrentDirectory;
    private readonly string m_Work = Directory.CreateTempSubdirectory().FullName;
    private readonly TextWriter m_Out = Console.Out;

    public BuildTests()
    {
        // The link must exist before the next line moves the working directory, so that relative
        // paths such as stubs/BuildData.json resolve from the work folder.
        Directory.CreateSymbolicLink($"{m_Work}/stubs", Path.GetFullPath($"{AppContext.BaseDirectory}/../../../../stubs"));
        Environment.CurrentDirectory = m_Work;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = m_StartDir;
        // Build swaps in a StringWriter; without this, later output would go to a writer nothing
        // reads.
        Console.SetOut(m_Out);
        // Removes the link to stubs/, not what it points to.
        Directory.Delete(m_Work, true);
    }

    // Writes the sample build data with the change made, builds it and returns what the program printed.
    private static string Build(Action<JsonNode> change = null)
    {
        var data = JsonNode.Parse(File.ReadAllText("stubs/BuildData.json"));
        change?.Invoke(data);
        // Written into the work folder, not over the sample, so that a change cannot reach the
        // shared stubs/ through the link.
        File.WriteAllText("BuildData.json", data.ToJsonString());
        var printed = new StringWriter();
        Console.SetOut(printed);
        // The build runs in this process. A failing action surfaces here as the exception
        // Backend.Run throws, prefixed with the action's name.
        Program.Main(new[] { "BuildData.json" });
        return printed.ToString();
    }

    [Fact]
    public void BuildsSignedMonoBundle()
    {
        Build();
        var plist = (NSDictionary)PropertyListParser.Parse($"{Contents}/Info.plist");
        Assert.Equal("Game", plist["CFBundleExecutable"].ToString());
        Assert.Equal("Game", plist["CFBundleName"].ToString());
        Assert.Equal("com.example.game", plist["CFBundleIdentifier"].ToString());
        Assert.Equal("1.2", plist["CFBundleShortVersionString"].ToString());
        Assert.Equal("abc123", plist["UnityBuildNumber"].ToString());
        foreach (var file in new[] { "MacOS/Game", "Frameworks/UnityPlayer.dylib", "Frameworks/libMonoPosixHelper.dylib", "Frameworks/libmonobdwgc-2.0.dylib",
            "MonoBleedingEdge/etc/mono/config", "Resources/MainMenu.nib/keyedobjects.nib", "Resources/DefaultPreferences.plist", "Resources/PlayerIcon.icns",
            "Resources/unity default resources", "Resources/Data/Managed/Assembly-CSharp.dll" })
            Assert.True(File.Exists($"{Contents}/{file}"), file);
        // BundleSigner writes each file's hash and its path relative to the bundle, so the
        // executable's path appearing here shows that it was sealed.
        Assert.Contains("MacOS/Game", File.ReadAllText($"{Contents}/_CodeSignature/CodeResources"));
    }

    [Fact]
    public void InstallIntoBuildsFolderAndNoIconLeaveThoseFilesOut()
    {
        Directory.CreateDirectory("Staged");
        // NPath.Copy makes each destination's parent folders, so only these three files make up
        // the smaller staging area.
        foreach (var file in new[] { "DefaultPreferences.plist", "Data/globalgamemanagers", "Data/Managed/Assembly-CSharp.dll" })
            new NiceIO.NPath($"stubs/StagingArea/{file}").Copy($"Staged/{file}");
        Build(data => { data["PlayerBuildConfig"]["InstallIntoBuildsFolder"] = true; data["PlayerBuildConfig"]["StagingArea"] = "Staged"; });
        Assert.True(File.Exists($"{Contents}/Resources/Data/globalgamemanagers"));
        Assert.False(File.Exists($"{Contents}/Resources/PlayerIcon.icns"));
        Assert.False(Directory.Exists($"{Contents}/Frameworks"));
        Assert.False(Directory.Exists($"{Contents}/MonoBleedingEdge"));
    }

    [Fact]
    public void CopiesAndSignsPluginsByKind()
    {
        // Puts a library where the test expects the Burst plugin folder to be. Once that folder
        // exists, SetupPlayerBuild passes each of its entries to SetupCopyPlugin, alongside the
        // data's plugins.
        Directory.CreateDirectory("Temp/StagingArea/Game.app/Contents/Plugins");
        File.Copy("stubs/Plugins/Native.dylib", "Temp/StagingArea/Game.app/Contents/Plugins/Burst.dylib");
        Build();
        Assert.True(File.Exists($"{Contents}/PlugIns/Native.dylib"));
        Assert.True(File.Exists($"{Contents}/PlugIns/Burst.dylib"));
        Assert.True(File.Exists($"{Contents}/PlugIns/Folder.bundle/Contents/_CodeSignature/CodeResources"));
        Assert.False(File.Exists($"{Contents}/PlugIns/Other.a"));
    }

    [Fact]
    public void ReportsUsedFeatureOnlyWhileItsDescriptionIsEmpty()
    {
        // With the sample data, the camera message is printed and the microphone one is not.
        // Setting a camera usage description below removes the message and puts the text into
        // Info.plist.
        var printed = Build();
        Assert.Contains("WebCamTexture class is used", printed);
        Assert.DoesNotContain("Microphone", printed);

        printed = Build(data => data["MacPlayerBuildConfig"]["CameraUsageDescription"] = "Shows you");
        Assert.DoesNotContain("WebCamTexture", printed);
        Assert.Equal("Shows you", ((NSDictionary)PropertyListParser.Parse($"{Contents}/Info.plist"))["NSCameraUsageDescription"].ToString());
    }

    [Fact]
    public void FailsWithSignersMessageOnPluginThatIsNotMachO()
    {
        // The first four bytes of this file match none of the Mach-O magic numbers SignDylib
        // checks, so signing returns an error.
        File.WriteAllText("Fake.dylib", "not a library");
        var error = Assert.ThrowsAny<Exception>(() => Build(data =>
            data["PluginsData"]["Plugins"] = new JsonArray(new JsonObject { ["AssetPath"] = "Fake.dylib", ["DestinationPath"] = "Fake.dylib" })));
        // The signing command reports the signer's message on its error stream. Shell.Execute
        // throws with that text, and Backend.Run prefixes it with the action's name.
        Assert.Contains("MacOSCodeSignDylibCopy failed", error.Message);
        Assert.Contains("is not a Mach-O file", error.Message);
    }

    [Fact]
    public void BuildsUniversalIl2CppBundleWithSymbols()
    {
        Build(data => { data["PlayerBuildConfig"]["UseIl2Cpp"] = true; data["PlayerBuildConfig"]["Architecture"] = "x86_64 arm64"; });
        var library = File.ReadAllBytes($"{Contents}/Frameworks/GameAssembly.dylib");
        // 0xcafebabe marks a universal binary, and its next big-endian word counts the
        // architectures: 2 here, for x86_64 and arm64.
        Assert.Equal(0xcafebabe, BinaryPrimitives.ReadUInt32BigEndian(library));
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32BigEndian(library.AsSpan(4)));
        Assert.True(File.Exists($"{Contents}/Resources/Data/il2cpp_data/Metadata/global-metadata.dat"));
        Assert.True(File.Exists($"{Contents}/MacOS/Game"));
        Assert.True(File.Exists($"{Contents}/_CodeSignature/CodeResources"));
        Assert.False(File.Exists($"{Contents}/Frameworks/libmonobdwgc-2.0.dylib"));
        Assert.False(Directory.Exists($"{Contents}/MonoBleedingEdge"));
        // CreateSymbolFiles is left unchanged here. PlayerBackupDir builds the folder name from
        // DestinationPath: with Build/Game.app, the parent Build plus Game gives
        // Build/Game_BackUpThisFolder_ButDontShipItWithYourGame.
        Assert.True(Directory.Exists("Build/Game_BackUpThisFolder_ButDontShipItWithYourGame/GameAssembly.dSYM/Contents/Resources/DWARF"));
    }

    [Fact]
    public void BuildsOneArchitectureWithoutLipoOrSymbols()
    {
        Build(data => { data["PlayerBuildConfig"]["UseIl2Cpp"] = true; data["PlayerBuildConfig"]["Architecture"] = "arm64"; data["Il2CppConfig"]["CreateSymbolFiles"] = false; });
        // The thin 64-bit magic shows the library was not merged. Lipo's output would sit under
        // Temp/Lipo, whose folder Backend.Run creates before running the action, so that folder's
        // absence shows no lipo action was registered.
        Assert.Equal(0xcffaedfe, BinaryPrimitives.ReadUInt32BigEndian(File.ReadAllBytes($"{Contents}/Frameworks/GameAssembly.dylib")));
        Assert.False(Directory.Exists("Temp/Lipo"));
        Assert.False(Directory.Exists("Build/Game_BackUpThisFolder_ButDontShipItWithYourGame"));
    }

    [Fact]
    public void GeneratesXcodeProject()
    {
        // With GenerateIdeProject set, SetupPlayerBuild skips SetupIl2Cpp even though UseIl2Cpp is
        // true. DestinationPath has no extension here, and the project is written under it.
        Build(data => { data["PlayerBuildConfig"]["GenerateIdeProject"] = true; data["PlayerBuildConfig"]["UseIl2Cpp"] = true; data["PlayerBuildConfig"]["DestinationPath"] = "Out/Game"; });
        var pbxproj = "Out/Game/Game.xcodeproj/project.pbxproj";
        Assert.IsType<NSDictionary>(PropertyListParser.Parse(pbxproj));
        var text = File.ReadAllText(pbxproj);
        // Keys and values are matched in their quoted form. The last entry is an include path from
        // SetupIl2CppIdeCommandLine, which the project receives through AddBuildProperty.
        foreach (var expected in new[] { "\"PRODUCT_NAME\" = \"Game\"", "\"PRODUCT_BUNDLE_IDENTIFIER\" = \"com.example.game\"", "\"ARCHS\" = \"x86_64\"",
            "Game/PlugIns/Native.dylib", "Il2CppOutputProject/Source/il2cppOutput/GameAssembly.cpp", "\"Il2CppOutputProject/IL2CPP/libil2cpp\"" })
            Assert.Contains(expected, text);
        foreach (var file in new[] { "Game.xcodeproj/project.xcworkspace/contents.xcworkspacedata", "Game/main.mm", "Game/Frameworks/UnityPlayer.dylib",
            "Game/PlugIns/Native.dylib", "Game/Managed/Assembly-CSharp.dll", "Game/Resources/Data/il2cpp_data/Metadata/global-metadata.dat",
            "Il2CppOutputProject/Source/il2cppOutput/GameAssembly.cpp", "Il2CppOutputProject/IL2CPP/il2cpp_root", "Il2CppOutputProject/IL2CPP/libil2cpp/il2cpp-api.h" })
            Assert.True(File.Exists($"Out/Game/{file}"), file);
        Assert.Contains("CFBundleExecutable", File.ReadAllText("Out/Game/Game/Info.plist"));
        // These check that generating the project leaves the app unbuilt and unsigned.
        Assert.False(Directory.Exists("Out/Game/Game/_CodeSignature"));
        Assert.False(Directory.Exists("Out/Game/Game/MacOS"));
    }
}
