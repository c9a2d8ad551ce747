namespace Oblatix.CyveTor.Server.Ai.Tagging.Prompt;

using System.Text;

/// <summary>
/// The renderer for the AI tagging prompt template: conditionals are preprocessed and placeholders
/// substituted in C#.
/// </summary>
/// <remarks>
/// <para>
/// The directive lines: <c>#if &lt;expr&gt;</c> / <c>#elif &lt;expr&gt;</c> / <c>#else</c> / <c>#end</c>,
/// each starting at the beginning of the line. <c>&lt;expr&gt;</c> is one flag or several flags joined by
/// spaces, every one required; a flag prefixed with <c>!</c> is negated, e.g. <c>#if person !freelancer</c>.
/// A single <c>#end</c> closes an <c>#if</c> together with all of its <c>#elif</c> branches.
/// </para>
/// <para>Placeholders are <c>{{ name }}</c>; whitespace inside the braces is ignored.</para>
/// <para>
/// Unknown flags, unknown placeholders and unbalanced directives throw
/// <see cref="InvalidOperationException"/>.
/// </para>
/// </remarks>
internal static class AiTagPromptTemplate {
	/// <summary>
	/// Renders the template against a flag bag and placeholder map.
	/// </summary>
	internal static string Render(
		string template,
		IReadOnlyDictionary<string, bool> flags,
		IReadOnlyDictionary<string, string>? placeholders = null) {
		var output = new StringBuilder();
		// Each frame: (the directive's condition, the frame is in its #else part, the frame was opened by
		// an #elif). A line is emitted when every frame's condition differs from its #else state.
		var stack = new List<(bool Condition, bool InElse, bool FromElif)>();
		// An empty stack yields true, so top-level lines are always emitted.
		bool Emitting() => stack.All(t => t.Condition != t.InElse);

		var lineNumber = 0;
		foreach (var raw in template.Split('\n')) {
			lineNumber++;
			// Strips the CR of CRLF endings. Output lines are joined with LF only.
			var line = raw.TrimEnd('\r');
			if (line.StartsWith("#if ", StringComparison.Ordinal)) {
				// Flags are evaluated even inside skipped branches, so an unknown flag throws
				// wherever it appears.
				stack.Add((Evaluate(line[4..], flags, lineNumber), false, false));
			}
			else if (line.StartsWith("#elif ", StringComparison.Ordinal)) {
				// Rejects an #elif that follows #else. After an #elif the top frame is that
				// #elif's own frame, so further #elif lines chain.
				if (stack.Count == 0 || stack[^1].Item2) {
					throw new InvalidOperationException($"Prompt template line {lineNumber}: #elif without matching #if.");
				}
				// Marking the preceding frame as in its #else part means its condition must now be
				// false. For example, "#if a" then "#elif b" emits only when a is false and b is
				// true.
				stack[^1] = (stack[^1].Item1, true, stack[^1].Item3);
				stack.Add((Evaluate(line[6..], flags, lineNumber), false, true));
			}
			else if (line == "#else") {
				if (stack.Count == 0 || stack[^1].Item2) {
					throw new InvalidOperationException($"Prompt template line {lineNumber}: #else without matching #if.");
				}
				stack[^1] = (stack[^1].Item1, true, stack[^1].Item3);
			}
			else if (line == "#end") {
				if (stack.Count == 0) {
					throw new InvalidOperationException($"Prompt template line {lineNumber}: #end without matching #if.");
				}
				// Pop the #elif frames and then the #if frame they belong to.
				bool fromElif;
				// Always pops at least once, and stops after popping the first frame not opened by
				// #elif, which is the matching #if.
				do {
					(_, _, fromElif) = stack[^1];
					stack.RemoveAt(stack.Count - 1);
				} while (fromElif);
			}
			else if (Emitting()) {
				// The separator goes only between emitted lines, so the result has no trailing
				// newline.
				if (output.Length > 0) {
					output.Append('\n');
				}
				// Placeholders are checked only on emitted lines. With no map, any placeholder
				// throws.
				output.Append(Substitute(line, placeholders ?? new Dictionary<string, string>(), lineNumber));
			}
		}
		if (stack.Count > 0) {
			throw new InvalidOperationException("Prompt template: unclosed #if.");
		}
		return output.ToString();
	}

	/// <summary>Every space-separated flag, optionally negated with <c>!</c>, must hold; unknown flags throw.</summary>
	private static bool Evaluate(string expression, IReadOnlyDictionary<string, bool> flags, int lineNumber) {
		var included = true;
		// An expression with no terms evaluates to true.
		foreach (var term in expression.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
			var negated = term.StartsWith('!');
			var name = negated ? term[1..] : term;
			if (!flags.TryGetValue(name, out var value)) {
				throw new InvalidOperationException($"Prompt template line {lineNumber}: unknown flag '{name}'.");
			}
			included = included && (negated ? !value : value);
		}
		return included;
	}

	/// <summary>
	/// Replaces every <c>{{ name }}</c> (inner whitespace tolerated) and throws on a placeholder the map
	/// does not carry or on unclosed braces.
	/// </summary>
	private static string Substitute(string line, IReadOnlyDictionary<string, string> placeholders, int lineNumber) {
		if (line.IndexOf("{{", StringComparison.Ordinal) < 0) {
			return line;
		}
		var output = new StringBuilder();
		var copied = 0;
		for (var opening = line.IndexOf("{{", StringComparison.Ordinal);
			 opening >= 0;
			 opening = line.IndexOf("{{", copied, StringComparison.Ordinal)) {
			var closing = line.IndexOf("}}", opening, StringComparison.Ordinal);
			if (closing < 0) {
				throw new InvalidOperationException($"Prompt template line {lineNumber}: unclosed '{{{{'.");
			}
			// For example, "a{{ n }}b" with n mapped to "5" gives "a5b".
			var name = line[(opening + 2)..closing].Trim();
			if (!placeholders.TryGetValue(name, out var value)) {
				throw new InvalidOperationException($"Prompt template line {lineNumber}: unknown placeholder '{name}'.");
			}
			output.Append(line, copied, opening - copied).Append(value);
			copied = closing + 2;
		}
		return output.Append(line, copied, line.Length - copied).ToString();
	}
}
