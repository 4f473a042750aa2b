/*
 * Keeps a case-insensitive snapshot of environment variables and answers lookups against it.
 * Capture reads the process environment once, and the query methods then read only that snapshot.
 * The constructor also accepts any key/value sequence.
 */
using System;
using System.Collections.Generic;

namespace Avalonia.Telemetry;

internal sealed class BuildEnvironment
{
    /// <summary>
    /// Keys compare ordinal ignoring case, so "Path" and "PATH" are the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _variables = new(StringComparer.OrdinalIgnoreCase);

    public BuildEnvironment(IEnumerable<KeyValuePair<string, string>> variables)
    {
        // The indexer assignment means a later duplicate key, including one differing only in
        // case, replaces the earlier value instead of throwing.
        foreach (var variable in variables)
            _variables[variable.Key] = variable.Value;
    }

    public static BuildEnvironment Capture()
    {
        var variables = new List<KeyValuePair<string, string>>();

        try
        {
            // Entries whose key or value is not a string are skipped.
            foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
            {
                if (variable.Key is string key && variable.Value is string value)
                {
                    variables.Add(new KeyValuePair<string, string>(key, value));
                }
            }
        }
        catch (Exception ex)
        {
            // If enumeration fails, the failure is logged and the variables collected before it
            // are still returned.
            Logger.LogException(ex, "Failed to read the environment.");
        }

        return new BuildEnvironment(variables);
    }

    public bool Contains(string name) => _variables.ContainsKey(name);

    public string? Get(string name) => _variables.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// An empty value counts as not set, unlike Contains, which is true for any present key.
    /// </summary>
    public bool IsSet(string name) => !string.IsNullOrEmpty(Get(name));

    /// <summary>
    /// A missing variable gives false; the default comparison ignores case, so "TRUE" matches
    /// "true".
    /// </summary>
    public bool HasValue(string name, string value, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        => Get(name) is { } actual && string.Equals(actual, value, comparison);
}
