// Stand-in for the Bee build system's built native programs and deployables (Bee.NativeProgramSupport), not
// rebuilt: what setting a native program up gives back (the paths its link action writes) and the files that go
// beside it when it is deployed.
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public interface IDeployable
    {
        // each file with where it goes, relative to the folder it is deployed into
        IEnumerable<(NPath File, NPath Destination)> FilesToDeploy { get; }
    }

    public class DeployableFile : IDeployable
    {
        readonly NPath _path;
        readonly NPath _relativeDeployPath;

        public DeployableFile(NPath path, NPath relativeDeployPath = null)
        {
            _path = path;
            _relativeDeployPath = relativeDeployPath ?? _path.FileName;
        }

        public IEnumerable<(NPath File, NPath Destination)> FilesToDeploy => new[] { (_path, _relativeDeployPath) };
    }

    // deployables deployed together
    public class DeployablesCollection<T> : IDeployable, IEnumerable<T> where T : IDeployable
    {
        readonly List<T> _items = new List<T>();

        public void Add(T item) => _items.Add(item);

        public IEnumerable<(NPath File, NPath Destination)> FilesToDeploy => _items.Where(i => i != null).SelectMany(i => i.FilesToDeploy);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public record LibraryDependencies
    {
        // the dynamic libraries that have to be deployed beside the program
        public FreezableList<PrecompiledLibrary> Deployables { get; set; } = new FreezableList<PrecompiledLibrary>();
    }

    public record BuiltNativeProgram : IDeployable
    {
        public BuiltNativeProgram(NPath path) => MainBinary = path;

        public NPath MainBinary { get; init; }

        public NPath Path => MainBinary;

        public NPath[] Paths => new[] { Path };

        public IDeployable Symbols { get; set; }

        public LibraryDependencies LibraryDependencies { get; set; } = new LibraryDependencies();

        internal IDeployable[] Deployables { get; init; } = Array.Empty<IDeployable>();

        internal PrecompiledLibrary[] StaticLinkDependencies { get; init; } = Array.Empty<PrecompiledLibrary>();

        public BuiltNativeProgram WithDeployables(IDeployable[] deployables) => this with { Deployables = Deployables.Concat(deployables).ToArray() };

        public virtual IEnumerable<(NPath File, NPath Destination)> FilesToDeploy =>
            Deployables.Concat(LibraryDependencies.Deployables).Prepend(Symbols).Where(d => d != null)
                .SelectMany(d => d.FilesToDeploy)
                .Prepend((Path, (NPath)Path.FileName));
    }

    public record Executable : BuiltNativeProgram
    {
        public Executable(NPath path) : base(path)
        {
        }
    }

    public abstract record PrecompiledLibrary : BuiltNativeProgram, ILibrary
    {
        protected PrecompiledLibrary(NPath path) : base(path)
        {
        }

        public string Name => Path.FileName;
    }

    public record StaticLibrary : PrecompiledLibrary
    {
        public StaticLibrary(NPath path) : base(path)
        {
        }
    }

    public record DynamicLibrary : PrecompiledLibrary
    {
        public DynamicLibrary(NPath path) : base(path)
        {
        }
    }

    // a library of the system, linked by name
    public record SystemLibrary : PrecompiledLibrary
    {
        public SystemLibrary(string name) : base(name)
        {
        }
    }
}
