using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.NativeProgramSupport;

namespace NiceIO
{
    public class NPath : IEquatable<NPath>, ILibrary
    {
        readonly string _path;

        static NPath _currentDirectory;

        public NPath(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            _path = Normalize(path);
        }

        /// <summary>
        /// Converts backslashes to '/', drops empty and "." segments, and cancels ".." against the
        /// segment before it. For example, "a\./b/../c" becomes "a/c", "../../x" stays "../../x",
        /// "/../x" becomes "/x", and "a/.." becomes ".".
        /// </summary>
        static string Normalize(string path)
        {
            path = path.Replace('\\', '/');
            var isRooted = path.StartsWith("/");
            var parts = new List<string>();
            foreach (var part in path.Split('/'))
            {
                if (part == "" || part == ".")
                    continue;
                // A ".." is never cancelled against another "..", so leading ".." segments pile up
                // on relative paths. On rooted paths a ".." above the root is dropped.
                if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else if (part != ".." || !isRooted)
                    parts.Add(part);
            }

            var result = string.Join("/", parts);
            if (isRooted)
                return "/" + result;
            // A relative path that cancels out entirely reads as "." rather than as an empty
            // string.
            return result == "" ? "." : result;
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public static implicit operator string(NPath path) => path?.ToString();

        /// <summary>
        /// Without an override from SetCurrentDirectory, this reads the process directory again on
        /// every access.
        /// </summary>
        public static NPath CurrentDirectory => _currentDirectory ?? new NPath(Directory.GetCurrentDirectory());

        /// <summary>
        /// The new directory is resolved against the current one, so a relative argument nests.
        /// Disposing the result restores the previous override, which may be null (back to the
        /// process directory). Dispose nested scopes in reverse order.
        /// </summary>
        public static IDisposable SetCurrentDirectory(NPath directory)
        {
            var previous = _currentDirectory;
            _currentDirectory = directory.MakeAbsolute(CurrentDirectory);
            return new RestoreCurrentDirectory(() => _currentDirectory = previous);
        }

        class RestoreCurrentDirectory : IDisposable
        {
            readonly Action _restore;
            public RestoreCurrentDirectory(Action restore) => _restore = restore;
            public void Dispose() => _restore();
        }

        public bool IsRelative => !Path.IsPathRooted(_path);

        /// <summary>
        /// The root "/" has no file name.
        /// </summary>
        public string FileName => _path == "/" ? "" : _path.Substring(_path.LastIndexOf('/') + 1);

        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);

        public string Extension => Path.GetExtension(FileName).TrimStart('.');

        public NPath Parent
        {
            get
            {
                // A single-segment relative path has "." as its parent. "." itself and a
                // single-segment rooted path have none.
                var index = _path.LastIndexOf('/');
                if (index < 0)
                    return IsRelative && _path != "." ? new NPath(".") : null;
                return new NPath(index == 0 ? "/" : _path.Substring(0, index));
            }
        }

        /// <summary>
        /// A rooted element discards everything accumulated so far. For example, "a".Combine("b",
        /// "/c", "d") gives "/c/d".
        /// </summary>
        public NPath Combine(params string[] append)
        {
            var result = _path;
            foreach (var element in append)
                result = Path.IsPathRooted(element) ? element : result + "/" + element;
            return new NPath(result);
        }

        public NPath Combine(NPath append) => Combine(append.ToString());

        public NPath MakeAbsolute() => MakeAbsolute(CurrentDirectory);

        public NPath MakeAbsolute(NPath basePath) => IsRelative ? basePath.Combine(_path) : this;

        /// <summary>
        /// Both paths are first made absolute against CurrentDirectory.
        /// </summary>
        public NPath RelativeTo(NPath basePath) => new NPath(Path.GetRelativePath(basePath.OnDisk, OnDisk));

        /// <summary>
        /// Comparison ignores case, and a leading dot is optional on either side, so ".CPP" matches
        /// "cpp".
        /// </summary>
        public bool HasExtension(params string[] extensions) =>
            extensions.Any(e => string.Equals(Extension, e.TrimStart('.'), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Looks at every segment except the last one, with an exact, case-sensitive match.
        /// </summary>
        public bool HasDirectory(string directoryName) => _path.Split('/').Reverse().Skip(1).Contains(directoryName);

        /// <summary>
        /// For example, "out/a.txt" with ".cpp" gives "out/a.cpp", and with "" gives "out/a". A
        /// path with no extension just gets the new one appended.
        /// </summary>
        public NPath ChangeExtension(string extension)
        {
            var withoutExtension = Extension == "" ? _path : _path.Substring(0, _path.Length - Extension.Length - 1);
            return new NPath(extension == "" ? withoutExtension : withoutExtension + "." + extension.TrimStart('.'));
        }

        /// <summary>
        /// Relative paths resolve against CurrentDirectory, so every file-system call honours a
        /// SetCurrentDirectory scope.
        /// </summary>
        string OnDisk => MakeAbsolute().ToString();

        public bool FileExists() => File.Exists(OnDisk);

        public bool DirectoryExists() => Directory.Exists(OnDisk);

        public NPath[] Files(bool recurse = false) => Files("*", recurse);

        /// <summary>
        /// A missing directory yields an empty array. Results are re-rooted on this path, so they
        /// keep its relative or absolute form, and are sorted ordinally so the order is the same on
        /// every run.
        /// </summary>
        public NPath[] Files(string filter, bool recurse = false)
        {
            if (!DirectoryExists())
                return Array.Empty<NPath>();
            return Directory.GetFiles(OnDisk, filter, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(f => Combine(new NPath(Path.GetRelativePath(OnDisk, f))))
                .OrderBy(f => f._path, StringComparer.Ordinal)
                .ToArray();
        }

        public NPath[] Files(string[] extensions, bool recurse = false) => Files(recurse).Where(f => f.HasExtension(extensions)).ToArray();

        public string ReadAllText() => File.ReadAllText(OnDisk);

        public NPath DeleteIfExists()
        {
            // Directories are deleted with all their contents.
            if (FileExists())
                File.Delete(OnDisk);
            else if (DirectoryExists())
                Directory.Delete(OnDisk, true);
            return this;
        }

        public string InQuotes() => $"\"{_path}\"";

        public string InQuotes(SlashMode slashMode) => $"\"{ToString(slashMode)}\"";

        public override string ToString() => _path;

        public string ToString(SlashMode slashMode)
        {
            switch (slashMode)
            {
                case SlashMode.Backward: return _path.Replace('/', '\\');
                case SlashMode.Native: return _path.Replace('/', Path.DirectorySeparatorChar);
                default: return _path;
            }
        }

        /// <summary>
        /// Compares normalized text case-sensitively, so "a\b" equals "a/b" but "A" does not equal
        /// "a".
        /// </summary>
        public bool Equals(NPath other) => other is not null && _path == other._path;

        public override bool Equals(object obj) => obj is NPath other && Equals(other);

        public override int GetHashCode() => _path.GetHashCode();

        public static bool operator ==(NPath a, NPath b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(NPath a, NPath b) => !(a == b);
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => path == null ? null : new NPath(path);

        public static string AggregateWithNewLine(this IEnumerable<NPath> paths) => string.Join(Environment.NewLine, paths);

        public static string AggregateWithSpace(this IEnumerable<string> values) => string.Join(" ", values);
    }
}
