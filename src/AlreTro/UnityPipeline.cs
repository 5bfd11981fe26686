/*
 * A pipeline that times each step in a profiler section named after the step's type and records
 * which step is running. That record lets the insertion helpers check their caller. The descriptor
 * helper inserts next to the running step, and the others insert before fixed anchor step types.
 */
using System;
using System.Linq;
using Bee.Core;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Steps;
using AlreTro.Steps.Resolution;
using AlreTro.Steps.Rooting;

namespace AlreTro
{
    public class UnityPipeline : Pipeline
    {
        /// <summary>
        /// Set only while ProcessStep runs. It is cleared in finally even when a step throws, so
        /// later calls are not taken as coming from that step.
        /// </summary>
        private IStep _currentStep;

        protected override void ProcessStep(LinkContext context, IStep step)
        {
            using (LinkerProfiler.Section(context, step.GetType().Name))
            {
                _currentStep = step;

                try
                {
                    base.ProcessStep(context, step);
                }
                finally
                {
                    _currentStep = null;
                }
            }
        }

        /// <summary>
        /// Inserts before the UnityLoadReferencesStep. If no step of exactly that type is in the
        /// list, it throws, since the resolution phase is then taken as over.
        /// </summary>
        public void AddResolutionStep(IStep step)
        {
            if (_currentStep != null && _currentStep.GetType() == typeof(UnityLoadReferencesStep))
            {
                var loadRefsStep = FindStep<UnityLoadReferencesStep>();
                if (loadRefsStep == null)
                {
                    throw new InvalidOperationException(
                        $"Cannot add a resolution phase step after the resolution phase has completed.  Attempted to add step `{step.GetType()}`");
                }

                AddStepBefore(loadRefsStep, step);
            }
            else
            {
                var loadRefsStep = FindStep<UnityLoadReferencesStep>();
                if (loadRefsStep == null)
                {
                    throw new InvalidOperationException(
                        $"Cannot add a resolution phase step after the resolution phase has completed.  Attempted to add step `{step.GetType()}`");
                }

                AddStepBefore(loadRefsStep, step);
            }
        }

        /// <summary>
        /// Callable only while ResolveFromDescriptorsStep itself is running, and the new step is
        /// placed after it.
        /// </summary>
        public void AddDescriptorResolutionStep(IStep step)
        {
            if (_currentStep == null || _currentStep.GetType() != typeof(ResolveFromDescriptorsStep))
            {
                throw new InvalidOperationException("This method can only be used by the `ResolveFromDescriptorsStep` step");
            }

            AddStepAfter(_currentStep, step);
        }

        /// <summary>
        /// Needs an exact type match, so a subclass of T is skipped. Returns the first match, or
        /// null.
        /// </summary>
        private IStep FindStep<T>() where T:IStep
        {
            foreach (var potential in GetSteps().OfType<T>())
            {
                if (potential.GetType() == typeof(T))
                {
                    return potential;
                }
            }

            return null;
        }


        public void AddRootMarkingStepAfterLoadReferences(IStep step)
        {
            // Anchors on ResolveFromPreserveAttribute.
            AddStepBefore(typeof(ResolveFromPreserveAttribute), step);
        }

        public void AddRootMarkingStepBeforeLoadReferences(IStep step)
        {
            AddStepBefore(typeof(UnityLoadReferencesStep), step);
        }

        public void AddAnnotationStep(IStep step)
        {
            AddStepBefore(typeof(TypeMapStep), step);
        }

        public void AddStepBeforeMarking(IStep step)
        {
            AddStepBefore(typeof(UnityMarkStep), step);
        }

        public void AddStepBeforeOutput(IStep step)
        {
            AddStepBefore(typeof(OutputStep), step);
        }
    }
}
