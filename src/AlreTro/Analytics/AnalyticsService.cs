/*
 * Gathers statistics about one linker run into a LinkerDataTable and writes them to analytics.json
 * in the output directory. The linker calls Initialize first, then the Record methods and the
 * IDependencyRecorder callbacks at its different stages, and Finish last. Finish derives the
 * reflection totals and several swept counts from what those calls stored. The state they share is
 * the data table, six sets of instructions that used reflection, and three arrays of attribute
 * owners. RecordAnnotationAttributes must run before RecordSweepInformation, because the sweep
 * counts read the owner arrays that it fills. When analytics is disabled, most public methods
 * return at once.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using NiceIO;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Unity.Cecil.Awesome;
using Unity.IL2CPP.Common;
using AlreTro.Api;
using AlreTro.Api.Output.Analytics;
using AlreTro.Dependencies;
using AlreTro.EngineStripping;
using AlreTro.LinkerStepOptions;
using AlreTro.StrippingControls;
using Unity.Options;
using Unity.TinyProfiler;

namespace AlreTro.Analytics
{
    /// <summary>
    /// Receives callbacks from the linker as an IDependencyRecorder, so the marking of members can
    /// be counted by reason.
    /// </summary>
    public class AnalyticsService : IDependencyRecorder
    {
        /// <summary>
        /// This context supplies the EnableAnalytics, EnableEngineModuleStripping and RuleSet flags
        /// and the output directory. Methods that also take a context parameter read their data
        /// from that parameter but still check the flags on this field.
        /// </summary>
        readonly UnityLinkContext _context;

        /// <summary>
        /// Every counter is gathered here, and Finish serializes it.
        /// </summary>
        readonly LinkerDataTable _data = new LinkerDataTable();

        /// <summary>
        /// HashSets, so an instruction reported several times is counted once. Each pattern is
        /// filed under core, Unity or user according to the assembly of the member that contains
        /// the instruction. Finish turns the set sizes into counts.
        /// </summary>
        readonly HashSet<Instruction> _recognizedReflectionCore = new HashSet<Instruction>();
        readonly HashSet<Instruction> _recognizedReflectionUnity = new HashSet<Instruction>();
        readonly HashSet<Instruction> _recognizedReflectionUser = new HashSet<Instruction>();
        readonly HashSet<Instruction> _unrecognizedReflectionCore = new HashSet<Instruction>();
        readonly HashSet<Instruction> _unrecognizedReflectionUnity = new HashSet<Instruction>();
        readonly HashSet<Instruction> _unrecognizedReflectionUser = new HashSet<Instruction>();
        /// <summary>
        /// Each array stays empty until RecordAnnotationAttributes fills it. A sweep recorded
        /// before that call therefore counts zero owners.
        /// </summary>
        ICustomAttributeProvider[] _requireDerivedAttributeOwners = Array.Empty<ICustomAttributeProvider>();
        ICustomAttributeProvider[] _requireImplementorAttributeOwners = Array.Empty<ICustomAttributeProvider>();
        ICustomAttributeProvider[] _alwaysLinkAssemblyAttributeOwners = Array.Empty<ICustomAttributeProvider>();

        public AnalyticsService(UnityLinkContext context)
        {
            _context = context;
        }

        public void Initialize()
        {
            // With analytics off, or under the Copy rule set, the table keeps its initial values.
            // For Copy, Finish writes a fixed document.
            if (!_context.EnableAnalytics)
                return;

            if (_context.RuleSet == RuleSet.Copy)
                return;

            InitializeDataTableProperties(_data);
        }

        /// <summary>
        /// Files the instruction under the class of the source member's assembly. If the source is
        /// null, or its module or assembly cannot be reached, the pattern is dropped without being
        /// counted.
        /// </summary>
        public void UnrecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction, IMetadataTokenProvider accessedItem, int messageCode)
        {
            if (!_context.EnableAnalytics)
                return;

            if (source == null)
                return;

            // A type reaches its assembly through its own module, while any other member goes
            // through its declaring type. For example, a method in a user assembly reaches that
            // assembly through its declaring type and lands in the user set.
            var type = source as TypeDefinition;
            var assembly = type != null
                ? type.Module?.Assembly
                : source.DeclaringType?.Module?.Assembly;

            if (assembly == null)
                return;

            // Core is tested before Unity, so an assembly that passes both tests counts only as
            // core.
            if (AssemblyUtils.IsCore(assembly))
                _unrecognizedReflectionCore.Add(sourceInstruction);
            else if (AssemblyUtils.IsUnity(assembly))
                _unrecognizedReflectionUnity.Add(sourceInstruction);
            else
                _unrecognizedReflectionUser.Add(sourceInstruction);
        }

        /// <summary>
        /// Uses the same assembly lookup and the same core, Unity and user split as the
        /// unrecognized case, but fills the recognized sets.
        /// </summary>
        public void RecognizedReflectionAccessPattern(IMemberDefinition source, Instruction sourceInstruction, IMetadataTokenProvider accessedItem)
        {
            if (!_context.EnableAnalytics)
                return;

            if (source == null)
                return;

            var type = source as TypeDefinition;
            var assembly = type != null
                ? type.Module?.Assembly
                : source.DeclaringType?.Module?.Assembly;

            if (assembly == null)
                return;

            if (AssemblyUtils.IsCore(assembly))
                _recognizedReflectionCore.Add(sourceInstruction);
            else if (AssemblyUtils.IsUnity(assembly))
                _recognizedReflectionUnity.Add(sourceInstruction);
            else
                _recognizedReflectionUser.Add(sourceInstruction);
        }

        public void RecordLinkXmlFile(string path, EmbeddedResource resource, AssemblyDefinition resourceAssembly)
        {
            if (!_context.EnableAnalytics)
                return;

            // The total goes up on every call, embedded or not.
            _data.link_xml_total_count = _data.link_xml_total_count + 1;

            // A non-null resource means the link.xml was embedded in an assembly. Otherwise it
            // came from a file on disk.
            if (resource != null)
            {
                _data.link_xml_embedded_count = _data.link_xml_embedded_count + 1;

                // Embedded link.xml from core assemblies adds to embedded_count but to neither the
                // Unity nor the user count. With 1 core, 1 Unity and 1 user embedded plus 2 files,
                // the counts are total 5, embedded 3, Unity 1, user 1 and file 2.
                if (AssemblyUtils.IsCore(resourceAssembly))
                    return;

                if (AssemblyUtils.IsUnity(resourceAssembly))
                {
                    _data.link_xml_embedded_unity_count = _data.link_xml_embedded_unity_count + 1;
                    return;
                }

                _data.link_xml_embedded_user_count = _data.link_xml_embedded_user_count + 1;
            }
            else
            {
                _data.link_xml_file_count = _data.link_xml_file_count + 1;
            }
        }

        public void RecordPreserveEntireAssembly(AssemblyDefinition assembly)
        {
            // This counts even when analytics is disabled. The total always equals the sum of the
            // core, Unity and user counts, since exactly one of them rises on each call.
            _data.link_xml_assembly_preserve_all_total_count = _data.link_xml_assembly_preserve_all_total_count + 1;

            if (AssemblyUtils.IsCore(assembly))
                _data.link_xml_assembly_preserve_all_core_count = _data.link_xml_assembly_preserve_all_core_count + 1;
            else if (AssemblyUtils.IsUnity(assembly))
                _data.link_xml_assembly_preserve_all_unity_count = _data.link_xml_assembly_preserve_all_unity_count + 1;
            else
                _data.link_xml_assembly_preserve_all_user_count = _data.link_xml_assembly_preserve_all_user_count + 1;
        }

        public void RecordAssemblyDataPriorToOutput(UnityLinkContext context)
        {
            if (!_context.EnableAnalytics)
                return;

            // Reads the action chosen for each assembly just before output.
            var actions = context.Annotations.AssemblyActions;

            _data.assembly_counts_total_in = actions.Count;

            _data.assembly_counts_link = actions.Count(pair => pair.Value == AssemblyAction.Link);
            // Save is counted with Copy, since both keep the assembly.
            _data.assembly_counts_copy = actions.Count(pair => pair.Value == AssemblyAction.Copy || pair.Value == AssemblyAction.Save);
            _data.assembly_counts_delete = actions.Count(pair => pair.Value == AssemblyAction.Delete);

            // Output is the input minus deletions, so an action that is neither link, copy, save
            // nor delete still counts as output. With 10 assemblies of which 6 link, 3 copy or
            // save and 1 delete, the output count is 9.
            _data.assembly_counts_total_out = _data.assembly_counts_total_in - _data.assembly_counts_delete;
        }

        public void RecordEngineCodeStrippingInformation(UnityLinkContext context)
        {
            // Engine module counts need module stripping enabled as well as analytics.
            if (!_context.EnableAnalytics || !_context.EnableEngineModuleStripping)
                return;

            _data.engine_module_total_in = context.EngineStripping.GetModules().Count();
            _data.engine_module_total_out = context.Annotations.EngineStripping.MarkedModules().Count();
            // Modules that stripping did not mark are counted as deleted. For example, 40 modules
            // with 25 marked give 15 deleted.
            _data.engine_module_deleted = _data.engine_module_total_in - _data.engine_module_total_out;
        }

        public void RecordUnresolvedStubData(UnityLinkContext context, ReadOnlyCollection<MethodReference> missingInterfaceMethods, ReadOnlyCollection<MethodReference> missingAbstractClassMethods)
        {
            if (!_context.EnableAnalytics)
                return;

            _data.unresolved_stubbing_missing_method_count = context.UnresolvedMethods.Count;
            _data.unresolved_stubbing_missing_type_count = context.UnresolvedTypes.Count;
            _data.unresolved_stubbing_missing_interface_method_count = missingInterfaceMethods.Count;
            _data.unresolved_stubbing_missing_abstract_class_method_count = missingAbstractClassMethods.Count;

            // The total is missing methods plus missing types only. The interface and abstract
            // class method counts are kept separately and left out of it.
            _data.unresolved_stubbing_total_count = _data.unresolved_stubbing_missing_method_count + _data.unresolved_stubbing_missing_type_count;
        }

        public void RecordAnnotationAttributes(UnityLinkContext context)
        {
            if (!_context.EnableAnalytics)
                return;

            // Matched by simple type name, so an attribute with one of these names in any
            // namespace counts.
            var attributesOfInterest = new HashSet<string>
            {
                "RequiredMemberAttribute",
                "PreserveAttribute",
                "PreserveBodyAttribute",
                "RequireDerivedAttribute",
                "RequiredInterfaceAttribute",
                "RequireImplementorsAttribute",
                "RequireAttributeUsagesAttribute",
                "AlwaysLinkAssemblyAttribute",
                "DynamicDependencyAttribute",
            };

            // Builds pairs of owner and attribute from each type, its fields, properties, methods
            // and events, plus each assembly's own attributes. Each pair gets a key, pairs with a
            // null key are dropped, and the rest are grouped into a dictionary from key to pairs.
            var attributesInAssemblies = context
                .GetAssemblies()
                .SelectMany(asm => asm.AllDefinedTypes())
                .SelectMany(SelfAndAllMembers)
                .SelectMany(m => m.CustomAttributes.Select(a => ((ICustomAttributeProvider)m, a)))
                .Concat(context.GetAssemblies().SelectMany(asm => asm.CustomAttributes.Select(a => ((ICustomAttributeProvider)asm, a))))
                .Select(attrOwnerPair => (attrOwnerPair.Item1, attrOwnerPair.Item2, AnnotationAttributeGroupingKey(attributesOfInterest, attrOwnerPair.Item2)))
                .Where(data => data.Item3 != null)
                .GroupBy(a => a.Item3)
                .ToDictionary(g => g.Key);

            // Owners are kept so the sweep can check later whether they survived. There is one
            // entry per attribute, so an owner that carries the attribute twice appears twice.
            _requireDerivedAttributeOwners = OwnersOfAttributesFor(attributesInAssemblies, "RequireDerivedAttribute");
            _requireImplementorAttributeOwners = OwnersOfAttributesFor(attributesInAssemblies, "RequireImplementorsAttribute");
            _alwaysLinkAssemblyAttributeOwners = OwnersOfAttributesFor(attributesInAssemblies, "AlwaysLinkAssemblyAttribute");

            // These totals count attributes, not distinct owners.
            _data.attribute_total_count_preserve = AttributeCountFor(attributesInAssemblies, "PreserveAttribute");
            _data.attribute_total_count_preserve_body = AttributeCountFor(attributesInAssemblies, "PreserveBodyAttribute");
            _data.attribute_total_count_required_member = AttributeCountFor(attributesInAssemblies, "RequiredMemberAttribute");
            _data.attribute_total_count_require_derived = _requireDerivedAttributeOwners.Length;
            _data.attribute_total_count_require_implementors = _requireImplementorAttributeOwners.Length;
            _data.attribute_total_count_required_interface = AttributeCountFor(attributesInAssemblies, "RequiredInterfaceAttribute");
            _data.attribute_total_count_require_attribute_usages = AttributeCountFor(attributesInAssemblies, "RequireAttributeUsagesAttribute");
            _data.attribute_total_count_always_link_assembly = _alwaysLinkAssemblyAttributeOwners.Length;
            _data.attribute_total_count_dynamic_dependency = AttributeCountFor(attributesInAssemblies, "DynamicDependencyAttribute");
        }

        /// <summary>
        /// Maps an attribute to the name it is counted under, or to null when it is not of
        /// interest. An exact name in the set wins; otherwise the helper checks can still file
        /// other attribute types as Preserve or PreserveBody.
        /// </summary>
        static string AnnotationAttributeGroupingKey(HashSet<string> annotationAttributeNames, CustomAttribute attribute)
        {
            var attrType = attribute.AttributeType;
            if (annotationAttributeNames.Contains(attrType.Name))
                return attrType.Name;
            if (AttributeHelpers.IsPreserveAttribute(attrType))
                return "PreserveAttribute";
            if (AttributeHelpers.IsPreserveBodyAttribute(attrType))
                return "PreserveBodyAttribute";
            return null;
        }

        public void RecordSweepInformation(UnityLinkContext context)
        {
            if (!_context.EnableAnalytics)
                return;

            // An owner counts as swept when marking left it unmarked. For example, 4
            // RequireDerived owners of which 1 is unmarked give a swept count of 1.
            _data.attribute_swept_count_require_derived = _requireDerivedAttributeOwners.Count(owner => !context.Annotations.IsMarked(owner));
            _data.attribute_swept_count_require_implementors = _requireImplementorAttributeOwners.Count(owner => !context.Annotations.IsMarked(owner));
            // An AlwaysLinkAssembly owner that is an assembly also counts as marked when only its
            // main module was marked.
            _data.attribute_marked_count_always_link_assembly = _alwaysLinkAssemblyAttributeOwners.Count(owner =>
            {
                if (context.Annotations.IsMarked(owner))
                    return true;
                if (owner is AssemblyDefinition assembly)
                    return context.Annotations.IsMarked(assembly.MainModule);
                return false;
            });
        }

        public void Finish(TinyProfiler2 tinyProfiler, LinkRequest options)
        {
            if (!_context.EnableAnalytics)
                return;

            using var t = tinyProfiler.Section("Analytics");

            // The file always goes to the output directory under the same name.
            var outputPath = _context.OutputDirectory.ToNPath().Combine("analytics.json");
            outputPath.Parent.EnsureDirectoryExists();

            // Under the Copy rule set, a fixed JSON that names only the rule set is written, and
            // no counts or options are added.
            if (_context.RuleSet == RuleSet.Copy)
            {
                outputPath.WriteAllText("{\"DataTable\": { \"option_rule_set\": \"Copy\"} }");
                return;
            }

            // Swept is total minus marked. The marked counts come from RecordDependency for
            // required member and dynamic dependency, and from RecordSweepInformation for always
            // link. With 5 always-link attributes and 3 marked, the swept count is 2.
            _data.attribute_swept_count_required_member = _data.attribute_total_count_required_member - _data.attribute_marked_count_required_member;
            _data.attribute_swept_count_always_link_assembly = _data.attribute_total_count_always_link_assembly - _data.attribute_marked_count_always_link_assembly;
            _data.attribute_swept_count_dynamic_dependency = _data.attribute_total_count_dynamic_dependency - _data.attribute_marked_count_dynamic_dependency;

            _data.unrecognized_reflection_access_core_count = _unrecognizedReflectionCore.Count;
            _data.unrecognized_reflection_access_unity_count = _unrecognizedReflectionUnity.Count;
            _data.unrecognized_reflection_access_user_count = _unrecognizedReflectionUser.Count;
            // Each total is the sum of the three classes. For example, 2 core, 0 Unity and 3 user
            // give 5.
            _data.unrecognized_reflection_access_total_count =
                _data.unrecognized_reflection_access_core_count +
                _data.unrecognized_reflection_access_unity_count +
                _data.unrecognized_reflection_access_user_count;

            _data.recognized_reflection_access_core_count = _recognizedReflectionCore.Count;
            _data.recognized_reflection_access_unity_count = _recognizedReflectionUnity.Count;
            _data.recognized_reflection_access_user_count = _recognizedReflectionUser.Count;
            _data.recognized_reflection_access_total_count =
                _data.recognized_reflection_access_core_count +
                _data.recognized_reflection_access_unity_count +
                _data.recognized_reflection_access_user_count;

            var output = new LinkerAnalyticsOutput { DataTable = _data };

            // Link options are copied into the table before serialization.
            AssignOptionsToDataTable(_data, options);

            // FileMode.Create replaces any analytics.json left by an earlier run.
            using var fs = new FileStream(outputPath, FileMode.Create);
            using var jsonWriter = new Utf8JsonWriter(fs, new JsonWriterOptions { Indented = true });

            // The writer and the serializer options both indent, and properties whose value is
            // null are left out.
            JsonSerializer.Serialize(jsonWriter, output, CreateDefaultOptions());
        }

        static int AttributeCountFor(Dictionary<string, IGrouping<string, (ICustomAttributeProvider, CustomAttribute, string)>> attrs, string attributeName)
        {
            // Returns 0 when no attribute of that name was found.
            return !attrs.TryGetValue(attributeName, out var attr) ? 0 : attr.Count();
        }

        static ICustomAttributeProvider[] OwnersOfAttributesFor(Dictionary<string, IGrouping<string, (ICustomAttributeProvider, CustomAttribute, string)>> attrs, string attributeName)
        {
            // Returns one owner per attribute found, or an empty array when there were none.
            return !attrs.TryGetValue(attributeName, out var attr) ? Array.Empty<ICustomAttributeProvider>() : attr.Select(r => r.Item1).ToArray();
        }

        /// <summary>
        /// Lazily yields the type itself and then its fields, properties, methods and events, in
        /// that order, so attributes on each of them are collected.
        /// </summary>
        static IEnumerable<IMemberDefinition> SelfAndAllMembers(TypeDefinition type)
        {
            yield return type;
            foreach (var fld in type.Fields)
                yield return fld;
            foreach (var prop in type.Properties)
                yield return prop;
            foreach (var meth in type.Methods)
                yield return meth;
            foreach (var @event in type.Events)
                yield return @event;
        }

        public static void AssignOptionsToDataTable(LinkerDataTable dataTable, LinkRequest options)
        {
            // Enum options are stored as their names, not their numbers.
            dataTable.option_rule_set = options.RuleSet.ToString();
            dataTable.option_enable_report = options.EnableReport;
            dataTable.option_enable_snapshot = options.EnableSnapshot;
            dataTable.option_enable_engine_module_stripping = options.EnableEngineModuleStripping;
            dataTable.option_unity_root_strategy = options.UnityRootStrategy.ToString();
            dataTable.option_enable_ildump = options.EnableIldump;
        }

        /// <summary>
        /// Sets each counter to zero before any record call adds to it. Initialize calls this only
        /// when analytics is on and the rule set is not Copy.
        /// </summary>
        public static void InitializeDataTableProperties(LinkerDataTable dataTable)
        {
            dataTable.attribute_marked_count_always_link_assembly = 0;
            dataTable.attribute_swept_count_always_link_assembly = 0;
            dataTable.attribute_total_count_always_link_assembly = 0;
            dataTable.attribute_marked_count_preserve = 0;
            dataTable.attribute_total_count_preserve = 0;
            dataTable.attribute_total_count_preserve_body = 0;
            dataTable.attribute_marked_count_required_member = 0;
            dataTable.attribute_swept_count_required_member = 0;
            dataTable.attribute_total_count_required_member = 0;
            dataTable.attribute_marked_count_require_derived = 0;
            dataTable.attribute_swept_count_require_derived = 0;
            dataTable.attribute_total_count_require_derived = 0;
            dataTable.attribute_marked_count_require_implementors = 0;
            dataTable.attribute_swept_count_require_implementors = 0;
            dataTable.attribute_total_count_require_implementors = 0;
            dataTable.attribute_total_count_required_interface = 0;
            dataTable.attribute_marked_count_require_attribute_usages = 0;
            dataTable.attribute_total_count_require_attribute_usages = 0;
            dataTable.attribute_total_count_dynamic_dependency = 0;
            dataTable.attribute_marked_count_dynamic_dependency = 0;
            dataTable.attribute_swept_count_dynamic_dependency = 0;
            dataTable.assembly_counts_total_in = 0;
            dataTable.assembly_counts_link = 0;
            dataTable.assembly_counts_copy = 0;
            dataTable.assembly_counts_delete = 0;
            dataTable.assembly_counts_total_out = 0;
            dataTable.unresolved_stubbing_total_count = 0;
            dataTable.unresolved_stubbing_missing_interface_method_count = 0;
            dataTable.unresolved_stubbing_missing_abstract_class_method_count = 0;
            dataTable.unresolved_stubbing_missing_type_count = 0;
            dataTable.unresolved_stubbing_missing_method_count = 0;
            dataTable.unrecognized_reflection_access_total_count = 0;
            dataTable.unrecognized_reflection_access_core_count = 0;
            dataTable.unrecognized_reflection_access_unity_count = 0;
            dataTable.unrecognized_reflection_access_user_count = 0;
            dataTable.recognized_reflection_access_total_count = 0;
            dataTable.recognized_reflection_access_core_count = 0;
            dataTable.recognized_reflection_access_unity_count = 0;
            dataTable.recognized_reflection_access_user_count = 0;
            dataTable.link_xml_total_count = 0;
            dataTable.link_xml_embedded_count = 0;
            dataTable.link_xml_embedded_unity_count = 0;
            dataTable.link_xml_embedded_user_count = 0;
            dataTable.link_xml_file_count = 0;
            dataTable.link_xml_assembly_preserve_all_total_count = 0;
            dataTable.link_xml_assembly_preserve_all_unity_count = 0;
            dataTable.link_xml_assembly_preserve_all_core_count = 0;
            dataTable.link_xml_assembly_preserve_all_user_count = 0;
            dataTable.engine_module_total_in = 0;
            dataTable.engine_module_deleted = 0;
            dataTable.engine_module_total_out = 0;
        }

        /// <summary>
        /// A new options object is built on each call.
        /// </summary>
        static JsonSerializerOptions CreateDefaultOptions()
        {
            return new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            };
        }

        /// <summary>
        /// This overload records nothing, so dependencies reported by source and target are not
        /// counted.
        /// </summary>
        void IDependencyRecorder.RecordDependency(object source, object target, bool marked)
        {
        }

        /// <summary>
        /// Each call counts one marking by its reason. Repeated reasons are counted again, so these
        /// are counts of events rather than of distinct members.
        /// </summary>
        void IDependencyRecorder.RecordDependency(object target, in DependencyInfo reason, bool marked)
        {
            if (reason.Source is UnityDependencyInfo attributeDependency)
            {
                // Unity dependency kinds not listed here return without counting anything.
                switch (attributeDependency.Kind)
                {
                    case UnityDependencyKind.PreserveAttribute:
                        _data.attribute_marked_count_preserve = _data.attribute_marked_count_preserve + 1;
                        return;
                    case UnityDependencyKind.RequiredMemberAttribute:
                        _data.attribute_marked_count_required_member = _data.attribute_marked_count_required_member + 1;
                        return;
                    case UnityDependencyKind.RequireDerivedAttribute:
                        _data.attribute_marked_count_require_derived = _data.attribute_marked_count_require_derived + 1;
                        return;
                    case UnityDependencyKind.RequireImplementorsAttribute:
                        _data.attribute_marked_count_require_implementors = _data.attribute_marked_count_require_implementors + 1;
                        return;
                    case UnityDependencyKind.RequireAttributeUsagesAttribute:
                        _data.attribute_marked_count_require_attribute_usages = _data.attribute_marked_count_require_attribute_usages + 1;
                        return;
                    default:
                        return;
                }
            }

            // Reached only when the source is not UnityDependencyInfo. It counts markings caused
            // by dynamic dependencies.
            if (reason.Kind == DependencyKind.DynamicDependency)
                _data.attribute_marked_count_dynamic_dependency = _data.attribute_marked_count_dynamic_dependency + 1;
        }

        /// <summary>
        /// Turns a flags value into the names of the enum members it contains. Members equal to
        /// zero are skipped, and a member is included when it shares any bit with the value. With A
        /// = 1, B = 2 and C = 4, the value 5 gives A and C.
        /// </summary>
        static string[] ToStringArray(Type enumType, int instanceValue)
        {
            var list = new System.Collections.Generic.List<string>();
            foreach (int item in Enum.GetValues(enumType))
            {
                if (item != 0 && (instanceValue & item) != 0)
                {
                    list.Add(Enum.GetName(enumType, item));
                }
            }

            return list.ToArray();
        }
    }
}
