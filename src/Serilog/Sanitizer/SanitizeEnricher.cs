/*
 * Rewrites each event's property values by the sanitizer's rules, at any depth: members of
 * destructured objects, dictionary entries and sequence items, whose items are judged under the
 * sequence's own name. A name that is ignored keeps its value, though what lies inside it is still
 * walked. A rule that only takes primitives passes over structures and walks into them instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sanitizer
{
    internal class SanitizeEnricher : ILogEventEnricher
    {
        readonly List<SanitizeRule> _rules;
        readonly List<Func<string, bool>> _ignored;

        public SanitizeEnricher(List<SanitizeRule> rules, List<Func<string, bool>> ignored)
        {
            _rules = rules;
            _ignored = ignored;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            foreach (var property in logEvent.Properties.ToList())
            {
                var value = Sanitize(property.Key, property.Value);
                if (!ReferenceEquals(value, property.Value))
                    logEvent.AddOrUpdateProperty(new LogEventProperty(property.Key, value));
            }
        }

        LogEventPropertyValue Sanitize(string name, LogEventPropertyValue value)
        {
            if (name != null && !_ignored.Any(ignored => ignored(name)))
            {
                var rule = _rules.FirstOrDefault(r => (!r.OnlyPrimitive || value is ScalarValue) && r.Matches(name));
                if (rule != null)
                    return rule.Replace(value);
            }

            switch (value)
            {
                case StructureValue structure:
                    return new StructureValue(structure.Properties.Select(p => new LogEventProperty(p.Name, Sanitize(p.Name, p.Value))), structure.TypeTag);
                case DictionaryValue dictionary:
                    return new DictionaryValue(dictionary.Elements.Select(e => new KeyValuePair<ScalarValue, LogEventPropertyValue>(e.Key, Sanitize(e.Key.Value?.ToString(), e.Value))));
                case SequenceValue sequence:
                    return new SequenceValue(sequence.Elements.Select(e => Sanitize(name, e)));
                default:
                    return value;
            }
        }
    }
}
