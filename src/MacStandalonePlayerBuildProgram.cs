/*
 * Sets up a macOS standalone player build: either an app bundle under DestinationPath/Contents or,
 * when an IDE project is requested, an Xcode project folder. It registers the copy, write,
 * dsymutil, strip, lipo and code-sign actions with the build backend. SetupPlayerBuild chains the
 * base setup with the preferences, icon, Info.plist, variation and Xcode project steps. It forces
 * them with ToArray before SetupSignedBundle runs, because several steps are lazy iterators that
 * register actions only when enumerated, and signing reads every output registered so far. All
 * bundle locations derive from ContentsPath, so GenerateIdeProject redirects resources, data,
 * frameworks and plugins together.
 */
using Unity.IL2CPP.Bee.BuildLogic.MacOSX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;
using NiceIO;
using PlayerBuildProgramLibrary;
using UnityEditor.iOS.Xcode;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Api;

public class MacStandalonePlayerBuildProgram : PlayerBuildProgramBase
{
    public MacStandalonePlayerBuildProgram(string[] args) : base(args)
    {
        // Makes the backend judge whether .plist files changed by hashing their contents rather
        // than by modification time.
        m_Context.Backend.AddExtensionToBeScannedByHashInsteadOfTimeStamp(new[] { ".plist" });
    }

    /// <summary>
    /// In IDE mode, bundle content goes into the product-named folder beside the .xcodeproj instead
    /// of DestinationPath/Contents.
    /// </summary>
    private NPath ContentsPath => PlayerBuildConfig.GenerateIdeProject ? IDEUnityProjectPath : $"{DestinationPath}/Contents";

    private NPath PlayerResourcesDir => $"{ContentsPath}/Resources";

    private NPath PlayerSourceDir => PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer";

    /// <summary>
    /// A destination that already ends in .xcodeproj is used as is; otherwise a project named after
    /// the destination is nested inside it, e.g. "Out/Game" gives "Out/Game/Game.xcodeproj".
    /// </summary>
    private NPath XcodeProjectPath => DestinationPath.Extension == "xcodeproj" ? DestinationPath : $"{DestinationPath}/{DestinationPath.FileName}.xcodeproj";

    /// <summary>
    /// Reading this outside IDE mode throws, so ContentsPath only reaches it when
    /// GenerateIdeProject is true; the root is the folder holding the .xcodeproj.
    /// </summary>
    private NPath IDEProjectRootDirectory
    {
        get
        {
            if (!PlayerBuildConfig.GenerateIdeProject)
                throw new InvalidOperationException("Not generating an IDE project");
            return XcodeProjectPath.Parent;
        }
    }

    private NPath IDEUnityProjectPath => $"{IDEProjectRootDirectory}/{PlayerBuildConfig.ProductName}";

    protected override NPath PlayerDataDir => $"{ContentsPath}/Resources/Data";

    protected override NPath PlayerLibDir => $"{ContentsPath}/Frameworks";

    protected override NPath PlayerPluginsDir => $"{ContentsPath}/PlugIns";

    protected override NPath GeneratedCodeLibraryExtension => ".dylib";

    protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new MacOSXBuildLogic(data);

    protected override string PlatformName => "MacOSX";
    /// <summary>
    /// Built from the staging area and DestinationPath's file name, independent of ContentsPath and
    /// IDE mode.
    /// </summary>
    protected override NPath BurstPluginPath => "Temp/StagingArea/" + DestinationPath.FileName + "/Contents/Plugins";

    /// <summary>
    /// Appends the three macOS signing tools to the base set of embedded command-line actions.
    /// </summary>
    protected override IEnumerable<EmbeddedCSharpCommandLineAction> CommandLineTools => base.CommandLineTools.Concat(new EmbeddedCSharpCommandLineAction[]
    {
        new MacOSCodeSignBundleCopy(),
        new MacOSCodeSignDylibCopy(),
        new MacOSCodeSignBundleInPlace()
    });

    public override IEnumerable<NPath> SetupPlayerBuild()
    {
        var outputs = base.SetupPlayerBuild()
            .Concat(SetupDefaultPreferences())
            .Concat(SetupIcon())
            .Concat(SetupInfoPlist())
            .Concat(SetupVariation())
            .Concat(SetupXcodeProject())
        .ToArray();
        return outputs.Concat(SetupSignedBundle());
    }

    /// <summary>
    /// Does nothing for IDE projects. Otherwise it signs the bundle in place, passing the
    /// variation's UnityPlayer executable and every output registered so far inside
    /// DestinationPath.
    /// </summary>
    IEnumerable<NPath> SetupSignedBundle()
    {
        if (PlayerBuildConfig.GenerateIdeProject)
            return Array.Empty<NPath>();

        string variationPath = m_Context.InputData.Get<MacPlayerBuildConfig>().VariationFolder;
        var bundleFiles = m_Context.Backend.AllOutputFiles.Where(p => p.IsChildOf(DestinationPath));
        return new MacOSCodeSignBundleInPlace().Setup(
            DestinationPath,
            variationPath + "/MacOS/UnityPlayer",
            bundleFiles.ToArray(),
            PlayerBuildConfig.ProductName);
    }

    /// <summary>
    /// Single-file plugins (a .dylib, or a .bundle that is a file rather than a directory) use the
    /// dylib signing copy. Directory bundles and .framework folders use the bundle signing copy.
    /// Any other extension is not copied and yields no outputs.
    /// </summary>
    protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest)
    {
        if (pluginPath.HasExtension("dylib") || (pluginPath.HasExtension("bundle") && !pluginPath.DirectoryExists()))
            return new[] { new MacOSCodeSignDylibCopy().Setup(pluginPath, pluginDest) };
        else if (pluginPath.HasExtension("framework") || pluginPath.HasExtension("bundle"))
            return new MacOSCodeSignBundleCopy().Setup(pluginPath, pluginDest);
        else
            return Array.Empty<NPath>();
    }

    IEnumerable<NPath> SetupDefaultPreferences()
    {
        // Unconditional, but as an iterator its copy action is registered only when
        // SetupPlayerBuild enumerates it.
        yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, PlayerBuildConfig.StagingArea + "/DefaultPreferences.plist");
    }

    IEnumerable<NPath> SetupIcon()
    {
        // The icon is optional: without PlayerIcon.icns in the staging area, nothing is copied or
        // returned.
        NPath iconFile = PlayerBuildConfig.StagingArea + "/PlayerIcon.icns";
        if (iconFile.FileExists())
            yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, iconFile);
    }

    /// <summary>
    /// Each entry is "type name,message" and is yielded only when the matching usage description is
    /// empty.
    /// </summary>
    protected override IEnumerable<string> FeaturesToCheck
    {
        get
        {
            var macConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();
            if (string.IsNullOrEmpty(macConfig.CameraUsageDescription))
                yield return "UnityEngine.WebCamTexture,WebCamTexture class is used but Camera Usage Description is empty in Player Settings.";
            if (string.IsNullOrEmpty(macConfig.MicrophoneUsageDescription))
                yield return "UnityEngine.Microphone,Microphone class is used but Microphone Usage Description is empty in Player Settings.";
        }
    }

    /// <summary>
    /// Null or empty values leave the key out entirely rather than writing an empty string.
    /// </summary>
    internal static void AddStringValueIfNotEmpty(PlistElementDict dict, string name, string value)
    {
        if (!string.IsNullOrEmpty(value))
            dict.SetString(name, value);
    }

    /// <summary>
    /// Reads the Info.plist template from the player package, overwrites its bundle keys from the
    /// build config, and registers a write to ContentsPath/Info.plist. Being an iterator, none of
    /// this runs until enumerated.
    /// </summary>
    IEnumerable<NPath> SetupInfoPlist()
    {   
        var macConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();

        // Load template file
        NPath plistTemplate = PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer/MacPlayerEntryPoint/Info.plist";
        var plistText = plistTemplate.ReadAllText();

        var doc = new PlistDocument();
        doc.ReadFromString(plistText);

        // Fill in info from build config
        PlistElementDict rootDict = doc.root;
        rootDict.SetString("CFBundleGetInfoString", $"Unity Player version {macConfig.FullUnityVersion}. {macConfig.UnityCopyright}");
        rootDict.SetString("CFBundleExecutable", PlayerBuildConfig.ProductName);
        rootDict.SetString("CFBundleIdentifier", macConfig.BundleIdentifier);
        rootDict.SetString("LSApplicationCategoryType", macConfig.ApplicationCategoryType);
        rootDict.SetString("CFBundleShortVersionString", macConfig.BundleVersion);
        rootDict.SetString("CFBundleVersion", macConfig.BuildNumber);
        rootDict.SetString("CFBundleName", PlayerBuildConfig.ProductName);
        // The greedy group takes the text between the first "(" and the last ")", e.g. "X (abc)"
        // gives "abc"; a version with no parentheses gives an empty string.
        rootDict.SetString("UnityBuildNumber", Regex.Match(macConfig.FullUnityVersion, @"\((.+)\)").Groups[1].Value);
        // Usage descriptions are written only when set; FeaturesToCheck reports the empty ones.
        AddStringValueIfNotEmpty(rootDict, "NSCameraUsageDescription", macConfig.CameraUsageDescription);
        AddStringValueIfNotEmpty(rootDict, "NSMicrophoneUsageDescription", macConfig.MicrophoneUsageDescription);

        // Write file to final location
        NPath plistOutput = $"{ContentsPath}/Info.plist";
        Backend.Current.AddWriteTextAction(plistOutput, doc.WriteToString());

        yield return plistOutput;
    }

    /// <summary>
    /// Returns no outputs when installing into the builds folder. Otherwise it copies default
    /// resources, the signed UnityPlayer.dylib and MainMenu.nib from the variation folder or player
    /// package. For Mono builds it also copies the Mono libraries and the MonoBleedingEdge etc
    /// files.
    /// </summary>
    private List<NPath> SetupVariation()
    {
        if (PlayerBuildConfig.InstallIntoBuildsFolder)
            return new List<NPath>();

        string variationPath = m_Context.InputData.Get<MacPlayerBuildConfig>().VariationFolder;
        // CopyTool.Setup takes the destination first and the source second, the reverse of
        // MacOSCodeSignDylibCopy.Setup.
        var toReturn = new[]
        {
            CopyTool.Instance().Setup($"{PlayerResourcesDir}/unity default resources", variationPath + "/Resources/unity default resources"),
            new MacOSCodeSignDylibCopy().Setup(variationPath + "/Frameworks/UnityPlayer.dylib", $"{PlayerLibDir}/UnityPlayer.dylib"),
        }.ToList();
        // These Mono files are copied only when IL2CPP is off.
        if (!PlayerBuildConfig.UseIl2Cpp)
        {
            toReturn.AddRange(new[]
            {
                CopyTool.Instance().Setup($"{PlayerLibDir}/libMonoPosixHelper.dylib", variationPath + "/Frameworks/libMonoPosixHelper.dylib"),
                CopyTool.Instance().Setup($"{PlayerLibDir}/libmonobdwgc-2.0.dylib", variationPath + "/Frameworks/libmonobdwgc-2.0.dylib"),
            });
            toReturn.AddRange(
                FilesHelper.SetupCopyOfExistingFilesInDirectory(
                    $"{ContentsPath}/MonoBleedingEdge/etc",
                    PlayerBuildConfig.PlayerPackage + "/MonoBleedingEdge/etc"));
        }
        toReturn.AddRange(
            FilesHelper.SetupCopyOfExistingFilesInDirectory(
                $"{PlayerResourcesDir}/MainMenu.nib",
                PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer/MacPlayerEntryPoint/Resources/MainMenu.nib"));
        return toReturn;
    }

    /// <summary>
    /// With symbol files enabled, dsymutil writes a .dSYM beside the unstripped binary, and strip
    /// writes a stripped copy to "&lt;input&gt;.unsigned". The .dSYM is copied into the backup dir,
    /// and the stripped copy is what gets signed to the destination. For example,
    /// "B/GameAssembly.dylib" gives "B/GameAssembly.dSYM" and "B/GameAssembly.dylib.unsigned".
    /// Without symbol files, the unstripped input is signed directly.
    /// </summary>
    protected override IEnumerable<NPath> SetupIl2CppSymbolStrippingAndSigning(NPath unstrippedInput, NPath destinationExecutable)
    {
        var sourceBin = unstrippedInput;
        var results = new List<NPath>();
        if (Il2CppConfig.CreateSymbolFiles)
        {
            var dSymName = unstrippedInput.FileNameWithoutExtension + ".dSYM";
            NPath symbolDir = $"{unstrippedInput.Parent}/{dSymName}";
            sourceBin = $"{unstrippedInput}.unsigned";

            Backend.Current.AddAction("IL2CPP Symbol File", Array.Empty<NPath>(), new[]{unstrippedInput}, "dsymutil",
                new[]{"-o", symbolDir.InQuotes(SlashMode.Forward), unstrippedInput.InQuotes(SlashMode.Forward)}, outputs: new[]{ symbolDir });
            results.Add(symbolDir);

            // -x drops local symbols and -o writes to sourceBin, leaving the unstripped input
            // untouched for dsymutil.
            Backend.Current.AddAction("IL2CPP Symbol Stripping", new[]{sourceBin}, new[]{unstrippedInput}, "strip",
                new[]{"-x", "-o", sourceBin.InQuotes(SlashMode.Forward), unstrippedInput.InQuotes(SlashMode.Forward)});

            results.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/{dSymName}", symbolDir));
        }
        results.Add(new MacOSCodeSignDylibCopy().Setup(sourceBin, destinationExecutable));
        return results;
    }

    /// <summary>
    /// A single architecture uses the base handling. Several are combined by lipo with the
    /// toolchain's Xcode SDK into one universal binary, which is then copied into the deploy
    /// directory under lipo's output file name.
    /// </summary>
    protected override NPath SetupIl2CppMergeArchitectures(List<BuiltNativeProgram> builtNativePrograms, NPath deployDirectory, ToolChain toolChain)
    {
        if (builtNativePrograms.Count == 1)
            return base.SetupIl2CppMergeArchitectures(builtNativePrograms, deployDirectory, toolChain);

        var sdk = toolChain.Sdk as XcodeSdk;
        var lipo = Lipo.Setup(sdk, builtNativePrograms.Select(p => p.Path).ToArray());
        return CopyTool.Instance().Setup($"{deployDirectory}/{lipo.FileName}", lipo);
    }

    /// <summary>
    /// Runs only for IDE projects. It copies the template project and entry-point sources, then,
    /// for IL2CPP, the generated C++ and runtime sources, linker output and il2cpp_data. Finally it
    /// writes a project.pbxproj generated from the package template that lists plugins and IL2CPP
    /// files.
    /// </summary>
    IEnumerable<NPath> SetupXcodeProject()
    {
        if (!PlayerBuildConfig.GenerateIdeProject)
            return Array.Empty<NPath>();

        var results = new List<NPath>();

        // project.pbxproj is left out because it is written at the end of this method.
        results.AddRange(
            FilesHelper.SetupCopyOfExistingFilesInDirectory(
                XcodeProjectPath,
                $"{PlayerSourceDir}/MacPlayer.xcodeproj",
                path => path.FileName != "project.pbxproj"));

        // Info.plist is left out because SetupInfoPlist writes it to ContentsPath, which in IDE
        // mode is this same folder.
        results.AddRange(
            FilesHelper.SetupCopyOfExistingFilesInDirectory(
                IDEUnityProjectPath,
                $"{PlayerSourceDir}/MacPlayerEntryPoint",
                path => path.FileName != "Info.plist"));

        // Holds project-relative paths for the pbxproj. For Mono builds it stays empty and
        // includePaths stays null, so additionalIncludes is null.
        var copiedIl2cppSourceFiles = new List<NPath>();

        List<string> includePaths = null;

        if (PlayerBuildConfig.UseIl2Cpp)
        {
            var generatedCppFilesInIl2cppOutput = SetupIl2CppIdeCommandLine(out includePaths).ToArray();
            // Copy generated il2cpp output from build folder to the xcode project

            NPath MapPathToProject(NPath p) => $"Il2CppOutputProject/Source/il2cppOutput/{p.RelativeTo($"{Il2CppOutput}/cpp")}";
            // Only these extensions are listed for the project, searched recursively; the runtime
            // folders themselves are copied in full further down.
            var copyExtensionsCpp = new[] { "c", "cpp", "h", "m", "mm" };

            // Files under Il2CppOutput/cpp keep their relative layout, e.g.
            // "<Il2CppOutput>/cpp/a/b.cpp" becomes
            // "Il2CppOutputProject/Source/il2cppOutput/a/b.cpp". The same path is recorded for the
            // pbxproj and used as the copy destination under the project root.
            copiedIl2cppSourceFiles.AddRange(generatedCppFilesInIl2cppOutput.Select(p => MapPathToProject(p)));

            results.AddRange(generatedCppFilesInIl2cppOutput
                .Select(p =>
                    CopyTool.Instance().Setup($"{IDEProjectRootDirectory}/{MapPathToProject(p)}", p)
                ));

            // Copy il2cpp runtime files. These are needed mostly if someone edits the cpp output after the build is completed,
            // or if they want to look up types and contribute.
            foreach (var il2cppRuntime in new[] { "build", "external", "libil2cpp" })
                copiedIl2cppSourceFiles.AddRange(
                    (EditorConfig.Il2CppDir + "/" + il2cppRuntime).ToNPath()
                        .Files(copyExtensionsCpp, true)
                        .Select(p => $"Il2CppOutputProject/IL2CPP/{p.RelativeTo(EditorConfig.Il2CppDir)}")
                        .ToNPaths());

            // The linker output folder is copied into the product folder's Managed directory.
            results.AddRange(
                FilesHelper.SetupCopyOfGeneratedFilesInDirectory(
                    $"{IDEUnityProjectPath}/Managed",
                    $"{LinkerOutput}"));

            string il2CppProjectPath = $"{IDEProjectRootDirectory}/Il2CppOutputProject";
            // Copies every existing file in each runtime folder, not only the listed extensions,
            // into Il2CppOutputProject/IL2CPP.
            foreach (var il2cppRuntime in new[] { "build", "external", "libil2cpp" })
                results.AddRange(
                    FilesHelper.SetupCopyOfExistingFilesInDirectory(
                        $"{il2CppProjectPath}/IL2CPP/{il2cppRuntime}",
                        $"{EditorConfig.Il2CppDir}/{il2cppRuntime}"));

            {
                // il2cpp_root is a single file, so the directory copies above leave it out.
                NPath il2cppRoot = $"{il2CppProjectPath}/IL2CPP/il2cpp_root";
                results.Add(CopyTool.Instance().Setup(il2cppRoot,
                    $"{EditorConfig.Il2CppDir}/{il2cppRoot.FileName}"));
            }

            // Copy the il2cpp_data folder that is created by IL2CPP
            results.AddRange(
                FilesHelper.SetupCopyOfGeneratedFilesInDirectory(
                    $"{PlayerDataDir}/il2cpp_data",
                    $"{Il2CppOutput}/data"));
        }
        // The project is generated from the package template, not from the copy in the
        // destination, and is written into XcodeProjectPath.
        NPath pbxprojPath = $"{PlayerSourceDir}/MacPlayer.xcodeproj/project.pbxproj";
        var plugins = m_Context.InputData.Get<PlayerBuildProgramLibrary.Data.PluginsData>().Plugins;
        var pbxProject = MacStandalonePlayerXcodeProject.PBXProjectFrom(
            pbxprojPath: pbxprojPath,
            appName: PlayerBuildConfig.ProductName,
            bundleId: PlayerBuildConfig.ApplicationIdentifier,
            arch: PlayerBuildConfig.Architecture,
            plugins: plugins,
            il2cppIsEnabled: PlayerBuildConfig.UseIl2Cpp,
            cppOutputs: copiedIl2cppSourceFiles,
            additionalIncludes: includePaths?.ToArray());

        NPath pbxprojOutputPath = $"{XcodeProjectPath}/project.pbxproj";
        // The generated text is written by a backend action and returned as an output.
        Backend.Current.AddWriteTextAction(pbxprojOutputPath, pbxProject.WriteToString(),
            "Update Xcode Project");

        results.Add(pbxprojOutputPath);
        return results;
    }
}
