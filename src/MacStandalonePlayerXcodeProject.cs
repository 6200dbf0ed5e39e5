/*
 * Loads a template project.pbxproj, sets the product name, bundle identifier and architectures on
 * its MacPlayer target, and adds each plugin to the target's copy phase for the bundle's PlugIns
 * folder. With IL2CPP on, it adds the generated files and the include paths they need.
 */
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using UnityEditor.iOS.Xcode;

/// <summary>
/// Makes a build's Xcode project from the player's template project.
/// </summary>
public static class MacStandalonePlayerXcodeProject
{
    /// <summary>
    /// Compared without the leading dot, as NPath.Extension strips it; any other file, such as a
    /// header, is added as a reference only.
    /// </summary>
    private static readonly string[] SourceExtensions = { "c", "cpp", "m", "mm" };

    public static PBXProject PBXProjectFrom(NPath pbxprojPath, string appName, string bundleId, string arch, IEnumerable<Plugin> plugins,
        bool il2cppIsEnabled, IEnumerable<NPath> cppOutputs, string[] additionalIncludes)
    {
        var project = new PBXProject();
        project.ReadFromString(pbxprojPath.ReadAllText());
        // Throws if the template has no native target named MacPlayer, because TargetGuidByName
        // takes the first match.
        var target = project.TargetGuidByName("MacPlayer");
        project.SetBuildProperty(target, "PRODUCT_NAME", appName);
        project.SetBuildProperty(target, "PRODUCT_BUNDLE_IDENTIFIER", bundleId);
        project.SetBuildProperty(target, "ARCHS", arch);

        // 13 is Xcode's number for the bundle's PlugIns folder.
        var copyPlugins = project.GetCopyFilesBuildPhaseByTarget(target, "13");
        foreach (var plugin in plugins)
            project.AddFileToBuildSection(copyPlugins, project.AddFile($"{appName}/PlugIns/{plugin.DestinationPath}"));

        if (il2cppIsEnabled)
        {
            var sources = project.GetSourcesBuildPhaseByTarget(target);
            foreach (var file in cppOutputs)
            {
                var fileGuid = project.AddFile(file.ToString());
                // Headers are only referenced; sources are also built by the target.
                if (SourceExtensions.Contains(file.Extension))
                    project.AddFileToBuildSection(sources, fileGuid);
            }
            // AddBuildProperty appends, so each include becomes one more list entry in every build
            // configuration.
            foreach (var include in additionalIncludes)
                project.AddBuildProperty(target, "HEADER_SEARCH_PATHS", include);
        }
        return project;
    }
}
