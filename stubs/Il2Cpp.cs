// Stand-in for the IL2CPP build logic: hands the build the tool chain of its platform.
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Api
{
    /// <summary>What the build logic is told of the machine it builds on.</summary>
    public class EnvironmentData { }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    /// <summary>The build logic of a platform: the tool chain that builds IL2CPP's output.</summary>
    public class PlatformBuildLogic
    {
        public PlatformBuildLogic(ToolChain toolChain) => ToolChain = toolChain;

        public ToolChain ToolChain { get; }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.MacOSX
{
    /// <summary>The macOS build logic, on the Xcode tool chain.</summary>
    public class MacOSXBuildLogic : PlatformBuildLogic
    {
        public MacOSXBuildLogic(EnvironmentData data) : base(new ToolChain(new XcodeSdk())) { }
    }
}
