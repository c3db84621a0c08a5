/*
 * STAND-IN for the vendor's command-line parser (not served by any registry). Written from its
 * callers in CydaZo: options take one dash; [Switch] sets a bool, [Parameter] takes the next
 * word (ints and comma-separated int lists are converted), [ParameterGroup] properties are created
 * and filled from the same words, and a missing [Required] option or an unknown one is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GNAudio.CommandLineParser.ParameterAttributes;

namespace GNAudio.CommandLineParser.ParameterAttributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
        public ParameterAttribute(string[] names) { Names = names; }
        public string[] Names { get; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SwitchAttribute : ParameterAttribute
    {
        public SwitchAttribute(string[] names) : base(names) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class RequiredAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterGroupAttribute : Attribute
    {
        public string Description { get; set; }
    }
}

namespace GNAudio.CommandLineParser
{
    public abstract class AsyncCommand<TResult, TSettings> where TSettings : class, new()
    {
        public abstract Task<TResult> InvokeAsync(TSettings parameters, string[] args);
    }

    public class CommandLineParseException : Exception
    {
        public CommandLineParseException(string message) : base(message) { }
    }

    public class CommandLineParser
    {
        public T Parse<T>(string[] args) where T : new()
        {
            var settings = new T();
            var options = new Dictionary<string, (object Target, PropertyInfo Property)>(StringComparer.OrdinalIgnoreCase);
            Collect(settings, options);
            var given = new HashSet<PropertyInfo>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-") || !options.TryGetValue(args[i].Substring(1), out var option))
                    throw new CommandLineParseException($"Unknown option '{args[i]}'");
                var property = option.Property;
                if (property.GetCustomAttribute<SwitchAttribute>() != null)
                    property.SetValue(option.Target, true);
                else if (i + 1 < args.Length)
                    property.SetValue(option.Target, Convert(args[++i], property.PropertyType));
                else
                    throw new CommandLineParseException($"Option '{args[i]}' needs a value");
                given.Add(property);
            }
            var missing = options.Values.Select(o => o.Property).Distinct()
                .FirstOrDefault(p => p.GetCustomAttribute<RequiredAttribute>() != null && !given.Contains(p));
            if (missing != null)
                throw new CommandLineParseException($"Missing required option -{missing.GetCustomAttribute<ParameterAttribute>().Names[0]}");
            return settings;
        }

        private static void Collect(object target, Dictionary<string, (object, PropertyInfo)> options)
        {
            foreach (var property in target.GetType().GetProperties())
            {
                if (property.GetCustomAttribute<ParameterGroupAttribute>() != null)
                {
                    var group = Activator.CreateInstance(property.PropertyType);
                    property.SetValue(target, group);
                    Collect(group, options);
                }
                var parameter = property.GetCustomAttribute<ParameterAttribute>();
                foreach (var name in parameter?.Names ?? new string[0])
                    options[name] = (target, property);
            }
        }

        private static object Convert(string value, Type type)
        {
            if (type == typeof(int))
                return int.Parse(value);
            if (type == typeof(int[]) || type == typeof(List<int>))
            {
                var numbers = value.Split(',').Select(int.Parse).ToList();
                return type == typeof(int[]) ? (object)numbers.ToArray() : numbers;
            }
            return value;
        }
    }
}
