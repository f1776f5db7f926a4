/*
 * Collects the sanitizer's rules: property names, matched ignoring case, or a name pattern, each
 * with a mask function or a fixed replacement, and the names that no rule touches. Every rule call
 * returns the configuration for chaining; Build registers one SanitizeEnricher with the rules in
 * the order they were added, so the first rule that matches applies.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Serilog.Events;

namespace Serilog.Sanitizer
{
    public class SanitizeConfiguration
    {
        readonly LoggerConfiguration _configuration;
        readonly List<SanitizeRule> _rules = new List<SanitizeRule>();
        readonly List<Func<string, bool>> _ignored = new List<Func<string, bool>>();

        public SanitizeConfiguration(LoggerConfiguration configuration)
        {
            _configuration = configuration;
        }

        public SanitizeConfiguration Sanitize(string[] names, Func<string, string> mask)
        {
            var set = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            _rules.Add(new SanitizeRule(set.Contains, false, value => new ScalarValue(mask(value is ScalarValue scalar ? scalar.Value?.ToString() : value.ToString()))));
            return this;
        }

        public SanitizeConfiguration Sanitize(string[] names, string replacement)
        {
            return Sanitize(names, value => replacement);
        }

        public SanitizeConfiguration Sanitize(string name, string replacement)
        {
            return Sanitize(new[] { name }, replacement);
        }

        public SanitizeConfiguration SanitizeViaRegex(string pattern, string replacement, bool ignoreCase, bool onlyPrimitive)
        {
            var regex = new Regex(pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            _rules.Add(new SanitizeRule(regex.IsMatch, onlyPrimitive, value => new ScalarValue(replacement)));
            return this;
        }

        public SanitizeConfiguration IgnoreProp(bool ignoreCase, params string[] names)
        {
            _ignored.Add(new HashSet<string>(names, ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal).Contains);
            return this;
        }

        public LoggerConfiguration Build()
        {
            return _configuration.Enrich.With(new SanitizeEnricher(_rules, _ignored));
        }
    }

    internal record SanitizeRule(Func<string, bool> Matches, bool OnlyPrimitive, Func<LogEventPropertyValue, LogEventPropertyValue> Replace);
}
