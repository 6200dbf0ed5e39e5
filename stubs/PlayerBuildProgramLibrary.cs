// Stand-in for the player build library: reads the editor's build data, sets up the parts of a player
// build that every platform shares, then runs the build graph or one of the program's commands.
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary.Data
{
    /// <summary>What the editor says of the player to build.</summary>
    public class PlayerBuildConfig
    {
        public string DestinationPath, StagingArea, PlayerPackage, ProductName, ApplicationIdentifier, Architecture;
        public bool UseIl2Cpp, GenerateIdeProject, InstallIntoBuildsFolder;
    }

    /// <summary>A native plugin: where it is, and its path under the player's plugin folder.</summary>
    public class Plugin
    {
        public string AssetPath, DestinationPath;
    }

    public class PluginsData
    {
        public Plugin[] Plugins = Array.Empty<Plugin>();
    }

    public class Il2CppConfig
    {
        public bool CreateSymbolFiles;
    }

    public class EditorConfig
    {
        public string Il2CppDir;
    }
}

namespace PlayerBuildProgramLibrary
{
    /// <summary>The build data file: one object per data class, under the class's name.</summary>
    public class InputData(string path)
    {
        private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };
        private readonly Lazy<JsonElement> m_Root = new(() => JsonDocument.Parse(File.ReadAllText(path)).RootElement);

        public T Get<T>() where T : new() => m_Root.Value.TryGetProperty(typeof(T).Name, out var data) ? data.Deserialize<T>(Options) : new T();
    }

    /// <summary>What a build program works with: its build graph and its build data.</summary>
    public record BuildContext(Backend Backend, InputData InputData);

    /// <summary>
    /// An action that runs this build program again as a command: MacStandalonePlayerBuildProgram ActionName args…
    /// </summary>
    public abstract class EmbeddedCSharpCommandLineAction
    {
        protected abstract int Run(string[] args);

        internal int Invoke(string[] args) => Run(args);

        protected void SetupActionInvocation(string[] args, NPath[] inputs, NPath[] outputs) =>
            Backend.Current.AddAction(GetType().Name, outputs, inputs, "dotnet", new[] { GetType().Assembly.Location.InQuotes(), GetType().Name }.Concat(args).ToArray());
    }

    /// <summary>Sets up copies of files and folders.</summary>
    public static class FilesHelper
    {
        public static bool SkipMetaFiles(NPath path) => !path.HasExtension("meta");

        public static NPath SetupCopyFileTo(NPath folder, NPath file) => CopyTool.Instance().Setup($"{folder}/{file.FileName}", file);

        public static NPath[] SetupCopyOfExistingFilesInDirectory(NPath to, NPath from, Func<NPath, bool> filter = null) =>
            from.Files(true).Where(filter ?? (_ => true)).Select(file => CopyTool.Instance().Setup($"{to}/{file.RelativeTo(from)}", file)).ToArray();

        // The folder is made by other actions, so it is copied whole when this action runs.
        public static NPath[] SetupCopyOfGeneratedFilesInDirectory(NPath to, NPath from) => new[] { CopyTool.Instance().Setup(to, from) };
    }

    /// <summary>
    /// A platform's player build program. Started with the build data file, it sets up the build and runs
    /// it; started with the name of one of its CommandLineTools, it runs that action with the other arguments.
    /// </summary>
    public abstract class PlayerBuildProgramBase : IDisposable
    {
        private readonly string[] m_Args;
        protected readonly BuildContext m_Context;

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Args = args;
            Backend.Current = new Backend();
            m_Context = new BuildContext(Backend.Current, new InputData(args[0]));
        }

        protected PlayerBuildConfig PlayerBuildConfig => m_Context.InputData.Get<PlayerBuildConfig>();
        protected Il2CppConfig Il2CppConfig => m_Context.InputData.Get<Il2CppConfig>();
        protected EditorConfig EditorConfig => m_Context.InputData.Get<EditorConfig>();
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath PlayerBackupDir => $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_BackUpThisFolder_ButDontShipItWithYourGame";
        protected NPath Il2CppOutput => $"{PlayerBuildConfig.StagingArea}/il2cppOutput";
        protected NPath LinkerOutput => $"{PlayerBuildConfig.StagingArea}/Data/Managed";

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string PlatformName { get; }
        protected abstract NPath BurstPluginPath { get; }
        protected abstract IEnumerable<string> FeaturesToCheck { get; }
        protected virtual IEnumerable<EmbeddedCSharpCommandLineAction> CommandLineTools => Array.Empty<EmbeddedCSharpCommandLineAction>();

        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest);
        protected abstract IEnumerable<NPath> SetupIl2CppSymbolStrippingAndSigning(NPath unstrippedInput, NPath destinationExecutable);

        // One architecture needs no merge: its library is only copied into the deploy folder.
        protected virtual NPath SetupIl2CppMergeArchitectures(List<BuiltNativeProgram> builtNativePrograms, NPath deployDirectory, ToolChain toolChain) =>
            CopyTool.Instance().Setup($"{deployDirectory}/{builtNativePrograms[0].Path.FileName}", builtNativePrograms[0].Path);

        // The IL2CPP output's C++ files, and the include paths they build with as the Xcode project lays them out.
        protected IEnumerable<NPath> SetupIl2CppIdeCommandLine(out List<string> includePaths)
        {
            includePaths = new List<string> { "Il2CppOutputProject/IL2CPP/libil2cpp", "Il2CppOutputProject/IL2CPP/external" };
            return $"{Il2CppOutput}/cpp".ToNPath().Files(true);
        }

        public void RunBuildProgram()
        {
            var action = CommandLineTools.FirstOrDefault(tool => tool.GetType().Name == m_Args[0]);
            if (action != null)
            {
                Environment.ExitCode = action.Invoke(m_Args[1..]);
                return;
            }
            SetupPlayerBuild().ToArray();
            m_Context.Backend.Run();
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var config = PlayerBuildConfig;
            var outputs = FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir, $"{config.StagingArea}/Data").ToList();
            foreach (var plugin in m_Context.InputData.Get<PluginsData>().Plugins)
                outputs.AddRange(SetupCopyPlugin(plugin.AssetPath, $"{PlayerPluginsDir}/{plugin.DestinationPath}"));
            if (BurstPluginPath.DirectoryExists())
                foreach (var entry in Directory.GetFileSystemEntries(BurstPluginPath.ToString()).ToNPaths())
                    outputs.AddRange(SetupCopyPlugin(entry, $"{PlayerPluginsDir}/{entry.FileName}"));
            ReportUsedFeatures($"{config.StagingArea}/Data/Managed");
            // In an Xcode project, Xcode builds IL2CPP's output itself.
            if (config.UseIl2Cpp && !config.GenerateIdeProject)
                outputs.AddRange(SetupIl2Cpp());
            return outputs;
        }

        // Each feature is "type,message": the message is printed when a managed assembly uses the type.
        private void ReportUsedFeatures(NPath managedDir)
        {
            var assemblies = managedDir.Files(new[] { "dll" }, false);
            foreach (var feature in FeaturesToCheck.Select(f => f.Split(',', 2)))
                if (assemblies.Any(assembly => UsesType(assembly, feature[0])))
                    Console.WriteLine(feature[1]);
        }

        private static bool UsesType(NPath assembly, string typeName)
        {
            using var pe = new PEReader(File.OpenRead(assembly.ToString()));
            var metadata = pe.GetMetadataReader();
            return metadata.TypeReferences.Select(metadata.GetTypeReference)
                .Any(type => $"{metadata.GetString(type.Namespace)}.{metadata.GetString(type.Name)}" == typeName);
        }

        private IEnumerable<NPath> SetupIl2Cpp()
        {
            var toolChain = MakePlatformBuildLogic(new EnvironmentData()).ToolChain;
            // The libraries staged per architecture stand in for IL2CPP's compile.
            var programs = PlayerBuildConfig.Architecture.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(arch => new BuiltNativeProgram($"{Il2CppOutput}/build/{arch}/GameAssembly.dylib")).ToList();
            var library = SetupIl2CppMergeArchitectures(programs, "Temp/Il2CppDeploy", toolChain);
            return SetupIl2CppSymbolStrippingAndSigning(library, $"{PlayerLibDir}/GameAssembly{GeneratedCodeLibraryExtension}")
                .Concat(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerDataDir}/il2cpp_data", $"{Il2CppOutput}/data"));
        }

        public void Dispose() { }
    }
}
