/*
 * Extension Add overloads let build rules register conditional entries on Bee collections and
 * values while writing their lambdas against IL2CPP-specific configuration types. Entries keyed by
 * AppPackageConfiguration get a type test around the caller's condition, so they apply only to
 * Il2CppAppPackageConfiguration, and the value lambda casts after that test. Entries keyed by
 * NativeProgramConfiguration are cast to CompilationRequestConfiguration with no test, so every
 * configuration they see must be of that type.
 */
using System;
using System.Collections.Generic;
using Bee.Core;
using Bee.NativeProgramSupport;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    // Contains extensions for Bee's CollectionWithConditions<T> / ValueWithConditions<T> that
    // allow working with Il2CppAppPackageConfiguration instead of only NativeAppPackageConfiguration.
    //
    // To not collide with the provided methods directly added to CollectionWithConditions<T>,
    // the methods here have to be more specialized, e.g. work with ThingProducer instead of Thing,
    // have different or additional generic parameters etc.
    public static class CollectionWithConditionsExtensions
    {
        /// <summary>
        /// The type test is the whole condition, so the entry matches every Il2Cpp package
        /// configuration and nothing else. The cast in the value lambda relies on that test.
        /// </summary>
        public static void Add<TValue>(this CollectionWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, TValue> valueDependingOnConfig)
        {
            collection.Add(c => c is Il2CppAppPackageConfiguration, c => valueDependingOnConfig((Il2CppAppPackageConfiguration)c));
        }

        /// <summary>
        /// Same filtering as the single-value form, but one configuration may yield several values.
        /// </summary>
        public static void Add<TValue>(this CollectionWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, IEnumerable<TValue>> valuesDependingOnConfig)
        {
            collection.Add(c => c is Il2CppAppPackageConfiguration, c => valuesDependingOnConfig((Il2CppAppPackageConfiguration)c));
        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so the caller's condition only ever receives an Il2Cpp
        /// configuration. For any other package configuration the result is false without calling
        /// it.
        /// </summary>
        public static void Add<TValue>(this CollectionWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, bool> condition, Func<Il2CppAppPackageConfiguration, TValue> valueDependingOnConfig)
        {
            collection.Add(c => (c is Il2CppAppPackageConfiguration il2cppApc) && condition(il2cppApc), c => valueDependingOnConfig((Il2CppAppPackageConfiguration)c));
        }

        public static void Add<TValue>(this CollectionWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, bool> condition, Func<Il2CppAppPackageConfiguration, IEnumerable<TValue>> valuesDependingOnConfig)
        {
            collection.Add(c => (c is Il2CppAppPackageConfiguration il2cppApc) && condition(il2cppApc), c => valuesDependingOnConfig((Il2CppAppPackageConfiguration)c));
        }

        /// <summary>
        /// Takes a fixed value instead of a producer, still gated by the type test plus the
        /// caller's condition.
        /// </summary>
        public static void Add<TValue>(this CollectionWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, bool> condition, TValue value)
        {
            collection.Add(c => (c is Il2CppAppPackageConfiguration il2cppApc) && condition(il2cppApc), value);
        }

        /// <summary>
        /// With params, a call such as Add(c =&gt; cond, a, b) adds both a and b when cond holds.
        /// Use the IEnumerable overload below for an existing sequence.
        /// </summary>
        public static void Add<TValue>(this CollectionWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, bool> condition, params TValue[] values)
        {
            collection.Add(c => (c is Il2CppAppPackageConfiguration il2cppApc) && condition(il2cppApc), values);
        }

        public static void Add<TValue>(this CollectionWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, bool> condition, IEnumerable<TValue> values)
        {
            collection.Add(c => (c is Il2CppAppPackageConfiguration il2cppApc) && condition(il2cppApc), values);
        }

        /// <summary>
        /// A condition-only call would otherwise bind to the params overload with zero values and
        /// add nothing. The error-level Obsolete makes such a call fail to compile instead; throw
        /// null only satisfies the compiler.
        /// </summary>
        [Obsolete("You have to add at least one value", true)]
        public static void Add<TValue>(this CollectionWithConditions<TValue, NativeProgramConfiguration> self,
            Func<CompilationRequestConfiguration, bool> condition)
        {
            throw null;
        }

        /// <summary>
        /// Unlike the package overloads, there is no type test. A configuration that is not a
        /// CompilationRequestConfiguration makes the cast throw InvalidCastException.
        /// </summary>
        public static void Add<TValue>(this CollectionWithConditions<TValue, NativeProgramConfiguration> self, Func<CompilationRequestConfiguration, TValue> valueproducer)
        {
            self.Add(configuration => valueproducer((CompilationRequestConfiguration)configuration));
        }

        public static void Add<TValue>(this CollectionWithConditions<TValue, NativeProgramConfiguration> self, Func<CompilationRequestConfiguration, bool> condition, params TValue[] values)
        {
            self.Add(npc => condition((CompilationRequestConfiguration)npc), values);
        }

        /// <summary>
        /// Joins both conditions with &amp;&amp;, so condition2 runs only when condition1 is true.
        /// The explicitly typed lambda parameter makes the call bind to the single-condition
        /// overload above rather than Bee's own.
        /// </summary>
        public static void Add<TValue>(this CollectionWithConditions<TValue, NativeProgramConfiguration> self, Func<CompilationRequestConfiguration, bool> condition1, Func<CompilationRequestConfiguration, bool> condition2, params TValue[] values)
        {
            Add(self, (CompilationRequestConfiguration c) => condition1(c) && condition2(c), values);
        }

        public static void Add<TValue>(this CollectionWithConditions<TValue, NativeProgramConfiguration> self, Func<CompilationRequestConfiguration, bool> condition, IEnumerable<TValue> values)
        {
            self.Add(npc => condition((CompilationRequestConfiguration)npc), values);
        }

        /// <summary>
        /// Same two-condition combination, forwarding a sequence of values instead of a params
        /// array.
        /// </summary>
        public static void Add<TValue>(this CollectionWithConditions<TValue, NativeProgramConfiguration> self, Func<CompilationRequestConfiguration, bool> condition1, Func<CompilationRequestConfiguration, bool> condition2, IEnumerable<TValue> values)
        {
            Add(self, (CompilationRequestConfiguration c) => condition1(c) && condition2(c), values);
        }

        /// <summary>
        /// The condition and the producer each cast the configuration on their own. This form
        /// produces one value per configuration, while the next produces a sequence.
        /// </summary>
        public static void Add<TValue>(this CollectionWithConditions<TValue, NativeProgramConfiguration> self, Func<CompilationRequestConfiguration, bool> condition, Func<CompilationRequestConfiguration, TValue> valueProducer)
        {
            self.Add(npc => condition((CompilationRequestConfiguration)npc), npc => valueProducer((CompilationRequestConfiguration)npc));
        }

        public static void Add<TValue>(this CollectionWithConditions<TValue, NativeProgramConfiguration> self, Func<CompilationRequestConfiguration, bool> condition, Func<CompilationRequestConfiguration, IEnumerable<TValue>> valueProducer)
        {
            self.Add(npc => condition((CompilationRequestConfiguration)npc), npc => valueProducer((CompilationRequestConfiguration)npc));
        }
    }

    /// <summary>
    /// Mirrors the collection extensions for ValueWithConditions and offers only single-value
    /// forms.
    /// </summary>
    public static class ValueWithConditionsExtensions
    {
        /// <summary>
        /// With only the type test as condition, a non-IL2CPP package configuration gets nothing
        /// from this entry.
        /// </summary>
        public static void Add<TValue>(this ValueWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, TValue> valueDependingOnConfig)
        {
            collection.Add(c => c is Il2CppAppPackageConfiguration, c => valueDependingOnConfig((Il2CppAppPackageConfiguration)c));
        }

        /// <summary>
        /// The caller's condition is reached only after the type test succeeds, so it never sees
        /// another configuration type.
        /// </summary>
        public static void Add<TValue>(this ValueWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, bool> condition, Func<Il2CppAppPackageConfiguration, TValue> valueDependingOnConfig)
        {
            collection.Add(c => (c is Il2CppAppPackageConfiguration il2cppApc) && condition(il2cppApc), c => valueDependingOnConfig((Il2CppAppPackageConfiguration)c));
        }

        public static void Add<TValue>(this ValueWithConditions<TValue, AppPackageConfiguration> collection, Func<Il2CppAppPackageConfiguration, bool> condition, TValue value)
        {
            collection.Add(c => (c is Il2CppAppPackageConfiguration il2cppApc) && condition(il2cppApc), value);
        }

        /// <summary>
        /// Casts with no type test, so a NativeProgramConfiguration of another type throws
        /// InvalidCastException.
        /// </summary>
        public static void Add<TValue>(this ValueWithConditions<TValue, NativeProgramConfiguration> self, Func<CompilationRequestConfiguration, TValue> valueProducer)
        {
            self.Add(configuration => valueProducer((CompilationRequestConfiguration)configuration));
        }
    }
}
