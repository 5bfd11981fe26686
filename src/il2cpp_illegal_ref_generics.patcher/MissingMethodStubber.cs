/*
 * Adds stub types and members to a set of Cecil assemblies so that references to types and methods
 * that do not exist can resolve. AddMethodStubs first creates each requested type. It then visits
 * each method reference that does not yet resolve, finds its declaring type, and builds a
 * definition through SetupNewMethod. AddThrowStubToMethod then gives that definition a body that
 * throws the named exception, or that calls a shared per-module throw method and then returns.
 * Add/remove stubs are attached to events right away. Getter and setter stubs are collected in
 * _properties and only turned into property definitions after every method has been handled.
 * AddMethodStubs must run before any helper that reads _assemblies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Comparers;

namespace Unity.IL2CPP.Common;

public class MissingMethodStubber
{
	/// <summary>
	/// Builds the message string for one missing method. When null is passed instead, stubs call a
	/// shared parameterless-constructor throw method rather than embedding a message.
	/// </summary>
	public delegate string MissingMethodExceptionMessageFor(MethodReference method);

	/// <summary>
	/// Collects the accessor stubs created for one property name on one type, until the final
	/// property pass of AddMethodStubs.
	/// </summary>
	private class PropertyInfo
	{
		private readonly string _name;

		private readonly TypeDefinition _declaringType;

		public string Name => _name;

		public TypeDefinition DeclaringType => _declaringType;

		public MethodDefinition Get { get; set; }

		public MethodDefinition Set { get; set; }

		public string Key => GetKey(DeclaringType, Name);

		public PropertyInfo(string name, TypeDefinition declaringType)
		{
			_name = name;
			_declaringType = declaringType;
			Get = Set = null;
		}

		/// <summary>
		/// Includes the module name so that types with the same full name in different modules do
		/// not share an entry; e.g. module "A.dll", type "N.T", name "X" gives "A.dll.N.T.X".
		/// </summary>
		public static string GetKey(TypeReference type, string name)
		{
			return $"{type.Module.Name}.{type.FullName}.{name}";
		}
	}

	/// <summary>
	/// Keyed by PropertyInfo.GetKey. SetupNewMethod fills it, and the end of AddMethodStubs turns
	/// each entry into a property.
	/// </summary>
	private Dictionary<string, PropertyInfo> _properties;

	/// <summary>
	/// Assigned at the start of AddMethodStubs. GetAssembly, GetTypeModule and
	/// GenerateInterfaceImplementations all read it.
	/// </summary>
	private IEnumerable<AssemblyDefinition> _assemblies;

	/// <summary>
	/// Types made by CreateType, keyed with TypeReferenceEqualityComparer. ImportTypeReferenceFor
	/// returns these directly before trying to resolve or import.
	/// </summary>
	private readonly Dictionary<TypeReference, TypeDefinition> _createdTypesSet = new Dictionary<TypeReference, TypeDefinition>(TypeReferenceEqualityComparer.Instance);

	/// <summary>
	/// At most one throw-stub method per module, created lazily by
	/// CallSingleModuleSpecificThrowMethod and reused by every later stub in that module.
	/// </summary>
	private readonly Dictionary<ModuleDefinition, MethodDefinition> _throwStubMethod = new Dictionary<ModuleDefinition, MethodDefinition>();

	public MissingMethodStubber()
	{
		_properties = new Dictionary<string, PropertyInfo>();
	}

	/// <summary>
	/// Depth-first search: each top-level type is tested, then its nested types, before moving to
	/// the next top-level type. The first match in that order wins, and null is returned when
	/// nothing matches.
	/// </summary>
	private TypeDefinition GetType<T>(ModuleDefinition module, T typeName, Func<TypeDefinition, T, bool> match)
	{
		foreach (TypeDefinition type in module.Types)
		{
			if (match(type, typeName))
			{
				return type;
			}
			TypeDefinition nestedMatch = GetType(type, typeName, match);
			if (nestedMatch != null)
			{
				return nestedMatch;
			}
		}
		return null;
	}

	private AssemblyDefinition GetAssembly(string assemblyName)
	{
		return GetAssembly(assemblyName, _assemblies);
	}

	private static AssemblyDefinition GetAssembly(string assemblyName, IEnumerable<AssemblyDefinition> assemblies)
	{
		foreach (AssemblyDefinition assembly in assemblies)
		{
			if (assembly.Name.Name == assemblyName)
			{
				return assembly;
			}
		}
		return null;
	}

	/// <summary>
	/// This is a substring test on the full name, so any type whose full name contains typeName
	/// matches, and the first one found in search order is returned.
	/// </summary>
	private bool TypeNameMatches(TypeDefinition type, string typeName)
	{
		return type.FullName.Contains(typeName);
	}

	/// <summary>
	/// A generic instance is compared through its element type, so a reference to List`1&lt;int&gt;
	/// matches the definition List`1.
	/// </summary>
	private bool TypesMatches(TypeDefinition type, TypeReference typeName)
	{
		TypeReference elementType = (typeName.IsGenericInstance ? typeName.GetElementType() : typeName);
		return TypeReferenceEqualityComparer.AreEqual(type, elementType, TypeComparisonMode.SignatureOnlyLoose);
	}

	private TypeDefinition GetType<T>(TypeDefinition parentType, T typeName, Func<TypeDefinition, T, bool> match)
	{
		if (!parentType.HasNestedTypes)
		{
			return null;
		}
		foreach (TypeDefinition nestedType in parentType.NestedTypes)
		{
			if (match(nestedType, typeName))
			{
				return nestedType;
			}
			TypeDefinition type = GetType(nestedType, typeName, match);
			if (type != null)
			{
				return type;
			}
		}
		return null;
	}

	private TypeDefinition GetTypeByName(string assemblyName, string typeName)
	{
		AssemblyDefinition assembly = GetAssembly(assemblyName);
		if (assembly == null)
		{
			return null;
		}
		foreach (ModuleDefinition module in assembly.Modules)
		{
			TypeDefinition type = GetType(module, typeName, TypeNameMatches);
			if (type != null)
			{
				return type;
			}
		}
		return null;
	}

	/// <summary>
	/// Parameters are compared by the simple type Name only, without the namespace; e.g. { "String"
	/// } matches a constructor taking System.String. Returns null when no overload matches.
	/// </summary>
	private MethodDefinition GetMethod(TypeDefinition type, string methodName, string[] parameterTypes)
	{
		foreach (MethodDefinition method in type.Methods)
		{
			if (method.Name == methodName && method.Parameters.Count == parameterTypes.Length)
			{
				int i = 0;
				bool matches = true;
				foreach (ParameterDefinition parameter in method.Parameters)
				{
					if (parameter.ParameterType.Name != parameterTypes[i++])
					{
						matches = false;
						break;
					}
				}
				if (matches)
				{
					return method;
				}
			}
		}
		return null;
	}

	private ModuleDefinition GetTypeModule(TypeReference type)
	{
		return GetTypeModule(type, _assemblies);
	}

	/// <summary>
	/// For a reference scoped to an assembly name, the assembly is looked up by name among the
	/// given assemblies and its main module is returned, or AssemblyResolutionException is thrown
	/// if it is absent. Any other scope falls back to type.Module.
	/// </summary>
	public static ModuleDefinition GetTypeModule(TypeReference type, IEnumerable<AssemblyDefinition> assemblies)
	{
		if (type.Scope.MetadataScopeType == MetadataScopeType.AssemblyNameReference)
		{
			AssemblyNameReference assemblyNameReference = (AssemblyNameReference)type.Scope;
			AssemblyDefinition assembly = GetAssembly(assemblyNameReference.Name, assemblies);
			if (assembly == null)
			{
				throw new AssemblyResolutionException(new AssemblyNameReference(assemblyNameReference.Name, assemblyNameReference.Version));
			}
			return assembly.MainModule;
		}
		return type.Module;
	}

	/// <summary>
	/// Returns the existing definition when the reference already resolves. Otherwise it builds a
	/// public class deriving from System.Object, or a sealed sequential struct deriving from
	/// System.ValueType, in the module GetTypeModule picks, and records it in _createdTypesSet.
	/// </summary>
	private TypeDefinition CreateType(TypeReference type)
	{
		TypeDefinition typeDefinition = type.Resolve();
		if (typeDefinition != null)
		{
			return typeDefinition;
		}
		TypeAttributes typeAttributes = TypeAttributes.Public;
		ModuleDefinition typeModule = GetTypeModule(type);
		TypeDefinition newType;
		if (!type.IsValueType)
		{
			typeAttributes |= TypeAttributes.Class;
			TypeDefinition objectType = type.ResolveCoreLibrary().MainModule.GetType("System.Object");
			newType = new TypeDefinition(type.Namespace, type.Name, typeAttributes, typeModule.ImportReference(objectType));
		}
		else
		{
			// ClassSize 1 gives the field-less struct an explicit size of one byte.
			typeAttributes |= TypeAttributes.SequentialLayout | TypeAttributes.Sealed;
			TypeDefinition valueType = GetTypeByName("mscorlib", "System.ValueType");
			newType = new TypeDefinition(type.Namespace, type.Name, typeAttributes, typeModule.ImportReference(valueType))
			{
				PackingSize = 0,
				ClassSize = 1
			};
		}
		foreach (GenericParameter genericParameter in type.GenericParameters)
		{
			newType.GenericParameters.Add(genericParameter);
		}
		// For a nested reference, the declaring type is resolved or created first, recursively,
		// and the new type is attached to it as nested public instead of being added to the
		// module.
		if (type.DeclaringType != null)
		{
			TypeDefinition declaringType = type.DeclaringType.Resolve();
			if (declaringType == null)
			{
				declaringType = CreateType(type.DeclaringType);
			}
			newType.IsNestedPublic = true;
			declaringType.NestedTypes.Add(newType);
			_createdTypesSet.Add(newType, newType);
		}
		else
		{
			typeModule.Types.Add(newType);
			_createdTypesSet.Add(newType, newType);
		}
		return newType;
	}

	/// <summary>
	/// Creates the requested types before the methods, so that stubs whose declaring type was just
	/// created can find it. Interface methods become abstract virtual newslot and get throwing
	/// implementations in implementing types, but only when
	/// generateMethodsForInterfaceImplementations is true; otherwise they get neither flags nor a
	/// body here. Methods of abstract non-sealed classes get a throw stub unless they are an
	/// existing abstract definition. Any other method gets a throw stub unless it is a P/Invoke
	/// definition.
	/// </summary>
	public void AddMethodStubs(IEnumerable<AssemblyDefinition> assemblyDefinitions, IEnumerable<TypeReference> typesToAdd, IEnumerable<MethodReference> methodsToAdd, string exceptionTypeName, MissingMethodExceptionMessageFor exceptionMessageFunc, bool generateMethodsForInterfaceImplementations = true)
	{
		_assemblies = assemblyDefinitions;
		foreach (TypeReference typeToAdd in typesToAdd)
		{
			CreateType(typeToAdd);
		}
		foreach (MethodReference missingMethod in methodsToAdd)
		{
			// Methods created earlier in this loop are already in their type, so a repeated
			// reference resolves and is not added twice.
			if (MissingMethodHasAlreadyBeenAdded(missingMethod))
			{
				continue;
			}
			ModuleDefinition moduleDefinition = GetTypeModule(missingMethod.DeclaringType);
			// Searches first by the reference's own declaring type. If that fails, it resolves the
			// type and searches again in the resolved definition's module, and throws
			// ResolutionException if the type is still not found.
			TypeDefinition type = GetType(moduleDefinition, missingMethod.DeclaringType, TypesMatches);
			if (type == null)
			{
				TypeDefinition typeDefinition = missingMethod.DeclaringType.Resolve();
				if (typeDefinition == null)
				{
					throw new ResolutionException(missingMethod.DeclaringType);
				}
				moduleDefinition = GetTypeModule(typeDefinition);
				type = GetType(moduleDefinition, typeDefinition, TypesMatches);
			}
			if (type == null)
			{
				throw new ResolutionException(missingMethod.DeclaringType);
			}
			MethodDefinition method = SetupNewMethod(type, missingMethod, moduleDefinition);
			if (type.IsInterface)
			{
				if (generateMethodsForInterfaceImplementations)
				{
					method.Attributes |= MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot;
					GenerateInterfaceImplementations(method, exceptionTypeName, exceptionMessageFunc);
				}
			}
			else if (type.IsAbstract && !type.IsSealed)
			{
				if (!missingMethod.IsDefinition)
				{
					method.Attributes |= MethodAttributes.Virtual;
				}
				if (!missingMethod.IsDefinition || !missingMethod.Resolve().IsAbstract)
				{
					AddThrowStubToMethod(method, missingMethod, moduleDefinition, exceptionTypeName, exceptionMessageFunc);
				}
			}
			else if (!IsPInvokeMethod(missingMethod))
			{
				AddThrowStubToMethod(method, missingMethod, moduleDefinition, exceptionTypeName, exceptionMessageFunc);
			}
		}
		// Runs only after every method exists, so a getter and a setter recorded separately end up
		// on one property. The property type comes from the getter's return type, otherwise from
		// the setter's last parameter, which is the value after any index parameters.
		foreach (PropertyInfo prop in _properties.Values)
		{
			TypeReference propertyType = null;
			if (prop.Get != null)
			{
				propertyType = prop.Get.ReturnType;
			}
			else if (prop.Set != null)
			{
				propertyType = prop.Set.Parameters.Last().ParameterType;
			}
			PropertyAttributes attributes = PropertyAttributes.None;
			IEnumerable<PropertyDefinition> propertiesWithName = prop.DeclaringType.Properties.Where((PropertyDefinition p) => p.Name == prop.Name);
			// An existing property is reused only when exactly one property has this name. With
			// none or several, a new property is added.
			PropertyDefinition propertyDefinition = ((propertiesWithName.Count() == 1) ? propertiesWithName.First() : null);
			if (propertyDefinition == null)
			{
				propertyDefinition = new PropertyDefinition(prop.Name, attributes, propertyType);
				propertyDefinition.GetMethod = prop.Get;
				propertyDefinition.SetMethod = prop.Set;
				prop.DeclaringType.Properties.Add(propertyDefinition);
				continue;
			}
			// Accessors already set on an existing property are kept; only empty slots are filled.
			if (propertyDefinition.GetMethod == null && prop.Get != null)
			{
				propertyDefinition.GetMethod = prop.Get;
			}
			if (propertyDefinition.SetMethod == null && prop.Set != null)
			{
				propertyDefinition.SetMethod = prop.Set;
			}
		}
	}

	private static bool MissingMethodHasAlreadyBeenAdded(MethodReference method)
	{
		return method.Resolve() != null;
	}

	private bool IsCustomAttributeConstructor(MethodReference method)
	{
		// Constructors of attribute types get a body that only returns, instead of one that
		// throws; see AddThrowStubToMethod.
		if (method.DeclaringType != null && method.DeclaringType.IsAttribute())
		{
			return method.Name == ".ctor";
		}
		return false;
	}

	private bool IsPInvokeMethod(MethodReference method)
	{
		// A plain reference always yields false here; only a definition can be marked P/Invoke.
		if (method.IsDefinition && method.Resolve().IsPInvokeImpl)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// When the reference is a definition and ignoreMethodToCloneAttributes is false, the existing
	/// definition and its attributes are reused; otherwise a new method is created on type. Names
	/// decide the extra handling: .ctor gets runtime special names, get_/set_ are recorded as
	/// property accessors, and add_/remove_ are made instance methods and tied to an event.
	/// </summary>
	private MethodDefinition SetupNewMethod(TypeDefinition type, MethodReference methodToClone, ModuleDefinition module, bool ignoreMethodToCloneAttributes = false)
	{
		MethodAttributes methodAttributes = MethodAttributes.Public;
		MethodDefinition resolvedMethod = methodToClone.Resolve();
		if (methodToClone.IsDefinition && !ignoreMethodToCloneAttributes)
		{
			methodAttributes = resolvedMethod.Attributes;
		}
		if (!methodToClone.HasThis)
		{
			methodAttributes |= MethodAttributes.Static;
		}
		string propertyName = null;
		bool isGetter = false;
		string eventNameForExplicitInterfaceImplementation = null;
		string eventName = null;
		bool isAddMethod = false;
		bool isRemoveMethod = false;
		// For a definition with overrides, the explicit-interface prefix is stripped, e.g.
		// "N.IFoo.add_Changed" becomes "add_Changed". Only the add_/remove_ checks use this
		// stripped name; the get_/set_ checks use the full name.
		string methodName = MethodNameWithoutExplicitInterfaceName(methodToClone);
		if (methodToClone.Name == ".ctor")
		{
			methodAttributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
		}
		else if (methodToClone.Name.StartsWith("get_"))
		{
			methodAttributes |= MethodAttributes.SpecialName;
			propertyName = methodToClone.Name.Substring(4);
			isGetter = true;
		}
		else if (methodToClone.Name.StartsWith("set_"))
		{
			methodAttributes |= MethodAttributes.SpecialName;
			propertyName = methodToClone.Name.Substring(4);
		}
		else if (methodName.StartsWith("add_"))
		{
			methodAttributes &= ~MethodAttributes.Static;
			methodAttributes |= MethodAttributes.HideBySig | MethodAttributes.SpecialName;
			eventName = AddEventNameFor(methodToClone);
			if (methodToClone.DeclaringType.Resolve().IsInterface)
			{
				// Explicit-form event name, e.g. declaring interface N.IFoo and event Changed give
				// "N.IFoo.Changed".
				eventNameForExplicitInterfaceImplementation = methodToClone.DeclaringType.FullName + "." + eventName;
			}
			isAddMethod = true;
		}
		else if (methodName.StartsWith("remove_"))
		{
			methodAttributes &= ~MethodAttributes.Static;
			methodAttributes |= MethodAttributes.HideBySig | MethodAttributes.SpecialName;
			eventName = RemoveEventNameFor(methodToClone);
			if (methodToClone.DeclaringType.Resolve().IsInterface)
			{
				eventNameForExplicitInterfaceImplementation = methodToClone.DeclaringType.FullName + "." + eventName;
			}
			isRemoveMethod = true;
		}
		MethodDefinition newMethod = (methodToClone.IsDefinition && !ignoreMethodToCloneAttributes) ? resolvedMethod : CreateNewMethodDefinition(methodToClone, type, module, methodAttributes);
		if (isAddMethod)
		{
			// The event is created on the first add or remove stub, and its handler type is taken
			// from the method's first parameter. An event with the explicit-interface name is
			// preferred; otherwise the plain-name event is used, which the previous step
			// guarantees exists.
			if (!type.Events.Any((EventDefinition e) => e.Name == eventName))
			{
				type.Events.Add(new EventDefinition(eventName, EventAttributes.None, newMethod.Parameters[0].ParameterType));
			}
			EventDefinition addEvent = type.Events.SingleOrDefault((EventDefinition e) => e.Name == eventNameForExplicitInterfaceImplementation);
			if (addEvent == null)
			{
				addEvent = type.Events.Single((EventDefinition e) => e.Name == eventName);
			}
			addEvent.AddMethod = newMethod;
		}
		if (isRemoveMethod)
		{
			if (!type.Events.Any((EventDefinition e) => e.Name == eventName))
			{
				type.Events.Add(new EventDefinition(eventName, EventAttributes.None, newMethod.Parameters[0].ParameterType));
			}
			EventDefinition removeEvent = type.Events.SingleOrDefault((EventDefinition e) => e.Name == eventNameForExplicitInterfaceImplementation);
			if (removeEvent == null)
			{
				removeEvent = type.Events.Single((EventDefinition e) => e.Name == eventName);
			}
			removeEvent.RemoveMethod = newMethod;
		}
		// A later accessor with the same key replaces the one recorded before it.
		if (propertyName != null)
		{
			string key = PropertyInfo.GetKey(type, propertyName);
			PropertyInfo propertyInfo;
			if (_properties.ContainsKey(key))
			{
				propertyInfo = _properties[key];
			}
			else
			{
				propertyInfo = new PropertyInfo(propertyName, type);
				_properties.Add(key, propertyInfo);
			}
			if (isGetter)
			{
				propertyInfo.Get = newMethod;
			}
			else
			{
				propertyInfo.Set = newMethod;
			}
		}
		return newMethod;
	}

	/// <summary>
	/// Creates one fresh generic parameter owned by the new method for each source generic
	/// parameter. Parameter and return types are mapped through ImportTypeReferenceFor, with the
	/// new method as generic context.
	/// </summary>
	private MethodDefinition CreateNewMethodDefinition(MethodReference methodToClone, TypeDefinition typeToStub, ModuleDefinition module, MethodAttributes attrs)
	{
		MethodDefinition methodDefinition = new MethodDefinition(methodToClone.Name, attrs, methodToClone.ReturnType);
		foreach (GenericParameter genericParameter in methodToClone.GenericParameters)
		{
			methodDefinition.GenericParameters.Add(new GenericParameter(methodDefinition));
		}
		typeToStub.Methods.Add(methodDefinition);
		foreach (ParameterDefinition parameter in methodToClone.Parameters)
		{
			methodDefinition.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, ImportTypeReferenceFor(parameter.ParameterType, module, methodDefinition)));
		}
		TypeReference returnType = ImportTypeReferenceFor(methodToClone.ReturnType, module, methodDefinition);
		methodDefinition.ReturnType = returnType;
		return methodDefinition;
	}

	public static MarshalInfo MarshalInfoFor(NativeType marshalInfoNativeType)
	{
		// Kinds that carry extra marshaling data get their specific MarshalInfo subclass; every
		// other kind gets a plain MarshalInfo.
		return marshalInfoNativeType switch
		{
			NativeType.Array => new ArrayMarshalInfo(), 
			NativeType.SafeArray => new SafeArrayMarshalInfo(), 
			NativeType.FixedArray => new FixedArrayMarshalInfo(), 
			NativeType.FixedSysString => new FixedSysStringMarshalInfo(), 
			NativeType.CustomMarshaler => new CustomMarshalInfo(), 
			_ => new MarshalInfo(marshalInfoNativeType), 
		};
	}

	public static bool IsInterfaceImplementation(MethodReference interfaceMethod, MethodReference candidate)
	{
		// Accepts the same name, or the explicit-implementation name with nested-type '/' turned
		// into '.'; e.g. Outer/IFoo.Bar gives "Outer.IFoo.Bar". An exact signature comparison then
		// decides.
		if (interfaceMethod.Name != candidate.Name && interfaceMethod.DeclaringType.FullName.Replace('/', '.') + "." + interfaceMethod.Name != candidate.Name)
		{
			return false;
		}
		return MethodSignatureComparer.AreEqual(interfaceMethod, candidate, TypeComparisonMode.Exact);
	}

	private void GenerateInterfaceImplementations(MethodDefinition newInterfaceMethod, string exceptionTypeName, MissingMethodExceptionMessageFor exceptionMessageFunc)
	{
		// Scans every type in each assembly's main module. A type that lists the interface exactly
		// and has no implementing method gets a public stub with fresh attributes and a throwing
		// body, and is then marked virtual, final and newslot.
		IEnumerable<TypeDefinition> allTypes = _assemblies.SelectMany((AssemblyDefinition asm) => asm.MainModule.AllDefinedTypes());
		foreach (TypeDefinition candidateType in allTypes)
		{
			if (candidateType.Interfaces.Any((InterfaceImplementation itf) => TypeReferenceEqualityComparer.AreEqual(itf.InterfaceType, newInterfaceMethod.DeclaringType, TypeComparisonMode.Exact)) && candidateType.Methods.FirstOrDefault((MethodDefinition m) => IsInterfaceImplementation(newInterfaceMethod, m)) == null)
			{
				MethodDefinition newDef = SetupNewMethod(candidateType, newInterfaceMethod, candidateType.Module, ignoreMethodToCloneAttributes: true);
				AddThrowStubToMethod(newDef, newInterfaceMethod, candidateType.Module, exceptionTypeName, exceptionMessageFunc);
				newDef.Attributes = newDef.Attributes | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.NewSlot;
			}
		}
	}

	private void AddThrowStubToMethod(MethodDefinition newDef, MethodReference methodToClone, ModuleDefinition module, string exceptionTypeName, MissingMethodExceptionMessageFor exceptionMessageFunc)
	{
		// Attribute constructors only return; a null message function uses the shared per-module
		// throw method; otherwise the message is emitted inline.
		if (IsCustomAttributeConstructor(newDef))
		{
			EmitReturnStatementOnly(newDef);
		}
		else if (exceptionMessageFunc == null)
		{
			CallSingleModuleSpecificThrowMethod(newDef, module, exceptionTypeName);
		}
		else
		{
			EmitMethodSpecificThrowIntoMethod(newDef, methodToClone, module, exceptionTypeName, exceptionMessageFunc);
		}
	}

	private void EmitMethodSpecificThrowIntoMethod(MethodDefinition newDef, MethodReference methodToClone, ModuleDefinition module, string exceptionTypeName, MissingMethodExceptionMessageFor exceptionMessageFunc)
	{
		ILProcessor ilProcessor = newDef.Body.GetILProcessor();
		TypeDefinition exceptionType = GetTypeByName("mscorlib", exceptionTypeName);
		if (exceptionType == null)
		{
			throw new Exception("Unable to resolve " + exceptionTypeName + " in mscorlib.dll");
		}
		// The body is ldstr message, newobj Exception(String), throw. No ret is needed because the
		// throw ends the body.
		MethodDefinition method = GetMethod(exceptionType, ".ctor", new[] { "String" });
		newDef.Body.Instructions.Add(ilProcessor.Create(OpCodes.Ldstr, exceptionMessageFunc(methodToClone)));
		newDef.Body.Instructions.Add(ilProcessor.Create(OpCodes.Newobj, module.ImportReference(method)));
		newDef.Body.Instructions.Add(ilProcessor.Create(OpCodes.Throw));
	}

	private void CallSingleModuleSpecificThrowMethod(MethodDefinition newDef, ModuleDefinition module, string exceptionTypeName)
	{
		// The first stub in a module creates the module's throw method, which is cached so later
		// stubs only emit a call.
		if (!_throwStubMethod.TryGetValue(module, out var throwStubMethod))
		{
			throwStubMethod = EmitThrowStubMethod(module, exceptionTypeName);
			_throwStubMethod[module] = throwStubMethod;
		}
		ILProcessor ilProcessor = newDef.Body.GetILProcessor();
		newDef.Body.Instructions.Add(ilProcessor.Create(OpCodes.Call, throwStubMethod));
		// The callee throws, but an IL body may not fall off its end, so a return of a default
		// value follows the call.
		EmitReturnStatement(newDef, ilProcessor);
	}

	private static void EmitReturnStatementOnly(MethodDefinition newDef)
	{
		ILProcessor processor = newDef.Body.GetILProcessor();
		EmitReturnStatement(newDef, processor);
	}

	private static void EmitReturnStatement(MethodDefinition newDef, ILProcessor processor)
	{
		// Value types and generic parameters are zero-initialized through a new local with
		// initobj. Reference-like kinds load null, and any other kind loads integer 0.
		// Variables[0] assumes the body had no locals before this.
		if (newDef.ReturnType.MetadataType != MetadataType.Void)
		{
			if (CecilExtensions.IsValueType(newDef.ReturnType) || newDef.ReturnType.IsGenericParameter)
			{
				newDef.Body.Variables.Add(new VariableDefinition(newDef.ReturnType));
				newDef.Body.Instructions.Add(processor.Create(OpCodes.Ldloca_S, newDef.Body.Variables[0]));
				newDef.Body.Instructions.Add(processor.Create(OpCodes.Initobj, newDef.ReturnType));
				newDef.Body.Instructions.Add(processor.Create(OpCodes.Ldloc_0));
			}
			else if (newDef.ReturnType.MetadataType == MetadataType.Array || newDef.ReturnType.MetadataType == MetadataType.ByReference || newDef.ReturnType.MetadataType == MetadataType.Object || newDef.ReturnType.MetadataType == MetadataType.Pointer || newDef.ReturnType.MetadataType == MetadataType.String || newDef.ReturnType.MetadataType == MetadataType.Class)
			{
				newDef.Body.Instructions.Add(processor.Create(OpCodes.Ldnull));
			}
			else
			{
				newDef.Body.Instructions.Add(processor.Create(OpCodes.Ldc_I4_0));
			}
		}
		newDef.Body.Instructions.Add(processor.Create(OpCodes.Ret));
	}

	private MethodDefinition EmitThrowStubMethod(ModuleDefinition module, string exceptionTypeName)
	{
		TypeDefinition objectType = GetTypeByName("mscorlib", "System.Object");
		// Creates a sealed Unity.ThrowStub type holding one static void method. That method
		// constructs exceptionTypeName through its parameterless constructor and throws it, so the
		// exception type is the one given when the module's stub was first created.
		TypeDefinition typeDefinition = new TypeDefinition("Unity", "ThrowStub", TypeAttributes.Sealed, module.ImportReference(objectType));
		MethodDefinition methodDefinition = new MethodDefinition("ThrowNotSupportedException", MethodAttributes.Public | MethodAttributes.Static, GetTypeByName("mscorlib", "System.Void"));
		ILProcessor ilProcessor = methodDefinition.Body.GetILProcessor();
		TypeDefinition exceptionType = GetTypeByName("mscorlib", exceptionTypeName);
		if (exceptionType == null)
		{
			throw new Exception("Unable to resolve " + exceptionTypeName + " in mscorlib.dll");
		}
		MethodDefinition method = GetMethod(exceptionType, ".ctor", new string[0]);
		methodDefinition.Body.Instructions.Add(ilProcessor.Create(OpCodes.Newobj, module.ImportReference(method)));
		methodDefinition.Body.Instructions.Add(ilProcessor.Create(OpCodes.Throw));
		typeDefinition.Methods.Add(methodDefinition);
		module.Types.Add(typeDefinition);
		return methodDefinition;
	}

	private TypeReference ImportTypeReferenceFor(TypeReference oldTypeReference, ModuleDefinition module)
	{
		return ImportTypeReferenceFor(oldTypeReference, module, null);
	}

	/// <summary>
	/// Types from _createdTypesSet are returned as they are, and generic parameters are returned
	/// unchanged. A non-generic-parameter type specification whose resolved definition lives in
	/// module is rebuilt from recursively mapped parts (generic arguments, or the element of an
	/// array, by-ref or pointer); any other such specification maps to that definition. Types
	/// defined in another module are imported with context.
	/// </summary>
	private TypeReference ImportTypeReferenceFor(TypeReference oldTypeReference, ModuleDefinition module, IGenericParameterProvider context)
	{
		if (_createdTypesSet.ContainsKey(oldTypeReference))
		{
			return _createdTypesSet[oldTypeReference];
		}
		if (oldTypeReference is TypeSpecification)
		{
			if (!oldTypeReference.GetElementType().IsGenericParameter)
			{
				TypeDefinition typeDefinition = oldTypeReference.Resolve();
				if (typeDefinition.Module == module)
				{
					if (oldTypeReference is GenericInstanceType genericInstanceType)
					{
						GenericInstanceType newGenericInstanceType = new GenericInstanceType(typeDefinition);
						foreach (TypeReference genericArgument in genericInstanceType.GenericArguments)
						{
							newGenericInstanceType.GenericArguments.Add(ImportTypeReferenceFor(genericArgument, module, context));
						}
						return newGenericInstanceType;
					}
					return oldTypeReference switch
					{
						ArrayType arrayType => new ArrayType(ImportTypeReferenceFor(arrayType.ElementType, module, context), arrayType.Rank), 
						ByReferenceType byReferenceType => new ByReferenceType(ImportTypeReferenceFor(byReferenceType.ElementType, module, context)), 
						PointerType pointerType => new PointerType(ImportTypeReferenceFor(pointerType.ElementType, module, context)), 
						_ => typeDefinition, 
					};
				}
				return module.ImportReference(oldTypeReference, context);
			}
			return oldTypeReference;
		}
		if (!oldTypeReference.IsGenericParameter)
		{
			TypeDefinition resolvedType = oldTypeReference.Resolve();
			if (resolvedType.Module == module)
			{
				return resolvedType;
			}
			return module.ImportReference(oldTypeReference, context);
		}
		return oldTypeReference;
	}

	private static string MethodNameWithoutExplicitInterfaceName(MethodReference method)
	{
		if (method.IsDefinition && method.Resolve().HasOverrides)
		{
			// Keeps the text after the last '.', e.g. "N.IFoo.add_X" becomes "add_X".
			return method.Name.Substring(method.Name.LastIndexOf(".") + 1);
		}
		return method.Name;
	}

	private static string AddEventNameFor(MethodReference method)
	{
		return EventNameFor(method, "add_".Length);
	}

	private static string RemoveEventNameFor(MethodReference method)
	{
		return EventNameFor(method, "remove_".Length);
	}

	private static string EventNameFor(MethodReference method, int eventPrefixLength)
	{
		// For a definition with overrides, finds the override whose name equals the stripped name
		// and prefixes its declaring type; e.g. override N.IFoo::add_Changed gives
		// "N.IFoo.Changed". Otherwise the prefix is cut, so "add_Changed" gives "Changed".
		if (method.IsDefinition)
		{
			MethodDefinition methodDefinition = method.Resolve();
			if (methodDefinition.HasOverrides)
			{
				string name = MethodNameWithoutExplicitInterfaceName(method);
				foreach (MethodReference @override in methodDefinition.Overrides)
				{
					if (@override.Name == name)
					{
						return @override.DeclaringType.FullName + "." + name.Substring(eventPrefixLength);
					}
				}
			}
		}
		return method.Name.Substring(eventPrefixLength);
	}
}
