/*
 * Holds every option for one linker run as public mutable fields, with no methods and no
 * validation of its own. The attributes on each field describe that option: IsPath gives its path
 * kind (input or output, file or directory), HelpDetails gives its help text, OptionAlias gives an
 * alternate name, HideFromHelp tags it as hidden, and Analytics tags six fields with a
 * description. Every field starts at its type's default (null, false or the zero enum member)
 * except CoreAction and UserAction, which start as "skip" and "link".
 */
using System;
using System.Collections.Generic;
using Unity.Api.Attributes;

namespace AlreTro.Api
{
    public sealed class LinkRequest
    {
        /// <summary>
        /// Null until assigned, like every list and array field here; nothing in this class adds
        /// the `.` and `bin` defaults that NoDefaultSearchDirs refers to.
        /// </summary>
        [IsPath(PathKind.DirectoryWithInputFiles)]
        [HelpDetails("Add a directory where the linker will look for assemblies")]
        [OptionAlias("d")]
        public List<string> SearchDirectory;
        [IsPath(PathKind.DirectoryWithInputFiles)]
        [HelpDetails("Add a directory where the linker will look for descriptor files")]
        [OptionAlias("f")]
        public List<string> DescriptorDirectory;
        /// <summary>
        /// Several help texts place files under this directory: DeleteToResume.txt for the pause
        /// options, profile.json for ProfilerReport and linker-dependencies.xml.gz for
        /// DependenciesFile. The field has no initializer, so it reads null until assigned.
        /// </summary>
        [IsPath(PathKind.OutputDirectory)]
        [HelpDetails("Specify the output directory, default to `output'")]
        [OptionAlias("o")]
        public string Out;
        [HelpDetails("Action per assembly")]
        [OptionAlias("p")]
        public string[] AdditionalAction;
        [HelpDetails("Add a new step to the pipeline.")]
        [OptionAlias("s")]
        public string[] CustomStep;
        [HelpDetails("Populates context data set with user specified key-value pair")]
        public string[] CustomData;
        [IsPath(PathKind.InputFile)]
        [HelpDetails("Link from an XML descriptor")]
        [OptionAlias("x")]
        public List<string> IncludeLinkXml;
        [IsPath(PathKind.InputFile)]
        [HelpDetails("Link from a list of assemblies")]
        [OptionAlias("a")]
        public string[] IncludeAssembly;
        [IsPath(PathKind.InputFile)]
        [HelpDetails("Link public and family members from a list of assemblies")]
        [OptionAlias("r")]
        public string[] IncludePublicAssembly;
        [IsPath(PathKind.DirectoryWithInputFiles)]
        [HelpDetails("Assemblies in the directory will be processed for roots")]
        public string[] IncludeDirectory;
        [HelpDetails("Link from an mono-api-info descriptor")]
        [OptionAlias("i")]
        public string[] IncludeXApi;
        /// <summary>
        /// This is a single comma-separated string rather than a list, so a value such as
        /// "cjk,west" is stored unsplit; it is null when unset.
        /// </summary>
        [HelpDetails("List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all")]
        [OptionAlias("l")]
        public string I18n;
        /// <summary>
        /// RuleSet is an enum value type, so an unset request holds RuleSet.Minimal (0), not null.
        /// </summary>
        [Analytics("The rule set that was used")]
        [HelpDetails("How conservative or aggressive to be")]
        public RuleSet RuleSet;
        [HideFromHelp]
        [OptionAlias("m")]
        public string[] Parameter;
        [HelpDetails("Enables generation of debug symbols for each linked module")]
        public bool LinkSymbols;
        [HelpDetails("Enables preservation of members used via debugging attributes such as DebuggerDisplayAttribute")]
        public bool KeepDebugMembers;
        /// <summary>
        /// NewMvid and DeterministicMvid are separate bools; either, both or neither may be set,
        /// and nothing here ties them together.
        /// </summary>
        [HelpDetails("Create a new unique guid for each linked module")]
        public bool NewMvid;
        [HelpDetails("The new unique guid for each linked module will be deterministic")]
        [OptionAlias("deterministic")]
        public bool DeterministicMvid;
        [HelpDetails("Facade assemblies will not be linked away")]
        public bool KeepFacades;
        [HelpDetails("Print the version number")]
        [OptionAlias("v")]
        public bool Version;

        [HideFromHelp]
        public string G;
        [HideFromHelp]
        public string B;
        [HideFromHelp]
        public string T;

        /// <summary>
        /// GeneratePreservations says in its help text that it needs this option, but the two are
        /// independent bools here.
        /// </summary>
        [Analytics("Whether or not emitting additional diagnostic reports was enabled")]
        [HelpDetails("Enables generation of a preservation report.")]
        public bool EnableReport;
        [HelpDetails("Enables the reduced tracing feature.  This will result in less verbose tracing output")]
        public bool ReducedTracing;
        [IsPath(PathKind.OutputFile)]
        [HelpDetails("Specify the dependencies file path, if unset the default path is used: <output directory>/linker-dependencies.xml.gz")]
        public string DependenciesFile;
        [HideFromHelp]
        public bool DumpDependencies;

        /// <summary>
        /// BuildTestBundle and EnableIldump both name this option as a requirement in their help,
        /// yet each is an independent bool in this class.
        /// </summary>
        [Analytics("Whether or not the snapshot diagnostic ability was enabled")]
        [HelpDetails("A copy of the inputs to and outputs of the linker will be copied into a unique directory under --snapshot-out")]
        public bool EnableSnapshot;
        /// <summary>
        /// The directory named in the help text matches
        /// Constants.DefaultSnapshotDirectoryUnderTemp; the field itself reads null until set.
        /// </summary>
        [IsPath(PathKind.OutputDirectory)]
        [HelpDetails("The directory where snapshots should be placed.  Defaults to %TEMP%\\AlreTro//Snapshots")]
        public string SnapshotOut;
        [HelpDetails("Creates a directory with all inputs needed to create a precompiled code size or performance test.  Requires --enable-snapshot")]
        public bool BuildTestBundle;

        /// <summary>
        /// The file name in both pause help texts equals Constants.PauseFileName.
        /// </summary>
        [HelpDetails("AlreTro will pause at start up until the DeleteToResume.txt file in the output directory is deleted")]
        public bool EnablePause;
        [HelpDetails("AlreTro will pause before exiting until the DeleteToResume.txt file in the output directory is deleted")]
        public bool EnableExitPause;

        [HelpDetails("Attributes on types, methods, etc will be removed if the attribute type is not used")]
        public bool UsedAttrsOnly;
        [HelpDetails("Keep attributes used for manual dependency tracking. Defaults to false")]
        public bool KeepDepAttributes;
        /// <summary>
        /// The profile.json named here is the value of Constants.ProfileJsonFileName;
        /// ProfilerOutputFile is a separate path option for the profiler output.
        /// </summary>
        [HelpDetails("Enables performance profiling  A profile.json file will be generated in the output directory")]
        public bool ProfilerReport;
        [IsPath(PathKind.OutputFile)]
        [HelpDetails("The location where to write the profiler output")]
        public string ProfilerOutputFile;

        /// <summary>
        /// StripSecurity, StripSecurityOnCopied and the hidden DisableStripSecurity are independent
        /// bools; this class does not resolve one being set alongside another.
        /// </summary>
        [HelpDetails("In linked assemblies, attributes on assemblies, types, and methods related to security will be removed")]
        public bool StripSecurity;
        [HelpDetails("In copied assemblies, attributes on assemblies, types, and methods related to security will be removed")]
        public bool StripSecurityOnCopied;
        [HideFromHelp]
        public bool DisableStripSecurity;

        [HelpDetails("Disables stripping of embedded link xml resources after they have been processed")]
        public bool DisableStripDescriptors;
        [HelpDetails("Disables stripping of embedded substitution xml resources after they have been processed")]
        public bool DisableStripSubstitutions;

        [HelpDetails("Skips reading embedded substitutions")]
        public bool IgnoreSubstitutions;
        [HelpDetails("Skips reading embedded descriptors")]
        public bool IgnoreDescriptors;
        [HelpDetails("Skips reading embedded attributes. Defaults to false")]
        public bool IgnoreLinkAttributes;

        /// <summary>
        /// Shares its exact help text with Substitutions near the end of the class; the two are
        /// separate List&lt;string&gt; input-file options.
        /// </summary>
        [IsPath(PathKind.InputFile)]
        [HelpDetails("Configuration file with field or methods substitution rules")]
        public List<string> IncludeSubstitution;
        [IsPath(PathKind.InputFile)]
        [HelpDetails("Supplementary custom attribute definitions for attributes controlling the linker behavior.")]
        public List<string> IncludeLinkAttributes;
        [HelpDetails("Remove XML link attributes resources for linked assemblies")]
        public bool DisableStripLinkAttributes;

        [HideFromHelp]
        public bool SkipUnresolved;

        [HelpDetails("The class library profile to link against")]
        public string Dotnetprofile;
        /// <summary>
        /// When unset this reads DotnetRuntime.Undefined (0), a third state distinct from Il2Cpp
        /// and Mono.
        /// </summary>
        [HelpDetails("The runtime the code will be ran on.  `il2cpp` or `mono`")]
        public DotnetRuntime Dotnetruntime;
        [HelpDetails("The target architecture")]
        public string Architecture;
        [HelpDetails("The platform being targeted")]
        public string Platform;

        [HelpDetails("Enables searching of the profile directories for assemblies")]
        public bool IncludeProfileSearchDirs;
        [HelpDetails("Enables inclusion of linker descriptors for the specified dotnetprofile")]
        public bool IncludeProfileDescriptors;
        [HelpDetails("Removes the default search directories of `.` and `bin`")]
        public bool NoDefaultSearchDirs;
        /// <summary>
        /// CoreAction and UserAction are the only fields with initializers, so a new request
        /// already reads "skip" for core and "link" for user assemblies; both are plain strings and
        /// accept any text.
        /// </summary>
        [HelpDetails("Action on the core assemblies, skip, copy or link, default to skip")]
        [OptionAlias("c")]
        public string CoreAction = "skip";
        [HelpDetails("Action on the user assemblies, skip, copy or link, default to link")]
        [OptionAlias("u")]
        public string UserAction = "link";

        [HelpDetails("Enables the same set of options that the unity editor would use")]
        public bool UseEditorOptions;
        [HelpDetails("Enables the same set of options that are used by dots")]
        public bool UseDotsOptions;

        [HelpDetails("Disables output to stdout")]
        public bool Silent;

        [HelpDetails("Disables processing of elements in link xml files tagged with the specified `feature` attribute")]
        public List<string> DisablePreserveFeature;
        /// <summary>
        /// EnableFeature and the three lists after it take Feature values, in which Feature.All is
        /// member 0.
        /// </summary>
        [HideFromHelp]
        public List<Feature> EnableFeature;
        [HideFromHelp]
        public List<Feature> EnableFeatureForCore;
        [HideFromHelp]
        public List<Feature> EnableFeatureForUser;
        [HideFromHelp]
        public List<Feature> EnableFeatureForUnity;
        [HideFromHelp]
        public bool SkipModificationExceptions;

        [HelpDetails("Allows visibility changes in order to make modifications")]
        public bool AllowVisibilityChanges;

        /// <summary>
        /// A single combined flags value: AllowDebugging | Development gives 2 | 4 = 6, and None
        /// (0) is the unset state.
        /// </summary>
        [HelpDetails("Used to pass along bool settings from UnityEditor's `EditorUserBuildSettings`")]
        public EditorSettingsFlags EditorSettingsFlag;
        /// <summary>
        /// EngineModulesAssetFile and EditorDataFile are described as required when this is true;
        /// this class does not check that they are present.
        /// </summary>
        [Analytics("Whether or not engine code stripping was enabled")]
        [HelpDetails("Enables removal of entire unused UnityEngine modules")]
        public bool EnableEngineModuleStripping;
        /// <summary>
        /// This field and five others below (KeepOverloadsOfRequiredByNative,
        /// DisableRequiredByNativeForFieldsAndProperties, IncludeUnityEngine, NoSweep,
        /// KeepLinkTimeAttributes) carry no attributes, so none has help text, an alias or a path
        /// kind.
        /// </summary>
        public bool DisableEngineModuleSupport;
        public bool KeepOverloadsOfRequiredByNative;
        public bool DisableRequiredByNativeForFieldsAndProperties;
        /// <summary>
        /// Unlike EditorSettingsFlags, EngineStrippingFlags is not a [Flags] enum, so several
        /// behaviours are carried as list entries rather than combined bits.
        /// </summary>
        [HelpDetails("Enables special engine stripping behaviors")]
        public List<EngineStrippingFlags> EngineStrippingFlag;
        [IsPath(PathKind.InputFile)]
        [HelpDetails("Path to the modules.asset file.  Required if engine module stripping is enabled")]
        public string EngineModulesAssetFile;
        [IsPath(PathKind.InputFile)]
        [HelpDetails("Path to the file containing data from the editor.  Required if engine module stripping is enabled")]
        public string EditorDataFile;
        public bool IncludeUnityEngine;
        [IsPath(PathKind.InputFile)]
        [HelpDetails("Assemblies to process for roots, applying unity specific root resolution logic")]
        public string[] IncludeUnityRootAssembly;
        /// <summary>
        /// Hidden from help yet tagged for analytics; when unset it holds
        /// UnityRootResolutionStrategy.Undefined (0).
        /// </summary>
        [Analytics("The strategy used for determining the roots")]
        [HideFromHelp]
        public UnityRootResolutionStrategy UnityRootStrategy;
        public bool NoSweep;

        public bool KeepLinkTimeAttributes;

        [Analytics("Whether or not the diagnostic ability to dump the assemblies to il was enabled")]
        [HelpDetails("Enables dumping of assemblies to il and running peverify.  Requires --enable-snapshot.  Will cause noticeable increase in runtime.")]
        public bool EnableIldump;

        /// <summary>
        /// The aliases here are multi-character ("disable-opt", "enable-opt"), and the entries are
        /// free strings rather than Feature values, so this class checks no name against any enum.
        /// </summary>
        [HideFromHelp]
        [OptionAlias("disable-opt")]
        public List<string> DisableOptimization;
        [HideFromHelp]
        [OptionAlias("enable-opt")]
        public List<string> EnableOptimization;

        [HideFromHelp]
        public bool TinyStandardGenMode;

        [HideFromHelp]
        public bool ExplicitReflection;
        [HideFromHelp]
        public bool EnableImprovedReflection;

        [HelpDetails("Indicate that this is a build with managed debugging enabled. Additional managed code may be preserved.")]
        public bool EnableDebugger;

        [HideFromHelp]
        public bool Verbose;

        [IsPath(PathKind.InputFile)]
        [HelpDetails("Configuration file with field or methods substitution rules")]
        public List<string> Substitutions;

        [IsPath(PathKind.OutputFile)]
        [HelpDetails("Output a JSON file with all modules and entry points of the P/Invokes found")]
        public string OutputPinvokes;

        [HelpDetails("A diagnostic ability which will generate link xml files to preserve everything that was removed.  --enable-report must also be used with this option")]
        public bool GeneratePreservations;

        [HideFromHelp]
        public bool DebugEnableAttach;
        [HideFromHelp]
        public string DebugRiderInstallPath;
        [HideFromHelp]
        public string DebugSolutionPath;

        /// <summary>
        /// Warnaserror and WarnaserrorDisableAll can both be true, and one warning code can sit in
        /// both the enable and disable lists; this class defines no precedence among them.
        /// </summary>
        [HelpDetails("Report all warnings as errors")]
        public bool Warnaserror;
        [HelpDetails("Report no warnings as errors")]
        public bool WarnaserrorDisableAll;
        [HelpDetails("Report specific warnings as errors")]
        public List<string> WarnaserrorEnableList;
        [HelpDetails("Disable reporting specific warnings as errors")]
        public List<string> WarnaserrorDisableList;
        /// <summary>
        /// Kept as a string rather than a number, so a value such as "9999" is stored as text.
        /// </summary>
        [HelpDetails("Only print out warnings with version <= VERSION. Defaults to '9999'")]
        public string Warn;
        [HelpDetails("Disable specific warning messages")]
        public List<string> Nowarn;
        [HideFromHelp]
        public string GenerateWarningsSuppressions;

        /// <summary>
        /// EnableFeatureSetting and DisableFeatureSetting share one help text; the same name may
        /// appear in both lists, and this class does not decide between them.
        /// </summary>
        [HelpDetails("Apply any optimizations defined when this feature setting is a constant known at link time")]
        public List<string> EnableFeatureSetting;
        [HelpDetails("Apply any optimizations defined when this feature setting is a constant known at link time")]
        public List<string> DisableFeatureSetting;

        [HideFromHelp]
        public bool EnableLegacyStructLayoutMarkingBehavior;

        [HideFromHelp]
        public bool PrintCommandLine;

        /// <summary>
        /// The six fields tagged [Analytics] are RuleSet, EnableReport, EnableSnapshot,
        /// EnableEngineModuleStripping, UnityRootStrategy and EnableIldump; this bool carries no
        /// Analytics tag itself.
        /// </summary>
        [HelpDetails("Enables collection of analytics")]
        public bool EnableAnalytics;
    }
}
