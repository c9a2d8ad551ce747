/*
 * Renders a prompt template line by line. Directive lines push or pop frames on a condition stack.
 * Other lines are kept only while every frame allows output; kept lines go through placeholder
 * substitution and are joined with '\n'. Directives are evaluated even inside removed sections, so
 * an unknown flag or an unbalanced directive fails there too. Any unresolved name or malformed
 * structure throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

/// <summary>The small conditional preprocessor for the prompt markdown templates (SPEC 4.2.2): `#if FLAG` /
/// `#elif FLAG` / `#else` / `#end` (nestable, '!' negates, conditions AND) keep whole sections in or out — a
/// removed section never executes and leaves no stray blank block — and `{{name}}` placeholders are substituted
/// from the supplied values. Every directive / flag / placeholder must resolve (a typo fails the render rather
/// than shipping a broken prompt into the corpus). Deterministic; shared by production and the simulation.</summary>
internal static class AiTagPromptTemplate
{
    /// <summary>Renders a template — see the directives above</summary>
    internal static string Render(
        string template,
        IReadOnlyDictionary<string, bool> flags,
        IReadOnlyDictionary<string, string>? values = null)
    {
        StringBuilder lines = new StringBuilder();
        // One frame per open #if or #elif. Emit is its condition result, HasElse marks that an
        // #elif or #else has switched it to its else side, and FromElif marks frames pushed by
        // #elif so #end can pop the whole chain.
        List<(bool Emit, bool HasElse, bool FromElif)> stack = new List<(bool, bool, bool)>();

        // A frame allows output when its condition holds before the switch, or fails after it. For
        // example, (true, false) emits and (true, true) suppresses.
        bool Emitting() => stack.All(frame => frame.Emit != frame.HasElse);

        int lineNumber = 0;
        foreach (string raw in template.Split('\n'))
        {
            lineNumber++;
            // Trimming '\r' lets CRLF templates render with plain '\n' separators and keeps
            // "#else" / "#end" comparisons exact.
            string line = raw.TrimEnd('\r');

            if (line.StartsWith("#if ", StringComparison.Ordinal))
            {
                stack.Add((Evaluate(line[4..], flags, lineNumber), false, false));
            }
            else if (line.StartsWith("#elif ", StringComparison.Ordinal))
            {
                if (stack.Count == 0 || stack[stack.Count - 1].HasElse)
                {
                    throw new InvalidOperationException($"Prompt template line {lineNumber}: #elif without matching #if.");
                }

                (bool Emit, bool HasElse, bool FromElif) frame = stack[stack.Count - 1];
                // Switching the current frame to its else side and pushing the new condition makes
                // the #elif body emit only when the earlier condition failed and this one holds:
                // for `#if A` / `#elif B`, that is !A && B.
                stack[stack.Count - 1] = (frame.Emit, true, frame.FromElif);

                stack.Add((Evaluate(line[6..], flags, lineNumber), false, true));
            }
            else if (line == "#else")
            {
                if (stack.Count == 0 || stack[stack.Count - 1].HasElse)
                {
                    throw new InvalidOperationException($"Prompt template line {lineNumber}: #else without matching #if.");
                }

                (bool Emit, bool HasElse, bool FromElif) frame = stack[stack.Count - 1];
                stack[stack.Count - 1] = (frame.Emit, true, frame.FromElif);
            }
            else if (line == "#end")
            {
                if (stack.Count == 0)
                {
                    throw new InvalidOperationException($"Prompt template line {lineNumber}: #end without matching #if.");
                }

                bool fromElif;
                // Pops the #elif frames and then the originating #if frame. For example, `#if A` /
                // `#elif B` / `#elif C` / `#end` removes C, B and A in turn.
                do
                {
                    fromElif = stack[stack.Count - 1].FromElif;
                    stack.RemoveAt(stack.Count - 1);
                } while (fromElif);
            }
            else if (Emitting())
            {
                // The separator goes only between emitted lines, so suppressed lines leave no
                // blank. An empty first emitted line adds nothing, so leading blank lines are
                // dropped.
                if (lines.Length > 0)
                {
                    lines.Append('\n');
                }

                // With no values supplied, any placeholder on an emitted line throws.
                lines.Append(Substitute(line, values ?? new Dictionary<string, string>(), lineNumber));
            }
        }

        if (stack.Count > 0)
        {
            throw new InvalidOperationException("Prompt template: unclosed #if.");
        }

        return lines.ToString();
    }

    private static bool Evaluate(string condition, IReadOnlyDictionary<string, bool> flags, int lineNumber)
    {
        // Terms are ANDed, so an empty condition is true. With A=true and B=false, "A !B" gives
        // true.
        bool result = true;
        foreach (string term in condition.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            bool negated = term.StartsWith('!');
            string name = negated ? term[1..] : term;
            if (!flags.TryGetValue(name, out bool value))
            {
                throw new InvalidOperationException($"Prompt template line {lineNumber}: unknown flag '{name}'.");
            }

            result &= negated ? !value : value;
        }

        return result;
    }

    private static string Substitute(string line, IReadOnlyDictionary<string, string> values, int lineNumber)
    {
        int open = line.IndexOf("{{", StringComparison.Ordinal);
        if (open < 0)
        {
            return line;
        }

        StringBuilder result = new StringBuilder();
        int cursor = 0;
        while (open >= 0)
        {
            int close = line.IndexOf("}}", open, StringComparison.Ordinal);
            if (close < 0)
            {
                throw new InvalidOperationException($"Prompt template line {lineNumber}: unclosed '{{{{'.");
            }

            // Whitespace inside the braces is ignored, so "{{ name }}" and "{{name}}" resolve
            // alike.
            string placeholder = line[(open + 2)..close].Trim();
            if (!values.TryGetValue(placeholder, out string? value))
            {
                throw new InvalidOperationException($"Prompt template line {lineNumber}: unknown placeholder '{placeholder}'.");
            }

            result.Append(line, cursor, open - cursor).Append(value);
            // Scanning resumes after the closing braces, so a substituted value containing "{{" is
            // never expanded again. For example, "a {{x}} b" with x="1" gives "a 1 b".
            cursor = close + 2;
            open = line.IndexOf("{{", cursor, StringComparison.Ordinal);
        }

        return result.Append(line, cursor, line.Length - cursor).ToString();
    }
}
