/*
 * Roots members of types that MonoBehaviorUtilities reports as MonoBehaviour or ScriptableObject,
 * handling each such type once. All declared fields are marked, along with fields reached through
 * each field's type. Declared methods are marked if they pass the root-strategy and empty-body
 * checks. When a dependency graph exists, methods it does not list as used are left unmarked, and
 * if the working directory looks like a Unity project they are listed per type in a markdown log
 * that is emptied at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using System.IO;
using AlreTro.Api;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Marking
{
    public class MonoBehaviourMarking : BaseMarkStepExtension
    {         
        private readonly bool shouldWriteLogFile;
        private readonly NPath logFile;
        
        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
            shouldWriteLogFile = IsProcessingUnityProject();
            if (shouldWriteLogFile)
            {
                var logFolder = new NPath("Temp/EditorBuildOutput").MakeAbsolute();
                logFolder.EnsureDirectoryExists();
                logFile = logFolder.Combine("NotUsedMethodsWhenMark.md");
                // The log is emptied once per instance, and every later write appends to it.
                File.WriteAllText(logFile, "");
            }
        }

        private readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;

            if (!MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
                return;

            // A type is recorded only after it passes the MonoBehaviour check, so rejected types
            // are checked again on each callback.
            _processed.Add(type);
            MarkNeededFields(type);
            MarkNeededMethods(type);
        }

        private void MarkNeededFields(TypeDefinition type)
        {
            foreach (var f in FieldsToMarkFor(type))
                MarkField(f, UnityDependencyInfo.Todo);
        }

        private void MarkNeededMethods(TypeDefinition type)
        {
            foreach (var m in MethodsToMarkFor(type))
                MarkMethod(m, UnityDependencyInfo.Todo, m);
        }

        private IEnumerable<FieldDefinition> FieldsToMarkFor(TypeDefinition type)
        {
            // We can determine at stripping time if it's a scripting class, so we mark all fields except stripped ones.
            return AllPossiblyNeededFields(type).Where(IsFieldNeeded);
        }

        private IEnumerable<MethodDefinition> MethodsToMarkFor(TypeDefinition type)
        {
            // Keep all methods only 
            // If module stripping is done without code optimization, it's possible that some
            // methods are not marked and used at runtime.
            var allPossiblyNeededMethods = AllPossiblyNeededMethods(type).Where(IsMethodNeeded).ToList();

            // Without a dependency graph, every needed method is kept and nothing is logged.
            if (Context.DependencyGraph == null)
                return allPossiblyNeededMethods;

            var unusedMethods = allPossiblyNeededMethods.Except(Context.DependencyGraph.UsedMethods).ToList();

            if (shouldWriteLogFile && unusedMethods.Any())
            {
                var methods = unusedMethods.Select(GetMethodInfo);
                var method = string.Join("\n  - ", methods);
                // Entry shape, e.g. "- Game.Player" followed by an indented line such as "  - Void
                // Update(), isPublic=True" for each unused method.
                var content = $"- {type.FullName}\n  - {method}\n\n";
                File.AppendAllText(logFile, content);
            }

            // Example: needed {Awake, Update, OnFoo} with used {Awake} gives unused {Update,
            // OnFoo}, so only Awake is returned and marked.
            return allPossiblyNeededMethods.Except(unusedMethods);
        }

        private string GetMethodInfo(MethodDefinition method)
        {
            return $"{method.ReturnType.Name} {method.Name}({string.Join(",", method.Parameters.Select(p => p.ParameterType.Name).ToArray())}), isPublic={method.IsPublic}";
        }

        private bool IsFieldNeeded(FieldDefinition field)
        {
            return true;
        }

        /// <summary>
        /// Under either KeepOverall strategy even empty methods are kept; otherwise a method with
        /// no body or an empty body is left unmarked.
        /// </summary>
        private bool IsMethodNeeded(MethodDefinition method)
        {
            // This is a big hammer. When we don't do an analysis phase, we keep all methods.
            if (Context.UnityRootStrategy
                is UnityRootResolutionStrategy.KeepOverallConservative
                or UnityRootResolutionStrategy.KeepOverallFast)
                return true;
            // But even if we don't do an overall analysis, we can delete methods with empty bodies
            if (method.NoOrEmptyBody())
                return false;

            return true;
        }

        private IEnumerable<FieldDefinition> AllPossiblyNeededFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                yield return field;

                // A field is yielded first, then the fields that Utilities reports for its field
                // type.
                foreach (var f in Utilities.AllFieldsOfPossibleNestedType(Context, field.FieldType))
                    yield return f;
            }
        }

        private IEnumerable<MethodDefinition> AllPossiblyNeededMethods(TypeDefinition type)
        {
            return type.Methods;
        }

        bool IsProcessingUnityProject()
        {
            var currentDir = new NPath(Directory.GetCurrentDirectory());
            // Both the Assets and ProjectSettings folders must exist in the current directory;
            // otherwise no log file is created or written.
            return currentDir.DirectoryExists("Assets") && currentDir.DirectoryExists("ProjectSettings");
        }
    }
}
