/*
 * Computes which methods, fields and types of the loaded assemblies are reachable from engine
 * entry points, and exposes the result through UsedMethods and UsedFields. Each public Build
 * method seeds FillNodeRecursively with root methods: MonoBehaviour and ScriptableObject message
 * methods, native-header and native-required methods, or a list the caller passes in.
 * FillNodeRecursively walks the IL level by level through FillNodeAndGetNextLevelEntries and
 * GetMethodReferences, following call targets, overrides, interface counterparts and delegate
 * targets. Fields, field types, return types and parameter types collect in shared sets, which
 * ProcessUsedTypes rescans for new roots; the builders repeat that rescan until a pass reports
 * nothing new. Each fill also writes a JSON file, named after its reason, that lists the methods
 * it reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using Mono.Linker;
using NiceIO;
using Unity.Cecil.Awesome;

namespace AlreTro.MethodGraph
{
    /// <summary>
    /// Keeps its state between calls. BuildGraph resets most of that state, while
    /// BuildGraphForUnityNative and BuildGraphForGivenMethods add to whatever graph already exists.
    /// </summary>
    public class DependencyGraph
    {
        private readonly UnityLinkContext context;
        /// <summary>
        /// Candidate types per base class, taken from the context's descriptor lookup and extended
        /// as ProcessUsedTypes finds more.
        /// </summary>
        private readonly List<TypeDefinition> monoBehaviors = new List<TypeDefinition>();
        private readonly List<TypeDefinition> components = new List<TypeDefinition>();
        private readonly List<TypeDefinition> scriptableObjects = new List<TypeDefinition>();

        /// <summary>
        /// The result sets. A method enters usedMethods at the same moment it gets a node in
        /// methodToNode, so the two stay in step.
        /// </summary>
        private readonly HashSet<MethodDefinition> usedMethods = new HashSet<MethodDefinition>();
        private readonly HashSet<FieldDefinition> usedFields = new HashSet<FieldDefinition>();
        private readonly HashSet<TypeDefinition> usedTypes = new HashSet<TypeDefinition>();
        /// <summary>
        /// Root assemblies only. AddMethodWithOverrides searches these for overriding types.
        /// </summary>
        private readonly AssemblyDefinition[] assemblies;
        /// <summary>
        /// Every assembly in the context. Only the native build scans these.
        /// </summary>
        private readonly AssemblyDefinition[] allAssemblies;
        /// <summary>
        /// Guards that stop a type from being seeded twice, or a method body from being scanned
        /// twice, across repeated rescans.
        /// </summary>
        private readonly HashSet<TypeDefinition> processedMonoBehaviors = new HashSet<TypeDefinition>();
        private readonly HashSet<TypeDefinition> processedScriptableObjects = new HashSet<TypeDefinition>();
        private readonly HashSet<MethodDefinition> processedMethods = new HashSet<MethodDefinition>();
        /// <summary>
        /// Exactly one node per reached method. Adding the same method a second time would throw,
        /// which is why every insert is checked against usedMethods first.
        /// </summary>
        private readonly Dictionary<MethodDefinition, MethodGraphNode> methodToNode = new Dictionary<MethodDefinition, MethodGraphNode>();
        /// <summary>
        /// Resolved to an absolute path when the object is constructed, so it depends on the
        /// working directory at that moment.
        /// </summary>
        private readonly NPath logFolder = new NPath("Temp/EditorBuildOutput/MethodGraph").MakeAbsolute();
        private readonly BaseAssemblyResolver resolver;
        private readonly ILogger logger;

        /// <summary>
        /// A placeholder node with no method. Seeds that no other method reached become its direct
        /// children.
        /// </summary>
        private MethodGraphNode Root { get; set; }
        /// <summary>
        /// Mirrors only the direct children of Root. Nodes added deeper in the graph are not added
        /// here.
        /// </summary>
        private ReadableMethodGraphNode ReadableRoot { get; set; }
        
        /// <summary>
        /// Counts rescan passes. It is also embedded in rescan reasons, so each pass writes its own
        /// JSON file; only BuildGraph resets it.
        /// </summary>
        private int reprocessTypesTimes;

        public DependencyGraph(UnityLinkContext context)
        {
            this.context = context;
            assemblies = context.GetRootAssemblies();
            allAssemblies = context.GetAssemblies();
            resolver = context.Resolver;
            logger = context.Logger;
            Root = new MethodGraphNode(null);
            ReadableRoot = new ReadableMethodGraphNode(Root);
        }

        public HashSet<FieldDefinition> UsedFields => usedFields;
        public HashSet<MethodDefinition> UsedMethods => usedMethods;

        /// <summary>
        /// The filter limits which descriptor types seed the walk. Types reached later through
        /// rescans bypass it, because ProcessUsedTypes passes its own filter.
        /// </summary>
        public void BuildGraph(Func<TypeDefinition, bool> filter)
        {
            // Without a resolver nothing is built and the earlier graph state is left untouched.
            if (resolver == null)
            {
                LogWarning("Can not find MonoBehaviors with given assembly folder");
                return;
            }

            usedMethods.Clear();
            methodToNode.Clear();
            usedTypes.Clear();
            processedMethods.Clear();
            processedMonoBehaviors.Clear();
            processedScriptableObjects.Clear();
            reprocessTypesTimes = 0;

            Root = new MethodGraphNode(null);
            ReadableRoot = new ReadableMethodGraphNode(Root);

            // create output folder
            if (!logFolder.DirectoryExists(""))
            {
                Directory.CreateDirectory(logFolder);
            }
            else
            {
                // Reusing the folder clears old contents, so JSON files from an earlier run do not
                // mix with this run's output.
                logFolder.DeleteContents(NiceIO.DeleteMode.Soft);
            }

            // run code
            monoBehaviors.Clear();
            // MonoBehaviours are seeded first so that the component list below can exclude them.
            monoBehaviors.AddRange(context.TypesParseFromDescriptors["UnityEngine.MonoBehaviour"]);
            ProcessUnityMethodsInMonoBehaviors(filter);

            components.Clear();
            // MonoBehaviour derives from Component, so without Except those types would be handled
            // a second time as plain components.
            components.AddRange(context.TypesParseFromDescriptors["UnityEngine.Component"].Except(monoBehaviors));
            ProcessUnityComponents();

            scriptableObjects.Clear();
            scriptableObjects.AddRange(context.TypesParseFromDescriptors["UnityEngine.ScriptableObject"]);
            ProcessUnityScriptableTypes(filter);

            // Each pass may add used types, which can reveal further MonoBehaviours,
            // ScriptableObjects or serializable members, so the loop runs until a pass reports no
            // change.
            while (ProcessUsedTypes())
            {
                reprocessTypesTimes++;
            }

            LogMessage($"Reprocess used types {reprocessTypesTimes} times");
        }

        /// <summary>
        /// Seeds from native-header types and native-required methods across all assemblies.
        /// Nothing is cleared first, so the result merges with any earlier build.
        /// </summary>
        public void BuildGraphForUnityNative()
        {
            if (resolver == null)
            {
                LogWarning("Can not find MonoBehaviors with given assembly folder");
                return;
            }
            
            // Materialized once so that the emptiness check and the later filtering do not
            // re-enumerate every assembly.
            var nativeHeaderTypes = allAssemblies
                .SelectMany(AssemblyHelper.GetNativeHeaderTypes)
                .ToArray();
            
            ProcessNativeHeaderTypes(nativeHeaderTypes);
            
            var nativeRequiredMethods = allAssemblies.SelectMany(AssemblyHelper.GetNativeRequiredMethods).ToArray();

            // The fill reason doubles as the file name, so this run writes
            // NativeRequiredMethods.json.
            FillNodeRecursively(nativeRequiredMethods, "NativeRequiredMethods");
            
            while (ProcessUsedTypes())
            {
                reprocessTypesTimes++;
            }

            LogMessage($"Reprocess used types {reprocessTypesTimes} times");
        }
        
        /// <summary>
        /// Has no resolver check and writes no log line. The given methods are filled under the
        /// caller's reason and then rescanned to a fixed point.
        /// </summary>
        public void BuildGraphForGivenMethods(IEnumerable<MethodDefinition> methods, string reason)
        {
            FillNodeRecursively(methods, reason);
            
            while (ProcessUsedTypes())
            {
                reprocessTypesTimes++;
            }
        }
        
        // fill nodes with all Unity Messages methods in them
        private void ProcessUnityMethodsInMonoBehaviors(Func<TypeDefinition, bool> filter, string prefix = "")
        {
            // Also reached from ProcessUsedTypes after it appends types, so there the list is
            // never empty.
            if (resolver == null || monoBehaviors == null || monoBehaviors.Count == 0)
            {
                LogWarning("Can not find MonoBehaviors with given assembly folder");
                return;
            }

            // Excluding processed types means a rescan seeds only the MonoBehaviours it has just
            // discovered.
            var toProcessBehaviors = monoBehaviors
                .Where(filter)
                .Except(processedMonoBehaviors)
                .ToArray();

            // Adds the types that AssemblyHelper.GetTypeDefinitions yields for each candidate and
            // that IsMonoBehavior accepts.
            var monoBehaviorDerived = toProcessBehaviors.SelectMany(AssemblyHelper.GetTypeDefinitions)
                .Where(AssemblyHelper.IsMonoBehavior);

            var behaviors = toProcessBehaviors.Union(monoBehaviorDerived).ToHashSet();
            // Base MonoBehaviours are added so that message methods declared on a base class are
            // seeded too. ToArray is needed because the set cannot change while it is being
            // enumerated.
            behaviors.UnionWith(behaviors
                .SelectMany(AssemblyHelper.GetBaseTypes)
                .Where(AssemblyHelper.IsMonoBehavior)
                .ToArray()
            );

            var methods = behaviors.SelectMany(AssemblyHelper.GetMonoBehaviorInternalMethods).ToList();

            // With the default empty prefix the reason becomes "_MonoBehaviors", including the
            // leading underscore.
            FillNodeRecursively(methods, prefix+"_MonoBehaviors");

            // Marked only after the fill, so the set records types whose methods have already been
            // seeded.
            processedMonoBehaviors.UnionWith(behaviors);
        }

        private void ProcessUnityComponents()
        {
        }

        private void ProcessUnityScriptableTypes(Func<TypeDefinition, bool> filter, string prefix = "")
        {
            if (resolver == null || scriptableObjects == null || scriptableObjects.Count == 0)
            {
                LogWarning("Can not find ScriptableObjects with given assembly folder");
                return;
            }
            
            // Follows the same pattern as the MonoBehaviour path. Already processed
            // ScriptableObjects are skipped, so a rescan seeds only new ones.
            var toProcessTypes = scriptableObjects
                .Where(filter)
                .Except(processedScriptableObjects)
                .ToArray();
            
            var allTypes = toProcessTypes.SelectMany(AssemblyHelper.GetTypeDefinitions)
                .Where(AssemblyHelper.IsScriptable);

            var allTypesWithSub = toProcessTypes
                .Union(allTypes).ToHashSet();
            // Base ScriptableObject types are included so that inherited internal methods get
            // seeded. As above, ToArray snapshots the set before it is extended.
            allTypesWithSub.UnionWith(allTypesWithSub
                .SelectMany(AssemblyHelper.GetBaseTypes)
                .Where(AssemblyHelper.IsScriptable)
                .ToArray());

            // Methods whose bodies were already scanned are dropped here, which the MonoBehaviour
            // path does not do.
            var methods = allTypesWithSub
                .SelectMany(t => t.Methods.Where(AssemblyHelper.IsScriptableInternalMethod))
                .Except(processedMethods)
                .ToList();

            // An empty prefix gives "ScriptableObjects"; a prefix "X" gives "X_ScriptableObjects".
            var newPrefix = string.IsNullOrEmpty(prefix) ? "ScriptableObjects" : prefix + "_ScriptableObjects";
            FillNodeRecursively(methods, newPrefix);
            
            processedScriptableObjects.UnionWith(allTypesWithSub);
        }

        /// <summary>
        /// An empty input returns early, so no NativeHeaderTypes.json is written in that case.
        /// </summary>
        private void ProcessNativeHeaderTypes(TypeDefinition[] nativeHeaderTypes)
        {
            if (!nativeHeaderTypes.Any())
            {
                return;
            }
            
            // Only types that AssemblyHelper.ShouldPreserveNativeType accepts contribute, and
            // every method they declare becomes a seed.
            var validTypes = nativeHeaderTypes
                .Where(AssemblyHelper.ShouldPreserveNativeType)
                .ToArray();

            var marked = validTypes.SelectMany(t => t.Methods);
            FillNodeRecursively(marked, "NativeHeaderTypes");
        }

        // methodRefs => used methods 
        private bool FillNodeRecursively(IEnumerable<MethodDefinition> methods, string reason)
        {
            // Walks breadth first. Each level holds only methods newly added by the level before
            // it, because FillNodeAndGetNextLevelEntries returns only what it adds to usedMethods.
            // The loop therefore ends once a level adds nothing.
            var methodNames = new HashSet<string>();
            var nextLevelElements = new HashSet<MethodDefinition>(methods);
            // Seeds already in usedMethods are neither rescanned nor listed in the JSON, so a
            // second fill of the same methods yields an empty list.
            nextLevelElements.ExceptWith(usedMethods);
            // Taken before the walk so that the return value tells the caller whether this fill
            // added any new used type.
            var previousUsedTypesCount = usedTypes.Count;
            
            while (nextLevelElements.Any())
            {
                methodNames.UnionWith(nextLevelElements.Select(e => e.FullName));

                var allValidMethods = nextLevelElements;
                nextLevelElements = new HashSet<MethodDefinition>();
                foreach (var curMethod in allValidMethods)
                {
                    nextLevelElements.UnionWith(FillNodeAndGetNextLevelEntries(curMethod));
                }
            }

            // generate file
            var str = string.Join(",", methodNames.Select(m => $"\"{m}\"").ToArray());
            // With reason "R" and methods A and B, this gives {"R":["A","B"]}. A reused reason
            // overwrites the earlier file.
            str = $"{{\"{reason}\":[{str}]}}";
            var outputFolder = logFolder.Combine("MarkAsUsed");
            // Created on every fill so that the write succeeds even on builds that skipped the
            // folder setup in BuildGraph.
            outputFolder.CreateDirectory();
            File.WriteAllText($"{outputFolder}/{reason}.json", str);

            // A new used type is found 
            return usedTypes.Count > previousUsedTypesCount;
        }

        // Scan used types and annotate all Unity methods
        private bool ProcessUsedTypes()
        {
            // Collects the resolved types of every used field plus usedTypes. The HasMethods check
            // drops both types that fail to resolve and types that have no methods.
            var typesReferenced = usedFields.Select(f => f.FieldType)
                .Where(t => t?.Module != null)
                .Select(t => t?.Resolve())
                .Union(usedTypes)
                .Where(t => t?.HasMethods == true)
                .ToArray();

            // MonoBehaviour
            var needProcess = false;
            // Any type in this list that is a MonoBehaviour and has not been processed yet becomes
            // a new seed.
            var unProcessedMonoBehaviors = typesReferenced
                .Where(t => !processedMonoBehaviors.Contains(t) && AssemblyHelper.IsMonoBehavior(t)).ToArray();
            if (unProcessedMonoBehaviors.Any())
            {
                // Appended first because ProcessUnityMethodsInMonoBehaviors reads only
                // monoBehaviors. Its filter then restricts the run to this batch.
                monoBehaviors.AddRange(unProcessedMonoBehaviors);
                // On pass 0 the reason becomes
                // "MonoBehaviors_RescanFromUsedTypes_0_MonoBehaviors".
                ProcessUnityMethodsInMonoBehaviors(
                    t => unProcessedMonoBehaviors.Contains(t),
                    $"MonoBehaviors_RescanFromUsedTypes_{reprocessTypesTimes}");
                // Set regardless of what the fill found, so one more pass always follows a batch
                // of new MonoBehaviours.
                needProcess = true;
            }

            // ScriptableObject
            var unProcessedScriptableObjects = typesReferenced
                .Where(t => !processedScriptableObjects.Contains(t) && AssemblyHelper.IsScriptable(t)).ToArray();
            if (unProcessedScriptableObjects.Any())
            {
                scriptableObjects.AddRange(unProcessedScriptableObjects);
                // On pass 0 the reason becomes
                // "ScriptableObjects_RescanFromUsedTypes_0_ScriptableObjects".
                ProcessUnityScriptableTypes(
                    t => unProcessedScriptableObjects.Contains(t),
                    $"ScriptableObjects_RescanFromUsedTypes_{reprocessTypesTimes}");
                needProcess = true;
            }

            // Serialized fields/properties
            var methodsNeedToBePreserved = typesReferenced
                .SelectMany(t =>
                {
                    if (t.IsSerializable)
                    {
                        return t.Methods.Where(m => m.IsConstructor || m.IsPublic);
                    }
                    
                    //Only add constructors and serialized property for now, needs to be expanded to fields later
                    return t.Methods.Where(m => m.IsConstructor || (m.IsPropertyMethod() && m.GetProperty() != null && m.GetProperty().HasSerializeAttribute()));
                })
                .Where(m => m != null)
                .Except(usedMethods)
                .ToArray();
            
            // When no such method remains, only the MonoBehaviour or ScriptableObject rescans
            // decide whether another pass runs.
            if (!methodsNeedToBePreserved.Any())
            {
                return needProcess;
            }

            // The fill is written first so it always runs. With needProcess on the left, a true
            // value would short-circuit and skip the fill.
            return FillNodeRecursively(methodsNeedToBePreserved,$"RescanFromUsedTypes_{reprocessTypesTimes}") || needProcess;
        }

        // do the following: add it as a node if not exist => find initial used methods => find methodRefs from used methods
        // not recursive to make it more efficient
        private MethodDefinition[] FillNodeAndGetNextLevelEntries(MethodDefinition method)
        {
            // Guards against null entries that reach this method from the worklist.
            if (method == null)
                return Array.Empty<MethodDefinition>();
            
            // Only a seed that no parent has reached gets here. It becomes a top-level node under
            // both roots.
            if (!methodToNode.ContainsKey(method))
            {
                usedMethods.Add(method);
                var treeNode = new MethodGraphNode(method);
                Root.Children.Add(treeNode);
                methodToNode.Add(method, treeNode);
                ReadableRoot.Children.Add(new ReadableMethodGraphNode(treeNode));
            }

            // Checked before the body scan; a true result triggers the enumerator handling further
            // down.
            var isYieldMethod = AssemblyHelper.IsEnumeratorMethod(method);

            // Every field the body touches counts as used, and each field's resolvable type joins
            // usedTypes for the next rescan.
            var fields = GetFieldsFromMethod(method).ToList();
            usedFields.UnionWith(fields);
            usedTypes.UnionWith(fields.Select(f => f.FieldType.Resolve()).Where(t => t != null));
            
            // Return types with no module are skipped.
            if (method.ReturnType?.Module != null)
            {
                usedTypes.Add(method.ReturnType.Resolve());
            }

            if (method.HasParameters)
            {
                // Parameter types with no module, or that fail to resolve, are dropped so that no
                // null enters usedTypes.
                usedTypes.UnionWith(method.Parameters.Select(p =>
                {
                    if (p.ParameterType?.Module == null)
                    {
                        return null;
                    }

                    return p.ParameterType?.Resolve();
                }).Where(t => t != null));
            }

            // Excludes the method itself and anything already used, so recursive calls and
            // repeated calls add nothing new.
            var nextLevelMethodDefinition = GetMethodReferences(method)
                .Select(GetMethodDefinitionFromReference)
                .Where(m => m != null && m != method && !usedMethods.Contains(m))
                .ToList();
            
            if (isYieldMethod)
            {
                // The enumerator's state-machine type is located through the first object the
                // method constructs.
                GetIEnumeratorTypeDefinition(method, out var typeDefinition, out var constructors);

                if (typeDefinition != null)
                {
                    // For IEnumerator MoveNext, it will use all fields inside the type
                    if (typeDefinition.HasFields)
                    {
                        // The state machine's members read these fields outside this method's
                        // body, so all of them are marked. The declaring type added here is the
                        // state machine itself.
                        usedFields.UnionWith(typeDefinition.Fields);
                        usedTypes.UnionWith(typeDefinition.Fields.Select(f => f.DeclaringType)
                            .Where(t => t != null && t.Module != null));
                    }

                    // Adds the state machine's constructors, public methods and virtual methods,
                    // so members such as MoveNext stay reachable.
                    nextLevelMethodDefinition.AddRange(constructors.Except(usedMethods));
                }
            }

            if (nextLevelMethodDefinition.Count == 0)
            {
                return Array.Empty<MethodDefinition>();
            }

            // Always present: either the block above created the node, or an earlier parent added
            // it.
            var parentNode = methodToNode[method];
            var added = new HashSet<MethodDefinition>();
            foreach (var newMethod in nextLevelMethodDefinition)
            {
                // The check runs inside the loop, and usedMethods is updated in the same step. A
                // method listed twice is therefore added only once, which keeps methodToNode.Add
                // from throwing.
                if (newMethod != null && !usedMethods.Contains(newMethod))
                {
                    var node = new MethodGraphNode(newMethod);
                    methodToNode.Add(newMethod, node);
                    parentNode.Children.Add(node);
                    usedMethods.Add(newMethod);
                    added.Add(newMethod);
                }
            }

            return added.ToArray();
        }

        /// <summary>
        /// Uses the first newobj instruction in the body. When its operand is not a
        /// MethodDefinition, both outputs are empty. Otherwise the outputs are the constructed type
        /// and its public, virtual and constructor methods.
        /// </summary>
        private void GetIEnumeratorTypeDefinition(MethodDefinition method, out TypeDefinition typeDefinition,
            out MethodDefinition[] constructors)
        {
            if (!method.HasBody)
            {
                typeDefinition = null;
                constructors = Array.Empty<MethodDefinition>();
                return;
            }
            
            var firstNewObjInstruction = method.Body.Instructions.FirstOrDefault(i => i.OpCode == OpCodes.Newobj);
            if (firstNewObjInstruction == null)
            {
                typeDefinition = null;
                constructors = Array.Empty<MethodDefinition>();
                return;
            }
            
            var constructorDefinition = firstNewObjInstruction.Operand as MethodDefinition;
            if (constructorDefinition != null)
            {
                typeDefinition = constructorDefinition.DeclaringType;
                constructors = typeDefinition.Methods.Where(m => m.IsPublic || m.IsVirtual || m.IsConstructor)
                    .ToArray();
            }
            else
            {
                typeDefinition = null;
                constructors = Array.Empty<MethodDefinition>();
            }
        }

        /// <summary>
        /// Each body is scanned once. A later call for the same method returns an empty array
        /// because processedMethods already holds it.
        /// </summary>
        private MethodDefinition[] GetMethodReferences(MethodDefinition methodDefinition)
        {
            if (!methodDefinition.HasBody || processedMethods.Contains(methodDefinition))
                return Array.Empty<MethodDefinition>();
            
            var body = methodDefinition.Body;
            var instructions = body.Instructions;
            var methodRefsList = new HashSet<MethodReference>();

            for (int i = 0; i < instructions.Count; i++)
            {
                var instruction = instructions[i];
                // The successor is passed along so that two-instruction patterns can be matched;
                // the last instruction gets null.
                var nextIns = i == instructions.Count - 1 ? null : instructions[i + 1];

                AddMethodFromInstruction(instruction, nextIns,methodRefsList);
                // Checks for a typeof-then-AddComponent sequence starting at each index.
                CheckAndAddTypeofUsage(instructions, i);
            }

            // Walks each protected region again, from TryStart through TryEnd. At TryEnd the
            // successor is treated as null, so a pattern that spans the end of the region is not
            // matched. The set removes duplicates of the main scan.
            foreach (var handler in body.ExceptionHandlers)
            {
                // start == end is allowed. It means the instruction accepts an exception parameter. Like `catch (Exception ex)`
                for (var start = handler.TryStart; start != null && start != handler.TryEnd.Next; start = start.Next)
                {
                    var currInstruction = start;
                    var nextIns = start == handler.TryEnd ? null : start.Next;
                    
                    AddMethodFromInstruction(currInstruction, nextIns, methodRefsList);
                }
            }

            // add methods from Interface
            if (methodDefinition.DeclaringType is {HasInterfaces: true})
            {
                // Interface methods whose name and parameters match are added, so the interface
                // slot this method fills also counts as referenced.
                foreach (var interfaceImplementation in methodDefinition.DeclaringType.Interfaces)
                {
                    var type = interfaceImplementation.InterfaceType.Resolve();
                    if (type == null)
                        continue;

                    var methods = type.Methods.Where(m => AssemblyHelper.AreSameMethodWithNameAndParams(m, methodDefinition));
                    
                    methodRefsList.UnionWith(methods);
                }
            }

            // Removes references already in usedMethods, by reference equality with the
            // MethodDefinition entries.
            methodRefsList.ExceptWith(usedMethods);

            // Marked before returning so that a later call on this method takes the early exit.
            processedMethods.Add(methodDefinition);

            // Drops references without a module and references declared on "System." types, then
            // resolves the rest. Those that fail to resolve are discarded.
            return methodRefsList
                .Where(m => m.Module != null && (m.DeclaringType == null || !m.DeclaringType.FullName.StartsWith("System.")))
                .Select(GetMethodDefinitionFromReference)
                .Where(m => m != null)
                .ToArray();
        }

        /// <summary>
        /// This is for supporting UNITY_EDITOR MonoBehaviour Add(typeof(...)) methods
        /// Prevent # error CS5001: Could not find type for: TestTypeofAddComponent
        /// We need to add the `Add` method and Types references here
        /// </summary>
        /// <param name="instructions"></param>
        /// <param name="currentIndex"></param>
        private void CheckAndAddTypeofUsage(Collection<Instruction> instructions, int currentIndex)
        {
            // there are at least 3 instructions in the batch
            if (instructions.Count - currentIndex < 3)
            {
                // For example, with 10 instructions and index 8 only 2 remain, so no triple can
                // start there.
                return;
            }

            var cur = instructions[currentIndex];
            var second = instructions[currentIndex + 1];
            var third = instructions[currentIndex + 2];

            // Matches ldtoken, call, callvirt, which is the shape typeof(T) takes when its result
            // is passed to an instance call.
            if (cur.OpCode != OpCodes.Ldtoken || second.OpCode != OpCodes.Call || third.OpCode != OpCodes.Callvirt)
            {
                return;
            }

            if (cur.Operand is not TypeReference potentialTypeReference)
            {
                return;
            }

            // Only MonoBehaviour types qualify. Any other type ends the check.
            var typeDefinition = potentialTypeReference.Resolve();
            if (!AssemblyHelper.IsMonoBehavior(typeDefinition))
            {
                return;
            }


            if (second.Operand is not MethodReference secondReference || secondReference.Resolve().Name != "GetTypeFromHandle")
            {
                return;
            }
            
            if (third.Operand is not MethodReference methodReference || methodReference.Resolve().Name != "AddComponent")
            {
                return;
            }
            
            // Recording the type in usedTypes lets ProcessUsedTypes seed its message methods on
            // the next pass.
            usedTypes.Add(typeDefinition);
        }

        /// <summary>
        /// Any call, callvirt, stfld or ldftn whose operand is a MethodReference is added along
        /// with its overrides. The successor checks then cover delegate patterns where the target
        /// appears on the next instruction.
        /// </summary>
        private void AddMethodFromInstruction(Instruction instruction, Instruction nextInstruction, ISet<MethodReference> methodRefsList)
        {
            if (instruction.OpCode == OpCodes.Call || instruction.OpCode == OpCodes.Callvirt ||
                instruction.OpCode == OpCodes.Stfld || instruction.OpCode == OpCodes.Ldftn)
            {
                if (instruction.Operand is MethodReference operand)
                    AddMethodWithOverrides(operand,methodRefsList);
            }

            if (nextInstruction == null)
                return;

            // Covers an add_EventHandler call that is followed by loading a function pointer.
            if (instruction.OpCode == OpCodes.Call && nextInstruction.OpCode == OpCodes.Ldftn &&
                instruction.Operand is MethodReference { Name: "add_EventHandler" })
            {
                if (nextInstruction.Operand is MethodReference nextOperand)
                    AddMethodWithOverrides(nextOperand, methodRefsList);
            }
            else if (instruction.OpCode == OpCodes.Dup)
            {
                if (nextInstruction.Operand is MethodReference nextOperand)
                    AddMethodWithOverrides(nextOperand, methodRefsList);
            }
            else if(instruction.OpCode.Name.StartsWith("ldarg") && nextInstruction.OpCode == OpCodes.Ldftn) // Case 1032209, 1046571
            {
                if (nextInstruction.Operand is MethodReference nextOperand)
                    AddMethodWithOverrides(nextOperand, methodRefsList);
            }
        }

        /// <summary>
        /// A reference already in the set returns at once, so the generic and override work runs
        /// only once per reference.
        /// </summary>
        private void AddMethodWithOverrides(MethodReference methodRef, ISet<MethodReference> methodRefs)
        {
            // if exists, skip
            if (!methodRefs.Add(methodRef))
                return;

            if (methodRef.IsGenericInstance)
            {
                // for given type: IList<int>, add it and element method
                // for given type: IList<T>, add it only
                // we need to have both relationship to avoid wrong code stripping
                var genericInstanceMethod = (GenericInstanceMethod) methodRef;
                // Adds the open generic method next to the closed instance, so both forms count as
                // referenced.
                if (genericInstanceMethod.ElementMethod is {})
                {
                    methodRefs.Add(genericInstanceMethod.ElementMethod);
                }
                // MethodReference(T) is in DeclaringType<T>, like: List<T> (T: element)
                // So we need to mark all element in generic
                if (genericInstanceMethod.HasGenericArguments)
                {
                    // Resolves the type arguments and adds them to usedTypes, so a call like
                    // M<Foo>() makes Foo eligible for rescans.
                    var genericElements = genericInstanceMethod.GenericArguments
                        .Where(t => t?.Module != null)
                        .Select(t => t.Resolve());
                    usedTypes.UnionWith(genericElements);
                }

                // it is a method generic.
                if (genericInstanceMethod.HasGenericParameters)
                {
                    // for method generic, it is in DeclaringType<T>
                    var genericElements = genericInstanceMethod.GenericParameters
                        .Select(arg => arg.DeclaringType)
                        .Where(t => t?.Module != null)
                        .Select(arg => arg.Resolve());
                    usedTypes.UnionWith(genericElements);
                }
            }


            // A declaring type that cannot be resolved, or one in a "System." namespace, gets no
            // override search.
            var methodType = methodRef.DeclaringType?.Resolve();
            // no base
            if (methodType == null || methodType.FullName.StartsWith("System."))
                return;

            // Searches only the root assemblies for types that
            // AssemblyHelper.GetBaseTypeOverriders returns for the declaring type.
            var typesNeedProcess = AssemblyHelper.GetBaseTypeOverriders(assemblies, methodType)
                .Where(sub => sub.HasMethods)
                .ToArray();
            
            if (typesNeedProcess.Length == 0)
                return;

            // In those types, methods that match by name and parameters join the set, so a call
            // through a base type also keeps the matching implementations.
            var similarMethodInTypes = typesNeedProcess
                .SelectMany(sub =>
                    sub.Methods.Where(m => AssemblyHelper.AreSameMethodWithNameAndParams(m, methodRef)))
                .Except(usedMethods);

            methodRefs.UnionWith(similarMethodInTypes);
        }

        /// <summary>
        /// A reference without a module yields null, and callers filter that out. Resolve may also
        /// return null when the definition cannot be found.
        /// </summary>
        private static MethodDefinition GetMethodDefinitionFromReference(MethodReference reference)
        {
            // generic or other types from 3rd party
            if (reference.Module != null)
                return reference.Resolve();
            return null;
        }

        /// <summary>
        /// Takes every instruction whose operand is a FieldReference, so loads, stores and address
        /// loads all count. Fields that fail to resolve are dropped.
        /// </summary>
        private static FieldDefinition[] GetFieldsFromMethod(MethodDefinition method)
        {
            if (!method.HasBody)
                return Array.Empty<FieldDefinition>();
            
            return method
                .Body.Instructions
                .Select(f => f.Operand is FieldReference fieldReference ? fieldReference.Resolve() : null)
                .Where(f => f != null)
                .ToArray();
        }

        private void LogMessage(string message)
        {
            // With no logger the message is silently dropped.
            logger?.LogMessage(MessageContainer.CreateInfoMessage(message));
        }

        private void LogWarning(string message)
        {
            // Sent as an info message with a "[Warning]" prefix, not as a separate severity.
            logger?.LogMessage(MessageContainer.CreateInfoMessage($"[Warning] " + message));
        }

        private void LogError(string message, int code)
        {
            logger?.LogMessage(MessageContainer.CreateErrorMessage(message, code));
        }
    }
}
