// Stand-in for the Bee build system's platforms and architectures (Bee.Core), not rebuilt. Platforms are equal
// when they are of the same kind; each architecture has one instance.
namespace Bee.Core
{
    public abstract record Platform
    {
        public abstract string Name { get; }

        public static Platform Mac { get; } = new MacOSXPlatform();

        public static Platform Windows { get; } = new WindowsPlatform();
    }

    public record MacOSXPlatform : Platform
    {
        public override string Name => "MacOSX";
    }

    public record WindowsPlatform : Platform
    {
        public override string Name => "Windows";
    }

    public record UniversalWindowsPlatform : Platform
    {
        public override string Name => "UniversalWindows";
    }

    public record WindowsGamesPlatform : Platform
    {
        public override string Name => "WindowsGames";
    }

    public abstract class Architecture
    {
        public static Architecture x64 { get; } = new x64Architecture();
        public static Architecture x86 { get; } = new x86Architecture();
        public static Architecture Armv7 { get; } = new ARMv7Architecture();
        public static Architecture Arm64 { get; } = new Arm64Architecture();

        public abstract string Name { get; }

        public string DisplayName => Name;

        public bool IsArm64 => this is Arm64Architecture;

        public bool IsX64 => this is x64Architecture;

        public bool IsX86 => this is x86Architecture;

        public bool IsArmv7 => this is ARMv7Architecture;

        public override string ToString() => Name;
    }

    public class x64Architecture : Architecture
    {
        public override string Name => "x64";
    }

    public class x86Architecture : Architecture
    {
        public override string Name => "x86";
    }

    public class ARMv7Architecture : Architecture
    {
        public override string Name => "armv7";
    }

    public class Arm64Architecture : Architecture
    {
        public override string Name => "arm64";
    }

    public static class EmscriptenArchitecture
    {
        public static Architecture Wasm { get; } = new WasmArchitecture();
    }

    public class WasmArchitecture : Architecture
    {
        public override string Name => "wasm";
    }
}
