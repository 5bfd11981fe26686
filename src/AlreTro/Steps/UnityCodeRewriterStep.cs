/*
 * Wraps the base rewriter's two body rewrites so that, when reporting is enabled, each one is
 * recorded in the modification tracker with instruction and exception-handler stats captured
 * before and after it. Linked-away bodies also get their first string literal replaced with a
 * fixed message. They are tagged with a feature name when the method is an instance method of a
 * type that is never instantiated.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Steps
{
    public class UnityCodeRewriterStep : CodeRewriterStep
    {
        public const string FeatureNameUnreachableDueToTypeNeverInstantiated = "UnreachableDueToTypeNeverInstantiated";

        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        protected override void RewriteBodyToLinkedAway(MethodDefinition method)
        {
            ApplyEdit(method, DetermineFeatureName(method), nameof(RewriteBodyToLinkedAway), m =>
            {
                base.RewriteBodyToLinkedAway(m);
                // Only the first ldstr the base rewrite emitted is changed; if it emitted none,
                // the body stays as the base produced it.
                var throwNotSupportedException = method.Body.Instructions.FirstOrDefault(ins => ins.OpCode.Code == Code.Ldstr);
                if (throwNotSupportedException != null)
                {
                    throwNotSupportedException.Operand = "Method body replaced by AlreTro.exe with a NotSupportedException";
                }
            });
        }

        protected override void RewriteBodyToStub(MethodDefinition method)
        {
            ApplyEdit(method, "N/A", nameof(RewriteBodyToStub), m =>
            {
                base.RewriteBodyToStub(m);
            });
        }

        private void ApplyEdit(MethodDefinition method, string featureName, string actionName, Action<MethodDefinition> action)
        {
            // These snapshots stay null when reporting is off, and the record below is skipped
            // under the same check.
            StatsInstruction[] initialInstructions = null;
            StatsExceptionHandler[] initialExceptionHandlers = null;
            if (Context.EnableReport) // only do this work when doing a report
            {
                initialInstructions = method.Body.Instructions.ToStats().ToArray();
                initialExceptionHandlers = method.Body.HasExceptionHandlers
                    ? method.Body.ExceptionHandlers.ToStats().ToArray()
                    : Array.Empty<StatsExceptionHandler>();
            }

            action(method);

            if (Context.EnableReport) // only do this work when doing a report
            {
                Context.ModificationTracker.Record(new AppliedBodyEdit(method.Body, featureName, new BaseAppliedAction[] { new AppliedAction(new ActionAdapter(actionName), initialInstructions, method.Body.Instructions.ToStats().ToArray(), initialExceptionHandlers) }));
            }
        }

        /// <summary>
        /// Carries only the action name for the report; CaptureAction and Apply throw
        /// NotSupportedException.
        /// </summary>
        class ActionAdapter : IModificationAction
        {
            private readonly string _name;

            public ActionAdapter(string name)
            {
                _name = name;
            }

            public BaseAppliedAction CaptureAction() => throw new NotSupportedException();

            public void Apply(MethodDefinition method) => throw new NotSupportedException();

            public string Name => _name;
        }

        private string DetermineFeatureName(MethodDefinition method)
        {
            // Static methods never get this tag, since they can run without an instance.
            if (!method.IsStatic && !Annotations.IsInstantiated(method.DeclaringType))
            {
                return FeatureNameUnreachableDueToTypeNeverInstantiated;
            }

            return "N/A";
        }
    }
}
