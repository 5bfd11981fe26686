/*
 * Finds calls to reflection-style APIs in a method body and marks the members those calls would
 * reach. MarkThingsUsedViaReflection scans the body's call and callvirt instructions and pairs
 * each recognized target with a handler. It then evaluates the evaluation stack at that call and
 * hands the resulting loads to the handler. Handlers recover constant arguments: a type from
 * typeof, GetType or castclass, a member name from ldstr, binding flags from an integer constant,
 * and parameter types from an inline Type[] or boxed values. They mark matching members through
 * ReflectionUsageContext, which records each detected usage, or an undetectable one when nothing
 * matched. Call instructions that led to a mark go into a set shared across bodies, which
 * ProcessReflectionDependency later consults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using Mono.Linker;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Comparers;
using AlreTro.MethodGraph;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// One instance serves every method body passed to it; the only state it keeps between bodies
    /// is _recordedInstructions.
    /// </summary>
    public class ReflectionMarking : BaseMarkStepExtension
    {
        public ReflectionMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        { }

        /// <summary>
        /// Holds every call instruction, across all processed bodies, for which at least one member
        /// was marked; it is filled only by ReflectionUsageContext.TraceRecordAndMark and read only
        /// by ProcessReflectionDependency.
        /// </summary>
        private readonly HashSet<Instruction> _recordedInstructions = new HashSet<Instruction>();

        /// <summary>
        /// Private copy of the System.Reflection.BindingFlags values, so the integer constant
        /// pushed before a reflection call can be cast directly and tested bit by bit; for example
        /// the constant 20 reads as Public | Instance.
        /// </summary>
        [Flags]
        private enum BindingFlags
        {
            Default = 0,
            IgnoreCase = 1,
            DeclaredOnly = 2,
            Instance = 4,
            Static = 8,
            Public = 16,
            NonPublic = 32,
            FlattenHierarchy = 64,
            InvokeMethod = 256,
            CreateInstance = 512,
            GetField = 1024,
            SetField = 2048,
            GetProperty = 4096,
            SetProperty = 8192,
            PutDispProperty = 16384,
            PutRefDispProperty = 32768,
            ExactBinding = 65536,
            SuppressChangeType = 131072,
            OptionalParamBinding = 262144,
            IgnoreReturn = 16777216
        }

        private static class BindingFlagsHelpers
        {
            /// <summary>
            /// True only when every bit of check is present in flags. With flags = 20 (Public |
            /// Instance), IsSet(flags, Public) is 20 &amp; 16 = 16, so true, while IsSet(flags,
            /// Static) is 20 &amp; 8 = 0, so false.
            /// </summary>
            public static bool IsSet(BindingFlags flags, BindingFlags check) => (flags & check) == check;
        }

        /// <summary>
        /// Scope created for one reflection call site: handlers report each marked member through
        /// it, and disposing it records the call as undetectable when no handler reported a match.
        /// </summary>
        private class ReflectionUsageContext : IDisposable
        {
            private readonly UnityLinkContext _context;
            public readonly IBodyInspector Inspector;
            private readonly HashSet<Instruction> _recordedInstructions;
            public readonly ReflectionCall ReflectionCall;
            /// <summary>
            /// Set by the first TraceRecordAndMark; Dispose reads it to choose between a detected
            /// and an undetectable record.
            /// </summary>
            private bool _oneOrMoreMatchesFound;
            /// <summary>
            /// Stays null until SetStackEvaluationResult runs and is passed to the tracker as it
            /// is, so a record can carry no stack item.
            /// </summary>
            private DetailedStackItem _stackItem;

            public ReflectionUsageContext(UnityLinkContext context, IBodyInspector inspector, ReflectionCall reflectionCall, HashSet<Instruction> recordedInstructions)
            {
                Inspector = inspector;
                _context = context;
                ReflectionCall = reflectionCall;
                _recordedInstructions = recordedInstructions;
            }

            public void SetStackEvaluationResult(DetailedStackItem stackItem)
            {
                _stackItem = stackItem;
            }

            /// <summary>
            /// Sets the match flag, runs the marking action, then adds the call instruction to the
            /// shared set and records the usage against the calling method, the resolved reflection
            /// API and the marked member. If the action throws, neither the instruction nor the
            /// usage is recorded, although the match flag is already set. Several calls for one
            /// call site are expected; each adds its own detected record while the set keeps one
            /// entry for the instruction.
            /// </summary>
            public void TraceRecordAndMark<T>(T memberToMark, Action mark)
                where T : IMetadataTokenProvider
            {
                _oneOrMoreMatchesFound = true;
                mark();
                _recordedInstructions.Add(ReflectionCall.Instruction);
                _context.ReflectionTracker.RecordDetectedUsage(Inspector.Body.Method, ReflectionCall.ReflectionMethod.Resolve(), memberToMark, ReflectionCall.Instruction, _stackItem);
            }

            /// <summary>
            /// MarkThingsUsedViaReflection wraps every call site in a using block, so this runs
            /// even when stack evaluation fails or the handler returns early; each recognized call
            /// thus ends up recorded as detected or as undetectable.
            /// </summary>
            public void Dispose()
            {
                if (!_oneOrMoreMatchesFound)
                    _context.ReflectionTracker.RecordUndetectableUsage(Inspector.Body.Method, ReflectionCall.ReflectionMethod.Resolve(), ReflectionCall.Instruction, _stackItem);
            }
        }

        /// <summary>
        /// Tells MarkThingsUsedViaReflection whether a call site needs the stack evaluated before
        /// its handler runs.
        /// </summary>
        private enum ReflectionCallHandlingBehavior {
	        NotAReflectionCall,
            WithStackAnalysis,
            DontUseStackAnalysis
        }

        /// <summary>
        /// One recognized call site: the call instruction, its target method reference, the handler
        /// chosen for it and how it is to be handled.
        /// </summary>
        private class ReflectionCall
        {
	        public Instruction Instruction;
	        public MethodReference ReflectionMethod;
	        public Action<ReflectionUsageContext, DetailedStackItem> Handler;
	        public ReflectionCallHandlingBehavior HandlingBehavior;
        }

        /// <summary>
        /// Runs once per method body. Bodies with no recognized call return before any modification
        /// context is built.
        /// </summary>
        public override void MarkThingsUsedViaReflection(MethodBody body)
        {
            var reflectionCalls = CollectReflectionCalls(body);
            if (reflectionCalls == null || reflectionCalls.Count == 0)
                return;


            var anyReflectionCallsAreMarkedForStackAnalysis = reflectionCalls.Any(item => item.HandlingBehavior == ReflectionCallHandlingBehavior.WithStackAnalysis);

			// The context, whose inspector supplies the stack evaluator, is shared by every call
			// site in this body; when it is null the Inspector given to ReflectionUsageContext is
			// null as well.
			var methodModificationContext = anyReflectionCallsAreMarkedForStackAnalysis ? new MethodModificationContext(Context, body.Method, new ModificationAnnotations(Context)) : null;

	        foreach (var reflectionCall in reflectionCalls)
	        {
		        // The shared _recordedInstructions set is passed in, so marks made here become
		        // visible to ProcessReflectionDependency.
		        using (ReflectionUsageContext reflectionUsageContext = new ReflectionUsageContext(Context, methodModificationContext?.Inspector, reflectionCall, _recordedInstructions))
		        {
			        DetailedStackItem stackItem = null;

			        if (anyReflectionCallsAreMarkedForStackAnalysis &&
			            reflectionCall.HandlingBehavior == ReflectionCallHandlingBehavior.WithStackAnalysis)
			        {
						// Evaluates the stack as it stands at the call. Handlers read the
						// resulting Loads in argument order, with the receiver first for instance
						// calls; for Type.GetField(string), Loads[0] is the Type and Loads[1] the
						// name.
						stackItem = methodModificationContext!.Inspector.StackEvaluator.Evaluate(reflectionCall.Instruction);
				        reflectionUsageContext.SetStackEvaluationResult(stackItem);

				        // When evaluation fails the handler is skipped, but continue still leaves
				        // the using block, so Dispose records the call as undetectable.
				        if (stackItem == null)
							continue;
			        }

			        reflectionCall.Handler?.Invoke(reflectionUsageContext, stackItem);
		        }
	        }
        }

        /// <summary>
        /// Walks every instruction of the body in order and keeps the ones CheckReflectionMethod
        /// recognizes, so the list is in IL order and may hold several entries for the same API.
        /// </summary>
        private List<ReflectionCall> CollectReflectionCalls(MethodBody body)
        {
	        List<ReflectionCall> ret = new List<ReflectionCall>();
	        foreach (var item in body.Instructions)
	        {
		        var reflectionCallHandling = CheckReflectionMethod(item);

		        if (reflectionCallHandling is not null)
					ret.Add(reflectionCallHandling);
	        }

	        return ret;
        }

        /// <summary>
        /// Only call and callvirt qualify, so newobj and ldftn are not considered; an operand that
        /// is not a MethodReference is ignored.
        /// </summary>
        private ReflectionCall? CheckReflectionMethod(Instruction instruction)
        {
	        if (instruction.OpCode != OpCodes.Call && instruction.OpCode != OpCodes.Callvirt)
				return null;

	        if (instruction.Operand is not MethodReference method)
		        return null;
	        var reflectionCallHandlingBehavior = IsProcessableReflectionCall(method, out var handler);
	        if (reflectionCallHandlingBehavior == ReflectionCallHandlingBehavior.NotAReflectionCall)
		        return null;

			return new ReflectionCall
			{
				Instruction = instruction,
				ReflectionMethod = method,
				Handler = handler,
				HandlingBehavior = reflectionCallHandlingBehavior
			};
        }

        /// <summary>
        /// Picks a handler by the declaring type's namespace and name and by the method name. For
        /// System.Type, every overload of a listed method shares one handler. Component methods are
        /// also matched on parameter shape, so only overloads taking the member name as a leading
        /// string are accepted. Anything else yields NotAReflectionCall with a null handler.
        /// </summary>
        private ReflectionCallHandlingBehavior IsProcessableReflectionCall(MethodReference method, out Action<ReflectionUsageContext, DetailedStackItem>? handler)
        {
            if (method.DeclaringType.Name == "Type" && method.DeclaringType.Namespace == "System")
            {
                // Each method name listed here covers all of its overloads;
                // ProcessReflectionGetter and ProcessGetMemberCollection tell the overloads apart
                // later by parameter count.
                switch (method.Name)
                {
                    case "IsAssignableFrom":
                        handler = ProcessIsAssignableFrom;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetConstructor":
                        handler = ProcessGetConstructor;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetEvent":
                        handler = ProcessGetEvent;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetField":
                        handler = ProcessGetField;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetMethod":
                        handler = ProcessGetMethod;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetProperty":
                        handler = ProcessGetProperty;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetNestedTypes":
                        handler = ProcessGetNestedTypes;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetEvents":
                        handler = ProcessGetEvents;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetFields":
                        handler = ProcessGetFields;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetProperties":
                        handler = ProcessGetProperties;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetMethods":
                        handler = ProcessGetMethods;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetMember":
                        handler = ProcessGetMember;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    case "GetConstructors":
                        handler = ProcessGetConstructors;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                }
            }
            else if (method.DeclaringType.Name == "TypeDescriptor" && method.DeclaringType.Namespace == "System.ComponentModel")
            {
                // Every GetConverter overload goes to ProcessGetTypeConverter, which reads only
                // the first argument.
                if (method.Name == "GetConverter")
                {
                    handler = ProcessGetTypeConverter;
                    return ReflectionCallHandlingBehavior.WithStackAnalysis;
                }
            }
            else if (method.DeclaringType.Name == "Delegate" && method.DeclaringType.Namespace == "System")
            {
                // All CreateDelegate overloads are accepted here; ProcessCreateDelegate filters
                // them by parameter shape.
                if (method.Name == "CreateDelegate")
                {
                    handler = ProcessCreateDelegate;
                    return ReflectionCallHandlingBehavior.WithStackAnalysis;
                }
            }
            else if (method.DeclaringType.Name == "Activator" && method.DeclaringType.Namespace == "System")
            {
                // All CreateInstance overloads go to ProcessCreateInstance, which acts only on the
                // generic parameterless overload and on single-argument ones.
                if (method.Name == "CreateInstance")
                {
                    handler = ProcessCreateInstance;
                    return ReflectionCallHandlingBehavior.WithStackAnalysis;
                }
            }
            else if (method.DeclaringType?.Module != null && AssemblyHelper.IsComponent(method.DeclaringType.Resolve()))
            {
                switch (method.Name)
                {
                    // Every overload is accepted and ProcessGetMethod reads the name from the
                    // second load. For InvokeRepeating("Tick", 1f, 2f), the three-parameter branch
                    // finds no parameter types and keeps Default flags, so only parameterless
                    // methods named Tick match.
                    case "Invoke":
                    case "InvokeRepeating":
                        handler = ProcessGetMethod;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    // CancelInvoke() with no arguments leaves only the receiver on the stack, so
                    // ProcessReflectionGetter logs a message and returns without marking.
                    case "CancelInvoke":
                        handler = ProcessGetMethod;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    // Only the IsInvoking(string) overload is accepted; other IsInvoking overloads
                    // end as NotAReflectionCall.
                    case "IsInvoking" when method.HasParameters && method.Parameters.Count == 1 && method.Parameters[0].ParameterType.FullName == "System.String":
                        handler = ProcessGetMethod;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    // A leading string is accepted only for the (string) and (string, object)
                    // shapes; any other shape breaks out of the switch and is not treated as a
                    // reflection call.
                    case "StartCoroutine" when method.HasParameters && method.Parameters.Any() && method.Parameters[0].ParameterType.FullName == "System.String":
                    {
                        if (method.Parameters.Count == 1)
                        {
                            handler = ProcessGetMethod;
                            return ReflectionCallHandlingBehavior.WithStackAnalysis;
                        }

                        if (method.Parameters.Count == 2 && method.Parameters[1].ParameterType.FullName == "System.Object")
                        {
                            handler = ProcessGetMethod;
                            return ReflectionCallHandlingBehavior.WithStackAnalysis;
                        }

                        break;
                    }
                    case "StopCoroutine" when method.HasParameters && method.Parameters.Count == 1 && method.Parameters[0].ParameterType.FullName == "System.String":
                        handler = ProcessGetMethod;
                        return ReflectionCallHandlingBehavior.WithStackAnalysis;
                    // The SendMessage family goes to ProcessReflectionMethod, which compares
                    // parameter counts only. When the second argument's best-known item is a box
                    // or ldstr, each box or ldstr from there up to the call adds one entry, so a
                    // single boxed value lets only one-parameter methods of that name match.
                    case "SendMessageUpwards":
                    case "BroadcastMessage":
                    case "SendMessage":
                    {
                        if (!method.HasParameters || !method.Parameters.Any() || method.Parameters[0].ParameterType.FullName != "System.String")
                            break;

                        if (method.Parameters.Count == 1)
                        {
                            handler = ProcessReflectionMethod;
                            return ReflectionCallHandlingBehavior.WithStackAnalysis;
                        }

                        if (method.Parameters.Count == 2 && method.Parameters[1].ParameterType.FullName == "System.Object")
                        {
                            handler = ProcessReflectionMethod;
                            return ReflectionCallHandlingBehavior.WithStackAnalysis;
                        }

                        if (method.Parameters.Count == 3 &&
                            method.Parameters[1].ParameterType.FullName == "System.Object" &&
                            method.Parameters[2].ParameterType.FullName == "UnityEngine.SendMessageOptions")
                        {
                            handler = ProcessReflectionMethod;
                            return ReflectionCallHandlingBehavior.WithStackAnalysis;
                        }

                        if (method.Parameters.Count == 2 && method.Parameters[1].ParameterType.FullName == "UnityEngine.SendMessageOptions")
                        {
                            handler = ProcessReflectionMethod;
                            return ReflectionCallHandlingBehavior.WithStackAnalysis;
                        }

                        break;
                    }
                }
            }
            else if (method.DeclaringType.Name == "MonoBehaviour" && method.Name.Equals("Invoke"))
            {
                handler = ProcessGetMethod;
                return ReflectionCallHandlingBehavior.WithStackAnalysis;
            }

            // Any method not matched above ends here, including recognized names whose parameter
            // shape was rejected by a break.
            handler = null;
            return ReflectionCallHandlingBehavior.NotAReflectionCall;
        }

        /// <summary>
        /// Both the return value and value are true for a call instruction that led to at least one
        /// mark, and both are false otherwise, so only bodies already passed to
        /// MarkThingsUsedViaReflection can yield true.
        /// </summary>
        public override bool ProcessReflectionDependency(MethodBody body, Instruction instruction, out bool value)
        {
            if (_recordedInstructions.Contains(instruction))
            {
                value = true;

                return true;
            }

            value = false;

            return false;
        }

        /// <summary>
        /// Shared logic for single-member lookups. It resolves the target type from the first load.
        /// It then reads the member name, binding flags and parameter types from the remaining
        /// loads according to the reflection method's parameter count. Predicates the recovered
        /// data cannot support are dropped, and the result goes to MarkMembersInType. Any argument
        /// that is not a recognizable constant ends processing without marking, which leaves the
        /// call recorded as undetectable.
        /// </summary>
        void ProcessReflectionGetter<T>(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem,
            Func<TypeDefinition, IEnumerable<T>> getMembers,
            Func<BindingFlags, T, bool>? bindingFlagsMatch,
            Func<T, bool>? isPublic,
            Func<List<TypeReference>, T, bool>? parameterTypesMatch,
            Action<T> markMatch)
            where T : IMemberDefinition
        {
            // A null Loads passes this check and is handled by the empty-array fallback below.
            if (stackItem.Loads?.Count == 0)
            {
                Console.WriteLine("Unable to process reflection call because there are not enough loads on the stackItem, found 0");
                return;
            }

            var loads = stackItem.Loads?.Select(item => (DetailedStackItem)item).ToArray() ?? Array.Empty<DetailedStackItem>();

            if (loads.Length == 0)
                return;

            // The first load is the receiver Type; considerLoadType lets a plain local, parameter
            // or field load stand for its declared type when no typeof, GetType or castclass
            // source is found.
            var typeUsedInCall = DetermineType(reflectionContext.Inspector, loads[0], true)?.Resolve();

            if (typeUsedInCall is null)
                return;

            // Because this constant is false, MarkMembersInType receives null for isPublic, so
            // visibility is filtered only through bindingFlagsMatch, and only where that predicate
            // survives.
            const bool onlyFindPublicInMatchedType = false;
            string memberName;
            // Default (0) sets none of Public, NonPublic, Static or Instance, and with it the
            // four-way flag predicates below accept every member, so a branch that never reads
            // flags does not filter by visibility.
            var bindingFlags = BindingFlags.Default;
            var parameterTypes = new List<TypeReference>();
            var reflectionCall = reflectionContext.ReflectionCall.ReflectionMethod;

            // Five parameters: the loads are the receiver, the name, the flags, a fourth argument
            // that is not read, and the Type[] in loads[4].
            if (reflectionCall.HasParameters && reflectionCall.Parameters.Count == 5)
            {
                if (loads.Length < 5)
                {
                    Console.WriteLine($"Unable to process reflection call {reflectionCall.FullName} because there are not enough loads on the stack, needs 5, found {loads.Length}");
                    return;
                }

                if (!GetNameFromLoad(loads[1], out memberName))
                {
                    return;
                }

                // A null or empty name matches no member, so processing stops.
                if (String.IsNullOrEmpty(memberName))
                {
                    return;
                }

                if (!GetBindingFlagsFromLoad(loads[2], out bindingFlags))
                {
                    return;
                }

                var bestKnownStackItem = loads[4].Inspections.BestKnownStackItem;

				// GetTypesInNewArr fails when the array length is not a constant or the stored
				// entries do not add up to it, and then nothing is marked.
				if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem)bestKnownStackItem, stackItem, parameterTypes))
                {
                    return;
                }
            }
            else if (reflectionCall.HasParameters && reflectionCall.Parameters.Count == 4)
            {
                if (loads.Length < 4)
                {
                    Console.WriteLine($"Unable to process reflection call because there are not enough loads on the stack, needs 4, found {loads.Length}");
                    return;
                }

                if (!GetBindingFlagsFromLoad(loads[1], out bindingFlags))
                {
                    return;
                }

	            var bestKnownStackItem = loads[3].Inspections.BestKnownStackItem;

				if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem)bestKnownStackItem, stackItem, parameterTypes))
                {
                    return;
                }

                memberName = ".ctor";
            }
            // This must be GetMethod or maybe GetProperty
            else if (reflectionCall.HasParameters && reflectionCall.Parameters.Count == 3)
            {
                // Four loads are needed: the receiver plus three arguments.
                if (loads.Length < 4)
                {
                    Console.WriteLine($"Unable to process reflection call because there are not enough loads on the stack, needs 4, found {loads.Length}");
                    return;
                }

				if (!GetNameFromLoad(loads[1], out memberName))
		        {
			        return;
		        }

		        if (String.IsNullOrEmpty(memberName))
		        {
			        return;
		        }

                // If neither check below succeeds, parameterTypes stays empty and bindingFlags
                // stays Default, so a predicate comparing parameter counts accepts only members
                // without parameters.
                var bestKnownStackItem = loads[3].Inspections.BestKnownStackItem;

				// A newarr in the last argument supplies the parameter types; flags are never read
				// in this branch, so the flag predicate is dropped.
				if (loads[3].HasInstruction && bestKnownStackItem.Item.IsNewArr())
                {
	                if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem)bestKnownStackItem, stackItem, parameterTypes))
                    {
                        return;
                    }

					bindingFlagsMatch = null;
                }

                // A box or ldstr in the second argument followed by an int32 constant is read as a
                // value plus an integer option. The types of each box or ldstr up to the call
                // become the parameter types, so one boxed value gives one entry.
                bestKnownStackItem = loads[2].Inspections.BestKnownStackItem;

				if (loads[2].HasInstruction && (bestKnownStackItem.Item.IsBox() || bestKnownStackItem.Item.IsLdStr()) && loads[3].Inspections.BestKnownStackItem.Item.IsLdcInt32())
                {
	                if (!GetTypesInObject(reflectionContext, (DetailedStackItem)bestKnownStackItem, stackItem, parameterTypes))
                    {
                        return;
                    }

	                bindingFlagsMatch = null;
                }
            }
            else if (reflectionCall.HasParameters && reflectionCall.Parameters.Count == 2)
            {
                if (loads.Length < 3)
                {
                    Console.WriteLine($"Unable to process reflection call because there are not enough loads on the stack, needs 3, found {loads.Length}");
                    return;
                }

				if (!GetNameFromLoad(loads[1], out memberName))
		        {
			        return;
		        }

		        if (String.IsNullOrEmpty(memberName))
		        {
			        return;
		        }

                // The result is ignored; when loads[2] is not an integer constant, bindingFlags
                // stays Default.
                GetBindingFlagsFromLoad(loads[2], out bindingFlags);

                var bestKnownStackItem = loads[2].Inspections.BestKnownStackItem;

				if (loads[2].HasInstruction && bestKnownStackItem.Item.IsNewArr())
                {
	                if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem)bestKnownStackItem, stackItem, parameterTypes))
	                {
		                return;
	                }

					bindingFlagsMatch = null;
				}
                else
                {
					if (loads[2].HasInstruction)
                    {
						if (bestKnownStackItem.Item.IsBox() || bestKnownStackItem.Item.IsLdStr())
                        {
	                        if (!GetTypesInObject(reflectionContext, (DetailedStackItem)bestKnownStackItem, stackItem, parameterTypes))
		                        return;

							bindingFlagsMatch = null;
						}
                        else
                        {
	                        // The second argument is some other known instruction, usually the
	                        // flags constant, so flags are kept and parameter types are not
	                        // compared. GetMethod("Run", 20) therefore keeps only public instance
	                        // methods named Run, whatever their parameters.
	                        parameterTypesMatch = null;
                        }
                    }
                    else
                    {
	                    // No instruction is known for the second argument, so the flags stay
	                    // Default and only the name filters members.
	                    parameterTypesMatch = null;
                    }
                }
            }
            else
            {
                // Zero or one parameter: loads[1] is either a name, as in GetField("x"), or a
                // Type[] for a constructor lookup, so a string is tried first and a newarr second.
                if (loads.Length < 2)
                {
                    Console.WriteLine($"Unable to process reflection call because there are not enough loads on the stack, needs 2, found {loads.Length}");
                    return;
                }

				if (!GetNameFromLoad(loads[1], out memberName))
		        {
			        var bestKnownStackItem = loads[1].Inspections.BestKnownStackItem;

					if (loads[1].HasInstruction && bestKnownStackItem.Item.IsNewArr())
                    {
	                    if (!GetTypesInNewArr(reflectionContext, (DetailedStackItem)bestKnownStackItem, stackItem, parameterTypes))
	                    {
		                    return;
	                    }

					    memberName = ".ctor";
                    }
			        else
                    {
				        return;
                    }
		        }
                else
                {
					// A name alone matches every overload with that name, whatever its parameters.
					parameterTypesMatch = null;
                }

		        // This shape carries no flags, so they are not checked.
		        bindingFlagsMatch = null;
            }

            MarkMembersInType(reflectionContext, getMembers,
                bindingFlagsMatch,
                onlyFindPublicInMatchedType ? isPublic : null,
                parameterTypesMatch,
                markMatch,
                typeUsedInCall,
                bindingFlags,
                parameterTypes,
                memberName);
        }

        /// <summary>
        /// Each constructor must pass the flag test and have exactly the collected parameter types,
        /// compared with TypeComparisonMode.Exact; every match is marked as indirectly called.
        /// </summary>
        void ProcessGetConstructor(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessReflectionGetter(reflectionContext,
                stackItem,
                t => t.Methods.Where(m => m.IsConstructor),
                (bindingFlags, method) =>
                {
                    // Accepts a member when any of the four visibility and kind pairs agrees with
                    // the flags. Public | Instance (20) lets only public instance members pass,
                    // and NonPublic | Static (40) only non-public static ones. When none of
                    // Public, NonPublic, Static and Instance is set, every member passes.
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;

                    return false;
                },
                method => method.IsPublic,
                (parameterTypes, method) =>
                {
                    // A count mismatch rejects the member before any types are compared; an empty
                    // list matches only parameterless constructors.
                    if (parameterTypes.Count != method.Parameters.Count)
                        return false;

                    for (int i = 0; i < parameterTypes.Count; ++i)
                    {
                        if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], method.Parameters[i].ParameterType,
                            TypeComparisonMode.Exact))
                            return false;
                    }

                    return true;
                },
                method => MarkIndirectlyCalledMethod(method, UnityDependencyInfo.Todo, method));

        /// <summary>
        /// Events are matched by name alone, because both the flag predicate and the parameter
        /// predicate accept everything.
        /// </summary>
        void ProcessGetEvent(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessReflectionGetter(reflectionContext,
                stackItem,
                t => t.Events,
                (ReflectionMarking.BindingFlags bindingFlags, EventDefinition evt) =>
                {
                    return true;
                },
                evt => evt.AddMethod?.IsPublic ?? false,
                (parameterTypes, evt) =>
                {
                    return true;
                },
                evt => MarkEvent(evt, UnityDependencyInfo.Todo));

        /// <summary>
        /// Fields use the same four-way flag test as methods; the parameter predicate accepts any
        /// field, so only the name and the flags filter them.
        /// </summary>
        void ProcessGetField(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessReflectionGetter(reflectionContext, stackItem,
                t => t.Fields,
                (bindingFlags, field) =>
                {
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
                        return true;
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !field.IsStatic)
                        return true;
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !field.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !field.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !field.IsStatic)
                        return true;
                    return false;
                },
                field => field.IsPublic,
                (parameterTypes, field) => true,
                field => MarkField(field, UnityDependencyInfo.Todo));

        /// <summary>
        /// Works like the constructor lookup but over all methods, constructors included, comparing
        /// each parameter type with TypeComparisonMode.FromMostPreciseToLessPrecise.
        /// </summary>
        void ProcessGetMethod(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessReflectionGetter(reflectionContext, stackItem,
                t => t.Methods,
                (bindingFlags, method) =>
                {
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;

                    return false;
                },
                method => method.IsPublic,
                (parameterTypes, method) =>
                {
                    if (parameterTypes.Count != method.Parameters.Count)
                        return false;

                    for (int i = 0; i < parameterTypes.Count; ++i)
                    {
                        if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], method.Parameters[i].ParameterType,
                            TypeComparisonMode.FromMostPreciseToLessPrecise))
                            return false;
                    }

                    return true;
                },
                method => MarkIndirectlyCalledMethod(method, UnityDependencyInfo.Todo, method));

        /// <summary>
        /// Like ProcessGetMethod, but parameter types are compared by count only, so an entry whose
        /// type could not be determined still counts as one parameter.
        /// </summary>
        void ProcessReflectionMethod(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessReflectionGetter(reflectionContext, stackItem,
                t => t.Methods,
                (bindingFlags, method) =>
                {
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;
                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                        return true;

                    if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                        BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                        return true;

                    return false;
                },
                method => method.IsPublic,
                (parameterTypes, method) => parameterTypes.Count == method.Parameters.Count,
                method => MarkIndirectlyCalledMethod(method, UnityDependencyInfo.Todo, method));

        /// <summary>
        /// Properties match by name and, for indexers, by exact index parameter types; flags are
        /// not checked. A match marks the property and then each existing accessor through its own
        /// TraceRecordAndMark, so one property can produce up to three detected records.
        /// </summary>
        void ProcessGetProperty(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessReflectionGetter(reflectionContext,
                stackItem,
                t => t.Properties,
                (bindingFlags, property) =>
                {
                    return true;
                },
                prop => (prop.GetMethod != null && prop.GetMethod.IsPublic) || (prop.SetMethod != null && prop.SetMethod.IsPublic),
                (parameterTypes, property) =>
                {
                    // For a property without index parameters and no collected types, both counts
                    // are zero and it matches.
                    if (parameterTypes.Count != property.Parameters.Count)
                        return false;

                    for (int i = 0; i < parameterTypes.Count; ++i)
                    {
                        if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], property.Parameters[i].ParameterType,
                            TypeComparisonMode.Exact))
                            return false;
                    }

                    return true;
                },
                 property =>
                {
                    MarkProperty(property, UnityDependencyInfo.Todo);
                    if (property.GetMethod != null)
                        reflectionContext.TraceRecordAndMark(property.GetMethod, () => MarkIndirectlyCalledMethod(property.GetMethod, UnityDependencyInfo.Todo, property.GetMethod));
                    if (property.SetMethod != null)
                        reflectionContext.TraceRecordAndMark(property.SetMethod, () => MarkIndirectlyCalledMethod(property.SetMethod, UnityDependencyInfo.Todo, property.SetMethod));
                });

        /// <summary>
        /// Handles only CreateDelegate overloads with more than two parameters, none of them of
        /// type System.Reflection.MethodInfo. The type comes from the second argument and the
        /// method name from the string in the third. Every method with that name on that type is
        /// marked, with no base-type walk and no parameter check.
        /// </summary>
        void ProcessCreateDelegate(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
            var reflectionCall = reflectionContext.ReflectionCall.ReflectionMethod;
            if (reflectionCall.HasParameters && reflectionCall.Parameters.Count > 2)
            {
                if (!reflectionCall.Parameters.Any(p => IsReflectionType(p.ParameterType, "MethodInfo")))
                {
                    var declaredType = DetermineType(reflectionContext.Inspector, loads[1], true)?.Resolve();
                    if (declaredType is null)
                        return;

                    if (!DetermineStringValue(loads[2], out var methodName))
                        return;

                    if (String.IsNullOrEmpty(methodName))
                        return;

                    foreach (var method in declaredType.Methods)
                    {
                        if (method.Name == methodName)
                        {
                            reflectionContext.TraceRecordAndMark(method, () => MarkIndirectlyCalledMethod(method, UnityDependencyInfo.Todo, method));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles two shapes. In the generic CreateInstance&lt;T&gt;() with no parameters, the
        /// type is the generic argument; in a single-parameter overload, it comes from the first
        /// load. The type and its default constructor are marked together; any other overload marks
        /// nothing and is recorded as undetectable.
        /// </summary>
        void ProcessCreateInstance(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            var reflectionCall = reflectionContext.ReflectionCall.ReflectionMethod;
            if (!reflectionCall.HasParameters && reflectionCall is GenericInstanceMethod genericMethod && genericMethod.GenericArguments.Count == 1)
            {
                var typeToMark = genericMethod.GenericArguments[0]?.Resolve();
                if (typeToMark != null)
                {
                    reflectionContext.TraceRecordAndMark(typeToMark, () =>
                    {
                        MarkType(typeToMark, UnityDependencyInfo.Todo, typeToMark);
                        MarkDefaultConstructor(typeToMark, UnityDependencyInfo.Todo, typeToMark);
                    });
                }

                return;

            }

            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
            if (reflectionCall.Parameters.Count == 1)
            {
                // Without considerLoadType, only a typeof, MakeGenericType, GetType or castclass
                // source yields a type here.
                var typeToMark = DetermineType(reflectionContext.Inspector, loads[0])?.Resolve();
                if (typeToMark != null)
                {
                    reflectionContext.TraceRecordAndMark(typeToMark, () =>
                    {
                        MarkType(typeToMark, UnityDependencyInfo.Todo, typeToMark);
                        MarkDefaultConstructor(typeToMark, UnityDependencyInfo.Todo, typeToMark);
                    });
                }

                return;
            }
        }

        /// <summary>
        /// Public fields of the type and of each base type are marked; visibility is the only
        /// filter.
        /// </summary>
        void ProcessGetFields(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessGetMemberCollection(reflectionContext, stackItem,
                type => type.Fields,
                method => method.IsPublic,
                f => MarkField(f, UnityDependencyInfo.Todo),
                true);

        /// <summary>
        /// Properties count as public when they have a public getter or setter; each is marked
        /// along with both accessors, across the whole base-type chain, under one detected record.
        /// </summary>
        void ProcessGetProperties(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            ProcessGetMemberCollection(reflectionContext, stackItem,
                t => t.Properties,
                p => ((p.GetMethod != null) && p.GetMethod.IsPublic) || ((p.SetMethod != null) && p.SetMethod.IsPublic),
                p =>
                {
                    MarkProperty(p, UnityDependencyInfo.Todo);
                    if (p.GetMethod != null)
                        MarkIndirectlyCalledMethod(p.GetMethod, UnityDependencyInfo.Todo, p.GetMethod);
                    if (p.SetMethod != null)
                        MarkIndirectlyCalledMethod(p.SetMethod, UnityDependencyInfo.Todo, p.SetMethod);
                },
                true);
        }

        /// <summary>
        /// An event counts as public when its add accessor exists and is public.
        /// </summary>
        void ProcessGetEvents(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessGetMemberCollection(reflectionContext, stackItem,
                t => t.Events,
                m => m.AddMethod != null && m.AddMethod.IsPublic,
                e => MarkEvent(e, UnityDependencyInfo.Todo),
                true);

        /// <summary>
        /// Constructors come from the type itself only, since includeBaseTypes is false.
        /// </summary>
        void ProcessGetConstructors(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessGetMemberCollection(reflectionContext, stackItem,
                t => t.Methods.Where(m => m.IsConstructor),
                m => m.IsPublic,
                m => MarkIndirectlyCalledMethod(m, UnityDependencyInfo.Todo, m),
                false);

        /// <summary>
        /// Public methods other than constructors, taken from the type and all its resolvable
        /// bases.
        /// </summary>
        void ProcessGetMethods(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessGetMemberCollection(reflectionContext, stackItem,
                t => t.Methods.Where(m => !m.IsConstructor),
                m => m.IsPublic,
                m => MarkIndirectlyCalledMethod(m, UnityDependencyInfo.Todo, m),
                true);

        /// <summary>
        /// Only methods and fields are considered, so properties, events and nested types with the
        /// requested name are not marked. Methods need exact parameter types when types were
        /// collected, while fields always pass the parameter test.
        /// </summary>
        void ProcessGetMember(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessReflectionGetter(reflectionContext, stackItem,
                t => t.Methods.Cast<IMemberDefinition>().Concat(t.Fields),
                (bindingFlags, member) =>
                {
                    if (member is MethodDefinition method)
                    {
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                            return true;
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == method.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                            return true;
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == method.IsStatic)
                            return true;
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !method.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !method.IsStatic)
                            return true;
                        return false;
                    }

                    if (member is FieldDefinition field)
                    {
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
                            return true;
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Public) == field.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !field.IsStatic)
                            return true;
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !field.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Static) == field.IsStatic)
                            return true;
                        if (BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.NonPublic) == !field.IsPublic &&
                            BindingFlagsHelpers.IsSet(bindingFlags, BindingFlags.Instance) == !field.IsStatic)
                            return true;
                        return false;
                    }

                    // Unreachable for the members getMembers yields here, which are all methods or
                    // fields; the same holds for the throws below.
                    throw new ArgumentException($"Unhandled member {member}");
                },
                member =>
                {
	                if (member is MethodDefinition method)
						return method.IsPublic;
	                if (member is FieldDefinition field)
						return field.IsPublic;

	                throw new ArgumentException($"Unhandled member {member}");
                },
                (parameterTypes, member) =>
                {
                    if (member is MethodDefinition method)
                    {
                        if (parameterTypes.Count != method.Parameters.Count)
                            return false;

                        for (int i = 0; i < parameterTypes.Count; ++i)
                        {
                            if (!TypeReferenceEqualityComparer.AreEqual(parameterTypes[i], method.Parameters[i].ParameterType, TypeComparisonMode.Exact))
                                return false;
                        }

                        return true;
                    }

                    if (member is FieldDefinition field)
	                    return true;

                    throw new ArgumentException($"Unhandled member {member}");
                },
                member =>
                {
                    if (member is MethodDefinition method)
                        MarkIndirectlyCalledMethod(method, UnityDependencyInfo.Todo, method);
                    else if (member is FieldDefinition field)
                        MarkField(field, UnityDependencyInfo.Todo);
                    else
                        throw new ArgumentException($"Unhandled member {member}");
                });

        /// <summary>
        /// Public nested types of the type itself only; base types are not walked.
        /// </summary>
        void ProcessGetNestedTypes(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem) =>
            ProcessGetMemberCollection(reflectionContext, stackItem,
                t => t.NestedTypes,
                t => t.IsNestedPublic,
                t => MarkType(t, UnityDependencyInfo.Todo, t),
                false);

        /// <summary>
        /// Matches on namespace and simple name, so "MethodInfo" matches only
        /// System.Reflection.MethodInfo.
        /// </summary>
        private static bool IsReflectionType(TypeReference type, string expectedName)
        {
            return type.Namespace == "System.Reflection" && type.Name == expectedName;
        }

        /// <summary>
        /// Shared logic for the collection calls. The receiver type comes from the first load, and
        /// every member isPublic accepts is marked, walking base types when includeBaseTypes is
        /// set. An array type also gets System.Array's public members. A generic parameter, or a
        /// type that cannot be resolved, stops processing, so the call is undetectable unless the
        /// array step marked something.
        /// </summary>
        void ProcessGetMemberCollection<T>(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem,
            Func<TypeDefinition, IEnumerable<T>> getMembers,
            Func<T, bool> isPublic,
            Action<T> markMember,
            bool includeBaseTypes) where T : IMetadataTokenProvider
        {
            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
            var typeValueItem = DetermineType(reflectionContext.Inspector, loads[0]);
            if (typeValueItem is { IsArray: true })
            {
                // Resolves the core library referenced by the array type's module. When that
                // assembly's main module has exported types, as a forwarding facade does, this is
                // repeated once from its own core library reference before System.Array is looked
                // up.
                var systemReferences = Context.Resolve(typeValueItem.Module.TypeSystem.CoreLibrary);

                if (systemReferences.MainModule.HasExportedTypes)
                    systemReferences = Context.Resolve(systemReferences.MainModule.TypeSystem.CoreLibrary);

                var arrayTypeDef = systemReferences.MainModule.GetType("System.Array");

                // For array types, always go for the methods we know implemented on System.Array.
                foreach (var member in getMembers(arrayTypeDef.Resolve()))
                {
                    if (isPublic(member))
                        reflectionContext.TraceRecordAndMark(member, () => markMember(member));
                }
            }

            if (typeValueItem is GenericParameter)
            {
                // We can't mark members on a type parameter, but we can track the reflection usage.
                return;
            }

            // The loop ends when a type has no resolvable base, or after the first level when
            // includeBaseTypes is false.
            while (typeValueItem != null)
            {
                var typeDef = typeValueItem.Resolve();
                if (typeDef == null)
                    return;

                foreach (var member in getMembers(typeDef))
                {
                    if (isPublic(member))
                        reflectionContext.TraceRecordAndMark(member, () => markMember(member));
                }

                if (!includeBaseTypes)
                    break;

                typeValueItem = typeDef.BaseType?.Resolve();
            }
        }

        /// <summary>
        /// Marks the default constructor of the converter that ResolveTypeConverterForType maps to
        /// the argument's type. An unmapped type, or a converter without a constructor accepted by
        /// IsDefaultConstructor, marks nothing.
        /// </summary>
        void ProcessGetTypeConverter(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
            // GetConverter is static, so Loads[0] is its first argument, not a receiver.
            if (loads.Length == 0)
                return;

            // The type we are interested in is:
            //  System.Type var_4 = obj.GetType();
            //  TypeConverter var_5 = TypeDescriptor.GetConverter(var_4);
            var instruction = loads[0].Inspections.BestKnownStackItem;

            TypeReference typeValueItem = null;
            if (IsCallToMethod(instruction, "System", "Object", "GetType"))
            {
                // For obj.GetType() the receiver type known to the inspector is used; every other
                // source goes through DetermineType without considering load types.
                typeValueItem = ((CallStackItem)instruction).Inspections.ThisType;
            }
            else
            {
                typeValueItem = DetermineType(reflectionContext.Inspector, loads[0]);
            }

            if (typeValueItem == null)
            {
                return;
            }

            var converter = ResolveTypeConverterForType(typeValueItem);

            if (converter == null)
            {
                return;
            }

            // Takes the first method IsDefaultConstructor accepts; a converter without one is left
            // unmarked.
            var defaultCtor = converter.Methods.FirstOrDefault(m => m.IsDefaultConstructor());
            if (defaultCtor == null)
            {
                return;
            }

            reflectionContext.TraceRecordAndMark(defaultCtor, () => MarkIndirectlyCalledMethod(defaultCtor, UnityDependencyInfo.Todo, defaultCtor));
        }

        /// <summary>
        /// Maps a framework type, by exact namespace and name, to a converter name and looks it up
        /// under System.ComponentModel in the loaded assembly named System. For System.Int32 that
        /// gives System.ComponentModel.Int32Converter. A user enum or an array such as Int32[] has
        /// a different name and gets null. It also returns null when the type cannot be resolved or
        /// no such assembly is loaded.
        /// </summary>
        TypeDefinition ResolveTypeConverterForType(TypeReference type)
        {
            if (type?.Resolve() is null)
                return null;

            string converterName = null;
            if (type.Namespace == "System")
            {
                switch (type.Name)
                {
                    case "Boolean":
                        converterName = "BooleanConverter";
                        break;
                    case "Byte":
                        converterName = "ByteConverter";
                        break;
                    case "SByte":
                        converterName = "SByteConverter";
                        break;
                    case "Char":
                        converterName = "CharConverter";
                        break;
                    case "Double":
                        converterName = "DoubleConverter";
                        break;
                    case "String":
                        converterName = "StringConverter";
                        break;
                    case "Int32":
                        converterName = "Int32Converter";
                        break;
                    case "Int16":
                        converterName = "Int16Converter";
                        break;
                    case "Int64":
                        converterName = "Int64Converter";
                        break;
                    case "Single":
                        converterName = "SingleConverter";
                        break;
                    case "UInt16":
                        converterName = "UInt16Converter";
                        break;
                    case "UInt32":
                        converterName = "UInt32Converter";
                        break;
                    case "UInt64":
                        converterName = "UInt64Converter";
                        break;
                    case "Object":
                    case "Void":
                        converterName = "TypeConverter";
                        break;
                    case "DateTime":
                        converterName = "DateTimeConverter";
                        break;
                    case "DateTimeOffset":
                        converterName = "DateTimeOffsetConverter";
                        break;
                    case "Decimal":
                        converterName = "DecimalConverter";
                        break;
                    case "TimeSpan":
                        converterName = "TimeSpanConverter";
                        break;
                    case "Guid":
                        converterName = "GuidConverter";
                        break;
                    case "Array":
                        converterName = "ArrayConverter";
                        break;
                    case "Enum":
                        converterName = "EnumConverter";
                        break;
                }
            }
            else if (type.Namespace == "System.Collections")
            {
                if (type.Name == "ICollection")
                {
                    converterName = "CollectionConverter";
                }
            }
            else if (type.Namespace == "System.Globalization")
            {
                if (type.Name == "CultureInfo")
                {
                    converterName = "CultureInfoConverter";
                }
            }

            if (String.IsNullOrEmpty(converterName))
                return null;

            // Only an assembly named exactly System is searched.
            var systemAssembly = Context.GetAssemblies().FirstOrDefault(asm => asm.Name.Name == "System");

            var fullConverterName = $"System.ComponentModel.{converterName}";
            return systemAssembly?.MainModule.GetType(fullConverterName);
        }

        /// <summary>
        /// Loads[0] is the receiver type and Loads[1] the candidate. When the candidate directly
        /// lists the receiver as an interface, that interface implementation is marked. For
        /// typeof(IFoo).IsAssignableFrom(typeof(Bar)) with Bar implementing IFoo, Bar's IFoo entry
        /// is marked. Interfaces inherited through base types are not examined.
        /// </summary>
        void ProcessIsAssignableFrom(ReflectionUsageContext reflectionContext, DetailedStackItem stackItem)
        {
            var loads = stackItem.Loads.Cast<DetailedStackItem>().ToArray();
            var baseType = DetermineType(reflectionContext.Inspector, loads[0])?.Resolve();
            var candidateType = DetermineType(reflectionContext.Inspector, loads[1])?.Resolve();

            if (baseType == null || candidateType == null)
            {
                return;
            }

            foreach (var interfaceImpl in candidateType.Interfaces)
            {
                // Resolved definitions are compared, so different instantiations of one generic
                // interface resolve to the same definition, and only the first listed entry is
                // marked.
                if (interfaceImpl.InterfaceType.Resolve() == baseType)
                {
                    reflectionContext.TraceRecordAndMark(interfaceImpl, () => MarkInterfaceImplementation(interfaceImpl, candidateType));
                    break;
                }
            }
        }

        /// <summary>
        /// Yields a string only when the best-known item for the load is an ldstr with a non-null
        /// operand.
        /// </summary>
        static bool DetermineStringValue(DetailedStackItem stackItem, out string value)
        {
            return DetermineValue<string>(stackItem, Code.Ldstr, out value);
        }

        static bool DetermineValue<T>(DetailedStackItem stackItem, Code expectedOpCode, out T value)
        {
            return DetermineValue<T>(stackItem, item => item.Item.OpCode.Code == expectedOpCode, out value);
        }

        /// <summary>
        /// Succeeds only when the load has an instruction and its best-known item passes the filter
        /// with a non-null operand, which is then cast to T; the filter must admit only opcodes
        /// whose operand is a T, or the cast throws.
        /// </summary>
        static bool DetermineValue<T>(DetailedStackItem stackItem, Func<StackItem, bool> filter, out T value)
        {
	        if (!stackItem.HasInstruction)
	        {
		        value = default(T);
		        return false;
	        }

            var item = stackItem.Inspections.BestKnownStackItem;
            if (!filter(item) || item.Item.Operand is null)
            {
                value = default(T);
                return false;
            }

            value = (T)item.Item.Operand;

            return true;
        }

        /// <summary>
        /// Recovers the type a Type-valued load stands for. typeof(X), seen as GetTypeFromHandle
        /// over ldtoken X, gives X. MakeGenericType on such a typeof gives the open definition, so
        /// typeof(List&lt;&gt;).MakeGenericType(t) gives List`1. obj.GetType() gives the receiver
        /// type known to the inspector, and castclass gives its operand type. With
        /// considerLoadType, a plain load gives its local, parameter or field type, or the
        /// evaluator's result. Anything else gives null.
        /// </summary>
        static TypeReference? DetermineType(IBodyInspector inspector, DetailedStackItem stackItem, bool considerLoadType = false)
        {
	        var stackItemOrig = stackItem.Inspections.BestKnownStackItem;

			if (IsCallToMethod(stackItemOrig, "System", "Type", "GetTypeFromHandle"))
            {
	            // The ldtoken must be the direct load feeding GetTypeFromHandle; a token reaching
	            // it any other way is not followed.
	            if (stackItemOrig.HasInstruction && stackItemOrig.Loads[0].Item.OpCode.Code == Code.Ldtoken)
                {
                    return stackItemOrig.Loads[0].Item.Operand as TypeReference;
                }
            }
            else if (IsCallToMethod(stackItemOrig, "System", "Type", "MakeGenericType"))
            {
                if (!stackItemOrig.HasInstruction)
                {
                    return null;
                }

                // Loads[0] of MakeGenericType is its receiver, the generic definition's Type; the
                // type arguments are not examined.
                var callStackItem = ((DetailedStackItem)stackItemOrig.Loads[0]).Inspections.BestKnownStackItem;
                if (!callStackItem.HasInstruction)
                {
                    return null;
                }

                if (!IsCallToMethod(callStackItem, "System", "Type", "GetTypeFromHandle"))
                {
                    return null;
                }

                if (callStackItem.Loads[0].Item.OpCode.Code == Code.Ldtoken)
                {
                    return callStackItem.Loads[0].Item.Operand as TypeReference;
                }
            }
            else if (IsCallToMethod(stackItemOrig, "System", "Object", "GetType"))
            {
                if (!stackItemOrig.HasInstruction)
                {
                    return null;
                }

                return ((CallStackItem)stackItemOrig).Inspections.ThisType;
            }
            else if (IsCastClass(stackItemOrig))
            {
                return stackItemOrig.Item.Operand as TypeReference;
            }
            else if (considerLoadType)
            {
                // We couldn't figure out the type of the stack item passed to the reflection call, but it was a load,
                // this means we can just evaluate the type.
                if (stackItemOrig is LoadStackItem loadStackItem)
                {
                    var value = loadStackItem.Inspections.BestKnownValue;
                    if (value is VariableDefinition variableDefinition)
                        return variableDefinition.VariableType;

                    if (value is ParameterDefinition parameterDefinition)
                        return parameterDefinition.ParameterType;

                    if (value is TypeReference typeReference)
                        return typeReference;

                    if (value is FieldReference fieldReference)
                        return fieldReference.FieldType;

                    // Falls back to evaluating the load's type when its best-known value is none
                    // of the kinds above.
                    return StackItemTypeEvaluator.Evaluate(loadStackItem);
                }
            }

            return null;
        }

        /// <summary>
        /// False for a null item or an item without an instruction.
        /// </summary>
        static bool IsCastClass(StackItem? stackItem)
        {
            if (stackItem is not { Item: { } })
                return false;
	        
	        return stackItem.Item.OpCode.Code == Code.Castclass;
        }

        /// <summary>
        /// Matches any overload by namespace, type name and method name, through any call opcode
        /// IsCallAny accepts.
        /// </summary>
        static bool IsCallToMethod(StackItem stackItem, string typeNamespace, string typeName, string methodName)
        {
            if (!stackItem.HasInstruction)
	            return false;

            return IsCallToMethod(stackItem.Item, typeNamespace, typeName, methodName);
        }

        static bool IsCallToMethod(Instruction instruction, string typeNamespace, string typeName, string methodName)
        {
            if (!instruction.IsCallAny())
	            return false;

            if (instruction.Operand is not MethodReference method)
              return false;

            return method.DeclaringType.Namespace == typeNamespace && method.DeclaringType.Name == typeName && method.Name == methodName;
        }

        /// <summary>
        /// On failure memberName is an empty string rather than null.
        /// </summary>
        static bool GetNameFromLoad(DetailedStackItem nameLoad, out string memberName)
        {
            if (!DetermineStringValue(nameLoad, out var value))
            {
                memberName = "";

                return false;
            }

            memberName = value;

            return true;
        }

        /// <summary>
        /// Any instruction whose operand reads as an integer is accepted and reinterpreted bit for
        /// bit as flags; on failure the flags stay Default.
        /// </summary>
        static bool GetBindingFlagsFromLoad(DetailedStackItem bindingFlagsLoad, out BindingFlags bindingFlags)
        {
            bindingFlags = BindingFlags.Default;
            if (!bindingFlagsLoad.HasInstruction || !bindingFlagsLoad.Inspections.BestKnownStackItem.Item.TryGetOperandAsInt(out var value))
                return false;

            bindingFlags = (BindingFlags)value;

            return true;
        }

        /// <summary>
        /// Collects the element types of a Type[] built inline. startStackItem is the newarr, and
        /// its first load gives the length. The walk goes from the newarr to the call, evaluating
        /// each stelem.ref and taking the type of its third load, the stored value. Unknown types
        /// are appended as null. For new[] { typeof(int), typeof(string) }, the length 2 and two
        /// stores give two entries and the call succeeds. Every stelem.ref in the range counts,
        /// whichever array it stores into.
        /// </summary>
        private static bool GetTypesInNewArr(ReflectionUsageContext reflectionContext, DetailedStackItem startStackItem, DetailedStackItem endStackItem, List<TypeReference> typeReferences)
		{
			// Fails unless the newarr's length load has an integer operand, such as ldc.i4.2.
			if (!startStackItem.HasLoads || !startStackItem.Loads[0].Item.TryGetOperandAsInt(out var numArgs))
			{
				return false;
			}

			var itItem = startStackItem.Item;
			// Stops at the end of the instruction list if the call instruction is never reached.
			while (itItem is not null && itItem != endStackItem.Item)
			{
				if (itItem.OpCode.Code == Code.Stelem_Ref)
				{
					var detailedStackItem = reflectionContext.Inspector.StackEvaluator.Evaluate(itItem);
					if (detailedStackItem is null)
						return false;

					var paramType = DetermineType(reflectionContext.Inspector, (DetailedStackItem)detailedStackItem.Loads[2]);
					typeReferences.Add(paramType);
				}

				itItem = itItem.Next;
			}

			if (typeReferences.Count != numArgs)
				return false;

            return true;
        }

        /// <summary>
        /// Adds one type per box or ldstr from the start instruction up to the call, using load
        /// types when nothing better is known; entries may be null. There is no expected count, so
        /// it succeeds whenever every evaluation does.
        /// </summary>
        static bool GetTypesInObject(ReflectionUsageContext reflectionContext, DetailedStackItem startStackItem, DetailedStackItem endStackItem, List<TypeReference> typeReferences)
        {
            var cur = startStackItem.Item;
            while (cur != null && cur != endStackItem.Item)
            {
                if (cur.OpCode.Code is not Code.Box and not Code.Ldstr)
				{
					cur = cur.Next;
					continue;
				}

                var detailedStackItem = reflectionContext.Inspector.StackEvaluator.Evaluate(cur);
				if (detailedStackItem == null)
					return false;

				var paramType = DetermineType(reflectionContext.Inspector, detailedStackItem, true);
				typeReferences.Add(paramType);

                cur = cur.Next;
            }

            return true;
        }

        /// <summary>
        /// Walks from the given type up its base chain. At each level, every member with the exact
        /// name that passes each non-null predicate is marked, and the walk stops at the first
        /// level with a match. For GetMethod("Run") on Derived, where only Base declares Run,
        /// Derived yields nothing and Base's Run is marked.
        /// </summary>
        private static void MarkMembersInType<T>(ReflectionUsageContext reflectionContext,
            Func<TypeDefinition, IEnumerable<T>> getMembers,
            Func<BindingFlags, T, bool>? bindingFlagsMatch,
            Func<T, bool>? isPublic,
            Func<List<TypeReference>, T, bool>? parameterTypesMatch,
            Action<T> markMatch,
            TypeDefinition type,
            BindingFlags bindingFlags,
            List<TypeReference> parameterTypes,
            string memberName) where T : IMemberDefinition
        {
            while (type != null)
            {
                var matchFound = false;
                foreach (var member in getMembers(type))
                {
                    // Names compare exactly and case-sensitively; an IgnoreCase bit in the flags
                    // is not consulted.
                    if (member.Name != memberName)
                        continue;

                    if (bindingFlagsMatch != null && !bindingFlagsMatch(bindingFlags, member))
                        continue;

                    if (isPublic != null && !isPublic(member))
                        continue;

                    if (parameterTypesMatch != null && !parameterTypesMatch(parameterTypes, member))
                        continue;

                    matchFound = true;
                    reflectionContext.TraceRecordAndMark(member, () => markMatch(member));
                }

                if (matchFound)
                    break;

                // A base type that cannot be resolved ends the walk.
                type = type.BaseType?.Resolve();
            }
        }

	}
}
