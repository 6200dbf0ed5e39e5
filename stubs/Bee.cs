// Stand-in for the Bee build engine: a build graph whose actions run in the order they are registered.
using System.Diagnostics;
using Bee.Core;
using Bee.Tools;
using NiceIO;

namespace Bee.Core
{
    /// <summary>
    /// The build graph. Every action runs on each build (there is no up-to-date check), after the
    /// parent folders of its outputs are made; a failing action stops the build, named.
    /// </summary>
    public class Backend
    {
        private readonly List<(string Name, NPath[] Outputs, Action Run)> m_Actions = new();

        public static Backend Current { get; internal set; }

        public IEnumerable<NPath> AllOutputFiles => m_Actions.SelectMany(a => a.Outputs);

        // Nothing is scanned, since every action runs each time.
        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string[] extensions) { }

        public void AddWriteTextAction(NPath path, string text, string actionName = "WriteText") =>
            AddAction(actionName, new[] { path }, () => File.WriteAllText(path.ToString(), text));

        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executable, string[] arguments, NPath[] outputs = null) =>
            AddAction(actionName, targetFiles.Concat(outputs ?? Array.Empty<NPath>()).ToArray(), () => Shell.Execute(executable, arguments));

        internal void AddAction(string name, NPath[] outputs, Action run) => m_Actions.Add((name, outputs, run));

        internal void Run()
        {
            foreach (var (name, outputs, run) in m_Actions)
            {
                foreach (var output in outputs)
                    output.CreateParentDirectory();
                try
                {
                    run();
                }
                catch (Exception e)
                {
                    throw new Exception($"{name} failed: {e.Message}", e);
                }
            }
        }
    }

    /// <summary>Copies a file, or a folder as it stands when the action runs.</summary>
    public class CopyTool
    {
        public static CopyTool Instance() => new();

        public NPath Setup(NPath to, NPath from)
        {
            Backend.Current.AddAction($"Copy {to}", new[] { to }, () =>
            {
                if (!from.DirectoryExists())
                    from.Copy(to);
                else foreach (var file in from.Files(true))
                    file.Copy($"{to}/{file.RelativeTo(from)}");
            });
            return to;
        }
    }
}

namespace Bee.Tools
{
    /// <summary>Runs a command line tool.</summary>
    public static class Shell
    {
        // Fails with what the tool wrote to its error stream.
        public static void Execute(string executable, string[] arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(executable, string.Join(" ", arguments)) { RedirectStandardError = true });
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception(error);
        }
    }
}

namespace Bee.NativeProgramSupport
{
    /// <summary>A native library built for one architecture.</summary>
    public record BuiltNativeProgram(NPath Path);

    /// <summary>The tool chain a native program is built with.</summary>
    public record ToolChain(object Sdk);
}

namespace Bee.Toolchain.Xcode
{
    /// <summary>The Xcode SDK; its command-line tools are found on PATH.</summary>
    public class XcodeSdk { }

    /// <summary>Merges per-architecture binaries into one universal binary.</summary>
    public static class Lipo
    {
        public static NPath Setup(XcodeSdk sdk, NPath[] inputs)
        {
            NPath output = $"Temp/Lipo/{inputs[0].FileName}";
            Backend.Current.AddAction("Lipo", new[] { output }, inputs, "lipo",
                new[] { "-create" }.Concat(inputs.Select(i => i.InQuotes())).Concat(new[] { "-output", output.InQuotes() }).ToArray());
            return output;
        }
    }
}
