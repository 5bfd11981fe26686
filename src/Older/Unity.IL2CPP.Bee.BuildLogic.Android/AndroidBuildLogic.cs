/*
 * Configures how IL2CPP builds native code for Android. It adds Android-specific sources to the
 * shared runtime programs and sets clang and linker flags per configuration. For generated code it
 * sets precompiled headers and system libraries. It also turns each built binary into a chain of
 * objcopy build actions: copy, strip, extract symbols, then link the stripped binary to those
 * symbols. It picks an NDK whose major and minor version match 21.3. Most settings are scoped by
 * ForMyPlatform, and the objcopy steps are only registered with Backend.Current, not run here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Android;
using Bee.Toolchain.GNU;
using Bee.Toolchain.LLVM;
using Bee.Tools;
using NiceIO;
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.BuildLogic.Android
{
	public class AndroidBuildLogic : ClangBasedPlatformBuildLogic
	{
		/// <summary>
		/// Only major and minor are compared further down, so any 21.3.x NDK is accepted and 21.4
		/// is rejected.
		/// </summary>
		private static readonly Version NdkSupportedVersion = new Version(21, 3);

		/// <summary>
		/// Prefix of the exception text built when no NDK qualifies.
		/// </summary>
		private const string SystemRequirements = @"IL2CPP C++ code builder is unable to build C++ code. In order to build C++ code for Android, you must have the following NDK version installed:
 * Android NDK v21d

";

		/// <summary>
		/// True for Armv7 toolchains whose NDK major version is 21 or higher; for example, Armv7
		/// with NDK 21.3 gives true and Arm64 gives false.
		/// </summary>
		private bool IsCompilerSizeOptimizationBuggy(NativeProgramConfiguration npc) =>
			npc.ToolChain.Architecture.IsArmv7 && npc.ToolChain.Sdk.Version.Major >= 21;

		public override Platform Platform => new AndroidPlatform();
		public AndroidBuildLogic(EnvironmentData data) : base(data)
		{
		}

		public override void ConfigureReusableNativePrograms(ReusableNativePrograms reusableNativePrograms)
		{
			// The Android log source joins the debugger program only in configurations matched by
			// ForMyPlatform.
			reusableNativePrograms.MonoRuntimeDebugger.Sources.Add(ForMyPlatform, $"{MonoSourcesDirectory}/utils/mono-log-android.c");

			// Every .c and .cpp file under external/xamarin-android is added with no configuration
			// condition.
			reusableNativePrograms.BigLibIL2CPP.Sources.Add(Il2CppDistributionDirectory.Combine("external/xamarin-android").Files(new[] { "c", "cpp" }));
		}

		public override void ApplySettingsValidForAllPrograms(NativeProgram program)
		{
			base.ApplySettingsValidForAllPrograms(program);

			// Compiler Flags
			program.CompilerSettingsForClang().Add(ForMyPlatform, settings => settings.CodeGen != CodeGen.Debug,
				(configuration, compiler) => compiler.WithOptimizationLevel(IsCompilerSizeOptimizationBuggy(configuration) ? OptimizationLevel.O1 : OptimizationLevel.O3));
			// The flag passed is the same predicate, so Master builds enable link-time
			// optimization exactly when the optimization level above drops from O3 to O1.
			program.CompilerSettingsForClang().Add(ForMyPlatform, settings => settings.CodeGen == CodeGen.Master,
				(configuration, compiler) => compiler.WithLinkTimeOptimization(IsCompilerSizeOptimizationBuggy(configuration)));

			// Thumb is turned off for the platform, then turned on in a second entry that passes
			// krait_signal_handler.c as an extra argument.
			program.CompilerSettingsForAndroid().Add(ForMyPlatform, compiler => compiler.WithThumb(false));

			program.CompilerSettingsForAndroid().Add(ForMyPlatform, compiler => compiler.WithThumb(true), BdwgcDirectory.Combine("extra/krait_signal_handler.c"));

			// Bitcode embedding follows TargetBitcode; the linker entry below disables the
			// executable stack only when bitcode is off.
			program.CompilerSettingsForClang().Add(ForMyPlatform, (config, settings) => settings.WithEmbedBitcode(config.CompilationSettings.TargetBitcode));

			// Linker flags
			program.DynamicLinkerSettingsForLd().Add(ForMyPlatform, (config, settings) => settings.WithDisableExecStack(!config.CompilationSettings.TargetBitcode));
			// Adds --long-plt only when all three hold: bitcode is targeted, the toolchain
			// platform equals Platform, and the architecture is Armv7.
			program.DynamicLinkerSettings().Add(c=> c.CompilationSettings.TargetBitcode && c.ToolChain.Platform == Platform && c.ToolChain.Architecture == Architecture.Armv7, settings => settings.WithCustomFlags_workaround("-Wl,--long-plt"));
		}

		public override void ConfigureGeneratedCodeProgram(NativeProgram generatedCodeProgram)
		{
			// Copies the sources into a separate collection so they can be enumerated without
			// changing the program's own source list.
			var sourceFiles = new CollectionWithConditions<NPath, NativeProgramConfiguration>();
			generatedCodeProgram.Sources.CopyTo(sourceFiles);

			// ForAny flattens the sources across all conditions; splitting them by extension lets
			// C and C++ files get different headers.
			var sourcesC = sourceFiles.ForAny().Where(f => f.HasExtension(".c")).ToArray();
			var sourcesCpp = sourceFiles.ForAny().Where(f => f.HasExtension(".cpp")).ToArray();

			// Four entries cover two libraries times two languages; the IfBigLibIl2Cpp or
			// IfTinyLibIl2Cpp condition chooses which directory's headers apply.
			generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-c.h", sourcesC);
			generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfBigLibIl2Cpp, $"{BigLibIl2CppDirectory}/pch/pch-cpp.hpp", sourcesCpp);
			generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-c.h", sourcesC);
			generatedCodeProgram.PerFilePchs.Add(ForMyPlatform, IfTinyLibIl2Cpp, $"{TinyLibIl2CppDirectory}/pch/pch-cpp.hpp", sourcesCpp);

			generatedCodeProgram.DynamicLinkerSettingsForAndroid().Add(ForMyPlatform, linker => linker.WithExportAllDynamicSymbols(true));

			generatedCodeProgram.DynamicLinkerSettingsForAndroid().Add(ForMyPlatform, linker => linker.WithWrappedSymbol("sigaction"));

			generatedCodeProgram.Libraries.Add(ForMyPlatform, new SystemLibrary("log"));

			// libatomic is linked only where Architecture.IsX86 is true, while liblog above is
			// linked for every configuration.
			generatedCodeProgram.Libraries.Add(ForMyPlatform, npc => npc.ToolChain.Architecture.IsX86, new SystemLibrary("atomic"));
		}

		public override BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram builtNativeProgram, ConversionRequest conv,
			CompilationRequestConfiguration config)
		{
			// Hashing the paths together with the configuration identifier gives each program and
			// configuration its own objcopy directory, so their outputs do not collide.
			var hash = KnuthHash.Create();
			hash.Add(builtNativeProgram.Paths);
			hash.Add(config.Identifier);

			var objCopyDir = Backend.Current.ArtifactsPath + "/objcopy_" + hash.GetStringValue(4);
			var isDynamicLib = builtNativeProgram is DynamicLibrary;

			// An unstripped copy, for example libfoo.so becomes objcopy_<hash>/libfoo.dbg.so; the
			// strip and symbol steps both read this copy.
			NPath debugFile = CopyTool.Instance().Setup(objCopyDir + "/" + builtNativeProgram.Path.FileNameWithoutExtension + (isDynamicLib ? ".dbg.so" : ".dbg"),
				builtNativeProgram.Path);

			// Debug builds use strip-unneeded and keep more symbols; all other code generation
			// modes use strip-all.
			NPath stripped = ObjCopy.Setup(config.ToolChain, debugFile, objCopyDir + "/stripped/" + builtNativeProgram.Path.FileName,
				config.CodeGen == CodeGen.Debug ? StripOptions.StripUnneeded : StripOptions.StripAll);

			NPath dbgsym = ObjCopySetupWithRemoveSection(config.ToolChain, debugFile, objCopyDir + "/" + builtNativeProgram.Path.FileNameWithoutExtension + (isDynamicLib ? ".sym.so" : ".sym"),
				StripOptions.OnlyKeepDebug, ".debug_*");

			// MainBinary becomes the stripped file with a debuglink to dbgsym, for example
			// stripped/libfoo.so becomes objcopy_<hash>/libfoo.so. Symbols keeps the original
			// symbols and adds the .dbg and .sym files.
			return builtNativeProgram with
			{
				MainBinary = ObjCopySetupWithAddDebugLink(config.ToolChain, stripped, objCopyDir + "/" + builtNativeProgram.Path.FileName, dbgsym),
				Symbols = new DeployablesCollection<IDeployable>() { builtNativeProgram.Symbols, new DeployableFile(debugFile), new DeployableFile(dbgsym), }
			};
		}

		public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysRootPath)
		{
			// An explicit toolChainPath becomes the first candidate.
			var ndkLocator = AndroidNdk.Locator(architecture);

			AndroidNdk requested = null;
			if (toolChainPath != null)
			{
				requested = ndkLocator.UseSpecific(toolChainPath);
			}

			// Candidate order is: the requested path, then the user default, then installed NDKs
			// from newest to oldest. Nulls are dropped and duplicates are removed, so an NDK found
			// twice is listed once.
			var detectedSdks = ndkLocator.SystemInstalledSdks.OrderByDescending(s => s).Prepend(ndkLocator.UserDefault).Where(s => s != null).Prepend(requested).Where(s => s != null).Distinct().ToArray();

			// The first candidate that can build and matches 21.3 wins, so a valid requested path
			// takes priority over newer installed NDKs.
			var detectedSdk = detectedSdks.FirstOrDefault(s => s.CanBuild && s.Version.Major == NdkSupportedVersion.Major && s.Version.Minor == NdkSupportedVersion.Minor);

			if (detectedSdk == null)
			{
				var errorMessageBuilder = new StringBuilder(SystemRequirements);

				errorMessageBuilder.AppendLine("Unable to detect any compatible Android NDK installation!");

				// Each candidate gets a reason line; version mismatch is reported before an
				// unbuildable host.
				foreach (var sdk in detectedSdks)
				{
					if (sdk.Version.Major != NdkSupportedVersion.Major || sdk.Version.Minor != NdkSupportedVersion.Minor)
					{
						errorMessageBuilder.AppendLine($" * Found Android NDK installation at \"{sdk.Path}\" (version {sdk.Version}) which doesn't match the requirement of version {NdkSupportedVersion}");
					}

					else if (!sdk.CanBuild)
					{
						errorMessageBuilder.AppendLine($" * Found Android NDK installation at \"{sdk.Path}\" but building is not supported on this host");
					}
				}

				errorMessageBuilder.AppendLine();
				errorMessageBuilder.AppendLine("The correct Android NDK can be installed through Unity Hub.");
				errorMessageBuilder.AppendLine();

				throw new ToolchainNotFoundException(errorMessageBuilder.ToString());
			}

			return new AndroidNdkToolchain(detectedSdk);
		}

		private static NPath ObjCopySetupWithRemoveSection(ToolChain toolchain, NPath inputFile, NPath targetFile, StripOptions options, string sectionName)
		{
			// The cast throws if the toolchain's SDK is not an AndroidNdk.
			var ndkToolchain = (AndroidNdk)toolchain.Sdk;
			var objCopy = $"{ndkToolchain.GNUTools}/objcopy";
			// The argument order is: strip flag, input, output, then an optional section removal
			// when sectionName is not null.
			var objCopyInvocation = new List<string>()
			{
				ObjCopy.FlagForOptions(options),
				inputFile.InQuotes(SlashMode.Forward)
			};

			var inputs = new List<NPath>() { inputFile };

			objCopyInvocation.Add(targetFile.InQuotes(SlashMode.Forward));

			if (sectionName != null)
			{
				objCopyInvocation.Add("--remove-section=" + sectionName);
			}

			// Registers a build action that runs later in the build graph, with the input file as
			// its dependency.
			Backend.Current.AddAction(
				actionName: "NdkObjCopy",
				targetFiles: new[] { targetFile, },
				inputs: inputs.ToArray(),
				executableStringFor: objCopy.InQuotes(),
				commandLineArguments: objCopyInvocation.ToArray(),
				allowUnwrittenOutputFiles: true
			);

			return targetFile;
		}

		private static NPath ObjCopySetupWithAddDebugLink(ToolChain toolchain, NPath inputFile, NPath targetFile, NPath debugFile)
		{
			var ndkToolchain = (AndroidNdk)toolchain.Sdk;
			var objCopy = $"{ndkToolchain.GNUTools}/objcopy";
			var objCopyInvocation = new List<string>()
			{
				inputFile.InQuotes(SlashMode.Forward)
			};

			var inputs = new List<NPath>() { inputFile };

			objCopyInvocation.Add(targetFile.InQuotes(SlashMode.Forward));
			// The debug file is also recorded as an input, so this action depends on the
			// symbol-extraction step that produces it.
			objCopyInvocation.Add("--add-gnu-debuglink=" + debugFile.InQuotes(SlashMode.Forward));

			inputs.Add(debugFile);

			Backend.Current.AddAction(
				actionName: "NdkObjCopy",
				targetFiles: new[] { targetFile, },
				inputs: inputs.ToArray(),
				executableStringFor: objCopy.InQuotes(),
				commandLineArguments: objCopyInvocation.ToArray(),
				allowUnwrittenOutputFiles: true
			);

			return targetFile;
		}
	}
}
