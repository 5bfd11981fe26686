// Stand-in for the Bee build system's conditional collections (Bee.Core), not rebuilt: values registered with
// conditions on a configuration, evaluated for one configuration with For().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bee.Core
{
    public class CollectionWithConditions<TValue, TConfig> : IEnumerable
    {
        readonly List<(Func<TConfig, bool> Condition, Func<TConfig, IEnumerable<TValue>> Values)> _entries = new List<(Func<TConfig, bool>, Func<TConfig, IEnumerable<TValue>>)>();
        // the values added as they are, without a producer: known for any configuration
        readonly List<TValue> _fixedValues = new List<TValue>();

        public void Add(params TValue[] values) => Add(_ => true, values);

        public void Add(IEnumerable<TValue> values) => Add(_ => true, values);

        public void Add(Func<TConfig, bool> condition, params TValue[] values) => Add(condition, (IEnumerable<TValue>)values);

        public void Add(Func<TConfig, bool> condition, IEnumerable<TValue> values)
        {
            var list = values.ToArray();
            _entries.Add((condition, _ => list));
            _fixedValues.AddRange(list);
        }

        public void Add(Func<TConfig, TValue> valueProducer) => Add(_ => true, valueProducer);

        public void Add(Func<TConfig, IEnumerable<TValue>> valuesProducer) => Add(_ => true, valuesProducer);

        public void Add(Func<TConfig, bool> condition, Func<TConfig, TValue> valueProducer) => _entries.Add((condition, c => new[] { valueProducer(c) }));

        public void Add(Func<TConfig, bool> condition, Func<TConfig, IEnumerable<TValue>> valuesProducer) => _entries.Add((condition, valuesProducer));

        public IEnumerable<TValue> For(TConfig config) => _entries.Where(e => e.Condition(config)).SelectMany(e => e.Values(config)).ToArray();

        public IEnumerable<TValue> ForAny() => _fixedValues.Distinct().ToArray();

        public void CopyTo(CollectionWithConditions<TValue, TConfig> other)
        {
            other._entries.AddRange(_entries);
            other._fixedValues.AddRange(_fixedValues);
        }

        IEnumerator IEnumerable.GetEnumerator() => _entries.GetEnumerator();
    }

    public class ValueWithConditions<TValue, TConfig> : IEnumerable
    {
        readonly List<(Func<TConfig, bool> Condition, Func<TConfig, TValue> Value)> _entries = new List<(Func<TConfig, bool>, Func<TConfig, TValue>)>();

        public void Add(TValue value) => Add(_ => true, value);

        public void Add(Func<TConfig, TValue> valueProducer) => Add(_ => true, valueProducer);

        public void Add(Func<TConfig, bool> condition, TValue value) => Add(condition, _ => value);

        public void Add(Func<TConfig, bool> condition, Func<TConfig, TValue> valueProducer) => _entries.Add((condition, valueProducer));

        public void Set(TValue value)
        {
            _entries.Clear();
            Add(value);
        }

        // the last value registered whose condition holds
        public TValue For(TConfig config)
        {
            var entry = _entries.LastOrDefault(e => e.Condition(config));
            return entry.Value == null ? default : entry.Value(config);
        }

        IEnumerator IEnumerable.GetEnumerator() => _entries.GetEnumerator();
    }
}
