using System.Collections.Generic;

namespace TaldeTo.Engine.Dsl;

/// <summary>
/// Supplies variable read + built-in/function dispatch to the DSL evaluator.
/// </summary>
public interface IDslContext
{
    /// <summary>Resolve a DSL variable name to its runtime value.</summary>
    bool TryGetVariable(string name, out object? value);

    /// <summary>Dispatch a built-in / user function.</summary>
    object? CallFunction(string name, IReadOnlyList<object?> args, int line);
}
