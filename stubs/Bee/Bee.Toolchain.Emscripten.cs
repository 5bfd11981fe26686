// Stand-in for the Bee build system's Bee.Toolchain.Emscripten, not rebuilt: the executable format with its own
// extension (e.g. html).
using Bee.NativeProgramSupport;

namespace Bee.Toolchain.Emscripten
{
    public class EmscriptenExecutableFormat : ExecutableFormat
    {
        public EmscriptenExecutableFormat(ToolChain toolChain, string extension) : base(toolChain, extension)
        {
        }
    }
}
