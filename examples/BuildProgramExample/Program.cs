using System;
using System.IO;
using System.Linq;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram;

// Usage: BuildProgramExample <folder holding a bee-inputdata.json> [arguments for the build program]
// The build program writes its graph as il2cpp.dag.json into that folder.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: BuildProgramExample <folder holding a bee-inputdata.json> [arguments for the build program]");
    return 1;
}

BuildProgram.Main(args.Skip(1).ToArray(), Path.GetFullPath(args[0]));
return 0;
