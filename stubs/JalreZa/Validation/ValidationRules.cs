// Stands in for the JalreZa framework: business rules and their results.
using System;
using System.Collections.Generic;
using System.Linq;
using JalreZa.Business;
using JalreZa.Business.FieldManager;

namespace JalreZa.Validation
{
    public delegate RuleResult RuleHandler(object target, RuleArgs e);

    public class RuleArgs
    {
        public RuleArgs(IPropertyInfo property)
        {
            Property = property;
        }

        public IPropertyInfo Property { get; }

        public string PropertyName => Property.Name;
    }

    public class MaxLengthRuleArgs : RuleArgs
    {
        public MaxLengthRuleArgs(IPropertyInfo property, int maxLength) : base(property)
        {
            MaxLength = maxLength;
        }

        public int MaxLength { get; }
    }

    /// <summary>
    /// Passed or broken; a broken result may carry its message.
    /// </summary>
    public sealed class RuleResult
    {
        private RuleResult(bool passed, string message)
        {
            Passed = passed;
            Message = message;
        }

        public bool Passed { get; }

        public string Message { get; }

        public static implicit operator RuleResult(bool passed)
        {
            return new RuleResult(passed, null);
        }

        public static implicit operator RuleResult(string brokenMessage)
        {
            return new RuleResult(false, brokenMessage);
        }
    }

    public static class CommonRules
    {
        /// <summary>
        /// A string property may hold at most MaxLengthRuleArgs.MaxLength characters.
        /// </summary>
        public static RuleResult StringMaxLength(object target, RuleArgs e)
        {
            int maxLength = ((MaxLengthRuleArgs)e).MaxLength;
            var value = ((ObjectBase)target).ReadPropertyValue(e.Property) as string;
            if (value == null || value.Length <= maxLength)
                return true;
            return $"{e.Property.FriendlyName} can not exceed {maxLength} characters.";
        }
    }

    /// <summary>
    /// The rules of one object. Rules of a property run in ascending priority and stop after the
    /// first priority that breaks one.
    /// </summary>
    public sealed class ValidationRules
    {
        private readonly object _target;
        private readonly List<(RuleHandler Handler, RuleArgs Args, int Priority)> _rules = new List<(RuleHandler, RuleArgs, int)>();
        private readonly Dictionary<string, List<string>> _brokenRules = new Dictionary<string, List<string>>();

        internal ValidationRules(object target)
        {
            _target = target;
        }

        public bool IsValid
        {
            get
            {
                lock (_brokenRules)
                    return _brokenRules.Count == 0;
            }
        }

        public void AddRule(RuleHandler handler, RuleArgs args, int priority)
        {
            _rules.Add((handler, args, priority));
        }

        public void CheckRules()
        {
            foreach (string propertyName in _rules.Select(r => r.Args.PropertyName).Distinct().ToArray())
                CheckRules(propertyName);
        }

        /// <summary>
        /// The messages of the broken rules of the property, or of all properties for null.
        /// </summary>
        public string[] GetBrokenRules(string propertyName)
        {
            lock (_brokenRules)
            {
                if (propertyName == null)
                    return _brokenRules.Values.SelectMany(m => m).ToArray();
                return _brokenRules.TryGetValue(propertyName, out List<string> messages) ? messages.ToArray() : Array.Empty<string>();
            }
        }

        private void CheckRules(string propertyName)
        {
            var broken = new List<string>();
            foreach (var group in _rules.Where(r => r.Args.PropertyName == propertyName).GroupBy(r => r.Priority).OrderBy(g => g.Key))
            {
                foreach (var rule in group)
                {
                    RuleResult result = rule.Handler(_target, rule.Args);
                    if (!result.Passed)
                        broken.Add(result.Message ?? $"{rule.Args.Property.FriendlyName} is not valid.");
                }

                if (broken.Count > 0)
                    break;
            }

            lock (_brokenRules)
            {
                if (broken.Count > 0)
                    _brokenRules[propertyName] = broken;
                else
                    _brokenRules.Remove(propertyName);
            }
        }
    }
}
