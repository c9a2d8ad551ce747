/*
 * Compiles an OData $filter string once into nested closures and returns a predicate that tests
 * objects against it. Tokenize splits the text into punctuation, literal and identifier tokens. A
 * recursive-descent parser then walks those tokens with _position, from ParseOr down through
 * ParseAnd, ParseNot and ParseComparison to ParsePrimary, so or binds loosest and comparisons bind
 * tighter than not. Each parse step returns an evaluator over an environment that maps $it and
 * lambda variables to values. For member paths it also returns the EDM type, which lets
 * ResolveMember reject unknown fields before any evaluation and tells any/all the element type.
 * Values pass through Normalize before comparison, so numbers, enums, GUIDs and dates of different
 * CLR types meet on a common type.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.OData.Edm;

namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// Compiles an OData <c>$filter</c> expression into a test of objects: comparisons (eq, ne, gt, ge, lt, le, in),
/// and/or/not, string and date functions, member paths (a/b) and any/all lambdas over collections. Member names
/// are checked against the EDM type and read from the objects' properties, case-insensitively.
/// </summary>
public sealed class ODataFilter
{
    /// <summary>
    /// Property lookups by runtime type and by the member name as written in the filter, shared by
    /// every compiled filter. A missing property is cached as null too, so repeated misses skip
    /// reflection and go straight to the error.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> Properties = new();
    /// <summary>
    /// Name of the root variable, the object being tested; Compile binds it in each evaluation's
    /// environment, and a path that names no lambda variable reads from it.
    /// </summary>
    private const string It = "$it";

    /// <summary>
    /// Tokens from Tokenize: Kind is the punctuation character itself, 'l' for a literal whose
    /// Value holds the parsed value, or 'i' for an identifier, keyword or function name.
    /// </summary>
    private readonly List<(char Kind, string Text, object? Value)> _tokens;
    /// <summary>
    /// EDM types of the variables in scope while parsing: $it always, plus a lambda's variable
    /// while its body is parsed. Keys are ordinal, so variable names are case-sensitive, unlike
    /// member names.
    /// </summary>
    private readonly Dictionary<string, IEdmType?> _variables = new(StringComparer.Ordinal);
    /// <summary>
    /// Index of the next unread token; every parse method advances it, and each parser instance
    /// serves one Compile call.
    /// </summary>
    private int _position;

    private ODataFilter(string filter, IEdmType? rootType)
    {
        _tokens = Tokenize(filter);
        _variables[It] = rootType;
    }

    /// <summary>
    /// With a null rootType, or one that is not structured, members are not checked here; GetMember
    /// checks them when the predicate runs.
    /// </summary>
    public static Func<object?, bool> Compile(string filter, IEdmType? rootType)
    {
        var parser = new ODataFilter(filter, rootType);
        var (evaluate, _) = parser.ParseOr();
        // ParseOr stops at the first token it cannot use, so leftover tokens mean trailing text;
        // in "a eq 1 b" parsing stops before b.
        if (parser._position < parser._tokens.Count)
        {
            throw parser.Error($"Unexpected '{parser._tokens[parser._position].Text}'");
        }

        // Only a boolean true accepts the item; null or a non-boolean result, such as a bare text
        // field, rejects it.
        return item => evaluate(new Dictionary<string, object?> { [It] = item }) is true;
    }

    private (Func<Dictionary<string, object?>, object?> Evaluate, IEdmType? Type) ParseOr()
    {
        var left = ParseAnd();
        while (TryKeyword("or"))
        {
            // The evaluators are copied into locals before left is replaced. A closure over left
            // itself would call the new evaluator and recurse without end.
            var (l, r) = (left.Evaluate, ParseAnd().Evaluate);
            // A null or non-boolean operand counts as false, and || skips the right side once the
            // left is true.
            left = (env => l(env) is true || r(env) is true, null);
        }

        return left;
    }

    private (Func<Dictionary<string, object?>, object?> Evaluate, IEdmType? Type) ParseAnd()
    {
        var left = ParseNot();
        while (TryKeyword("and"))
        {
            // Same pattern as ParseOr, one level tighter, so "a or b and c" parses as a or (b and
            // c).
            var (l, r) = (left.Evaluate, ParseNot().Evaluate);
            left = (env => l(env) is true && r(env) is true, null);
        }

        return left;
    }

    private (Func<Dictionary<string, object?>, object?> Evaluate, IEdmType? Type) ParseNot()
    {
        if (!TryKeyword("not"))
        {
            return ParseComparison();
        }

        // Recursing allows "not not x"; not of null or of a non-boolean value is true, since only
        // true counts.
        var operand = ParseNot().Evaluate;
        return (env => operand(env) is not true, null);
    }

    private (Func<Dictionary<string, object?>, object?> Evaluate, IEdmType? Type) ParseComparison()
    {
        var left = ParsePrimary();
        // For "x in (a, b)", each element is a primary, not a full expression. x matches when
        // Compare finds it equal to any element: 3 in (1, 3) is true, and null in (null) is true.
        if (TryKeyword("in"))
        {
            Expect('(');
            var values = new List<Func<Dictionary<string, object?>, object?>>();
            do
            {
                values.Add(ParsePrimary().Evaluate);
            } while (TryPunctuation(','));

            Expect(')');
            var item = left.Evaluate;
            return (env =>
            {
                var value = item(env);
                return values.Any(candidate => Compare(value, candidate(env)) == 0);
            }, null);
        }

        // At most one comparison follows the left operand. With none, the left operand is returned
        // as is, such as a boolean field or a function call.
        foreach (var op in new[] { "eq", "ne", "gt", "ge", "lt", "le" })
        {
            if (!TryKeyword(op))
            {
                continue;
            }

            var (l, r) = (left.Evaluate, ParsePrimary().Evaluate);
            return (env =>
            {
                var result = Compare(l(env), r(env));
                // Compare reports incomparable values as int.MaxValue, so gt, ge, lt and le are
                // false for them while ne is true. For example, null gt 5 and null lt 5 are both
                // false, yet null ne 5 is true.
                return op switch
                {
                    "eq" => result == 0,
                    "ne" => result != 0,
                    "gt" => result is > 0 and not int.MaxValue,
                    "ge" => result is >= 0 and not int.MaxValue,
                    "lt" => result is < 0 and not int.MinValue,
                    _ => result is <= 0 and not int.MinValue
                };
            }, null);
        }

        return left;
    }

    private (Func<Dictionary<string, object?>, object?> Evaluate, IEdmType? Type) ParsePrimary()
    {
        // An identifier followed by '(' is a function call; otherwise true, false and null
        // (exactly in lower case) are constants, and any other name starts a member path.
        var token = Next();
        switch (token.Kind)
        {
            case '(':
                // Parentheses restart at ParseOr and pass on the inner expression's EDM type.
                var inner = ParseOr();
                Expect(')');
                return inner;
            case 'l':
                // Tokenize has already parsed the literal, so evaluation only returns it.
                return (_ => token.Value, null);
            case 'i':
                if (Peek('('))
                {
                    return ParseFunction(token.Text);
                }

                return token.Text switch
                {
                    "true" => (_ => true, null),
                    "false" => (_ => false, null),
                    "null" => (_ => null, null),
                    _ => ParsePath(token.Text)
                };
            default:
                throw Error($"Unexpected '{token.Text}'");
        }
    }

    private (Func<Dictionary<string, object?>, object?> Evaluate, IEdmType? Type) ParsePath(string first)
    {
        Func<Dictionary<string, object?>, object?> evaluate;
        IEdmType? type;
        // A first segment that names a variable in scope reads that variable from the environment;
        // this covers $it itself and a lambda's variable.
        if (_variables.TryGetValue(first, out var variableType))
        {
            evaluate = env => env[first];
            type = variableType;
        }
        else
        {
            // Any other first segment is a member of $it: it is checked now against the root EDM
            // type and read during evaluation.
            type = ResolveMember(_variables[It], first);
            evaluate = env => GetMember(env[It], first);
        }

        while (TryPunctuation('/'))
        {
            var name = ExpectIdentifier();
            // any or all ends the path; ParseLambda handles it, and nothing after its closing
            // parenthesis extends the path.
            if (name is "any" or "all" && Peek('('))
            {
                return ParseLambda(evaluate, type, name == "any");
            }

            // source keeps the previous segment's evaluator, for the same closure reason as in
            // ParseOr. For a/b/c the result is c of b of a, and a null at any step yields null.
            var source = evaluate;
            type = ResolveMember(type, name);
            evaluate = env => GetMember(source(env), name);
        }

        return (evaluate, type);
    }

    private (Func<Dictionary<string, object?>, object?> Evaluate, IEdmType? Type) ParseLambda(
        Func<Dictionary<string, object?>, object?> collection, IEdmType? collectionType, bool any)
    {
        Expect('(');
        // Empty parentheses, as in tags/any(), test only whether the collection has any item.
        if (TryPunctuation(')'))
        {
            return (env => Items(collection(env)).Any(), null);
        }

        var variable = ExpectIdentifier();
        Expect(':');
        // The variable has the collection's element type only while its body is parsed. Where
        // collectionType is not an EDM collection, the body's members wait until evaluation to be
        // checked.
        _variables[variable] = (collectionType as IEdmCollectionType)?.ElementType.Definition;
        var body = ParseOr().Evaluate;
        _variables.Remove(variable);
        Expect(')');

        return (env =>
        {
            // Each item gets a copy of the environment with the variable bound, so $it and outer
            // variables stay visible: tags/any(t: t/name eq $it/name).
            bool Matches(object? item) => body(new Dictionary<string, object?>(env) { [variable] = item }) is true;
            // Items treats null, strings and non-collections as empty, so any is then false and
            // all is true.
            var items = Items(collection(env));
            return any ? items.Any(Matches) : items.All(Matches);
        }, null);
    }

    private (Func<Dictionary<string, object?>, object?> Evaluate, IEdmType? Type) ParseFunction(string name)
    {
        Expect('(');
        var arguments = new List<Func<Dictionary<string, object?>, object?>>();
        if (!TryPunctuation(')'))
        {
            do
            {
                // Each argument is a full expression, so nested calls and boolean arguments parse.
                arguments.Add(ParseOr().Evaluate);
            } while (TryPunctuation(','));

            Expect(')');
        }

        // The function is chosen while parsing, so an unknown name fails in Compile; names match
        // case-insensitively. Text functions compare ordinally, so a case-insensitive test wraps
        // the field: contains(tolower(name),'mail'). A null text makes contains, startswith and
        // endswith false and the other text functions null. substring('abcdef',2) is 'cdef', and a
        // third argument gives a length.
        Func<object?[], object?> function = name.ToLowerInvariant() switch
        {
            "contains" => a => Text(a[0]) is { } s && Text(a[1]) is { } t && s.Contains(t, StringComparison.Ordinal),
            "startswith" => a => Text(a[0]) is { } s && Text(a[1]) is { } t && s.StartsWith(t, StringComparison.Ordinal),
            "endswith" => a => Text(a[0]) is { } s && Text(a[1]) is { } t && s.EndsWith(t, StringComparison.Ordinal),
            "tolower" => a => Text(a[0])?.ToLowerInvariant(),
            "toupper" => a => Text(a[0])?.ToUpperInvariant(),
            "trim" => a => Text(a[0])?.Trim(),
            "length" => a => Text(a[0])?.Length,
            "indexof" => a => Text(a[0]) is { } s && Text(a[1]) is { } t ? s.IndexOf(t, StringComparison.Ordinal) : null,
            "concat" => a => string.Concat(a.Select(Text)),
            "substring" => a => Text(a[0]) is { } s
                ? a.Length > 2 ? s.Substring(Convert.ToInt32(a[1]), Convert.ToInt32(a[2])) : s[Convert.ToInt32(a[1])..]
                : null,
            "year" => a => Time(a[0])?.Year,
            "month" => a => Time(a[0])?.Month,
            "day" => a => Time(a[0])?.Day,
            "hour" => a => Time(a[0])?.Hour,
            "minute" => a => Time(a[0])?.Minute,
            "second" => a => Time(a[0])?.Second,
            _ => throw Error($"Unknown function '{name}'")
        };

        // All arguments are evaluated on each call before the function runs.
        return (env => function(arguments.Select(argument => argument(env)).ToArray()), null);
    }

    /// <summary>
    /// Returns the member's EDM type. When the parent type is unknown or not structured it returns
    /// null, and the rest of the path goes unchecked.
    /// </summary>
    private static IEdmType? ResolveMember(IEdmType? type, string name)
    {
        // A member read straight from a collection is rejected; elements must be reached through
        // any or all.
        if (type is IEdmCollectionType)
        {
            throw new ArgumentException($"Invalid $filter: '{name}' is read from a collection; use any() or all().");
        }

        if (type is not IEdmStructuredType structuredType)
        {
            return null;
        }

        var property = structuredType.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Invalid $filter: unknown field '{name}'. Available fields: " +
                                           string.Join(", ", structuredType.Properties().Select(p => p.Name)) + ".");
        return property.Type.Definition;
    }

    private static object? GetMember(object? source, string name)
    {
        if (source == null)
        {
            return null;
        }

        // Dictionaries are read by case-insensitive key, and a missing key reads as null rather
        // than failing.
        if (source is IDictionary<string, object?> dictionary)
        {
            return dictionary.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        // Other objects use public instance properties matched ignoring case; an unknown property
        // fails here, at evaluation.
        var property = Properties.GetOrAdd((source.GetType(), name), key => key.Item1.GetProperty(key.Item2,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase));
        return property != null
            ? property.GetValue(source)
            : throw new ArgumentException($"Invalid $filter: unknown field '{name}'.");
    }

    private static IEnumerable<object?> Items(object? collection) =>
        collection is IEnumerable items and not string ? items.Cast<object?>() : [];

    /// <summary>
    /// Text for the string functions. DateTime values use the MCP time pattern, so startswith on a
    /// date field with '2024-05' matches May 2024. Numbers, already decimals after Normalize, are
    /// written in invariant culture, so an int 5 becomes '5'.
    /// </summary>
    private static string? Text(object? value) => Normalize(value) switch
    {
        null => null,
        string s => s,
        DateTime time => McpDateTimeFormatter.Format(time),
        decimal number => number.ToString(CultureInfo.InvariantCulture),
        var other => Convert.ToString(other, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Dates for the date functions and comparisons. A DateTimeOffset counts by its UTC time,
    /// strings are parsed in invariant culture, and anything else gives null.
    /// </summary>
    private static DateTime? Time(object? value) => Normalize(value) switch
    {
        DateTime time => time,
        DateTimeOffset time => time.UtcDateTime,
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) => time,
        _ => null
    };

    /// <summary>
    /// Enums, GUIDs and chars become strings, DateOnly becomes midnight, and other IConvertible
    /// values such as int, long or double become decimal, so an int property equals the literal 5.
    /// bool, string and the date types are matched earlier because they also implement IConvertible
    /// and must keep their type.
    /// </summary>
    private static object? Normalize(object? value) => value switch
    {
        Enum e => e.ToString(),
        Guid g => g.ToString(),
        char c => c.ToString(),
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        bool or string or DateTime or DateTimeOffset or TimeSpan or null => value,
        IConvertible convertible => convertible.ToDecimal(CultureInfo.InvariantCulture),
        _ => value
    };

    /// <summary>
    /// The order of two values; int.MinValue or int.MaxValue where they are not comparable.
    /// </summary>
    private static int Compare(object? left, object? right)
    {
        (left, right) = (Normalize(left), Normalize(right));
        // null equals only null; null against a value is incomparable rather than smaller.
        if (left == null || right == null)
        {
            return left == right ? 0 : int.MaxValue;
        }

        // If either side is a date, both are read with Time, so '2024-05-01T08:00:00' or a
        // DateOnly compares with a DateTime property. A side that can't be read as a date makes
        // the pair incomparable.
        if (left is DateTime or DateTimeOffset || right is DateTime or DateTimeOffset)
        {
            return Time(left) is { } l && Time(right) is { } r ? l.CompareTo(r) : int.MaxValue;
        }

        // Same-type pairs compare by order, and a TimeSpan on the left also compares with a quoted
        // duration such as '01:30:00'. Any other pair is equal only when Equals says so, and
        // otherwise incomparable.
        return (left, right) switch
        {
            (decimal l, decimal r) => l.CompareTo(r),
            (string l, string r) => Math.Sign(string.CompareOrdinal(l, r)),
            (bool l, bool r) => l.CompareTo(r),
            (TimeSpan l, TimeSpan r) => l.CompareTo(r),
            (TimeSpan l, string r) when TimeSpan.TryParse(r, CultureInfo.InvariantCulture, out var span) => l.CompareTo(span),
            _ => Equals(left, right) ? 0 : int.MaxValue
        };
    }

    private static List<(char Kind, string Text, object? Value)> Tokenize(string filter)
    {
        var tokens = new List<(char, string, object?)>();
        var i = 0;
        while (i < filter.Length)
        {
            var c = filter[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c is '(' or ')' or ',' or ':' or '/')
            {
                tokens.Add((c, c.ToString(), null));
                i++;
            }
            else if (c == '\'')
            {
                // Quoted strings follow OData escaping: two quotes stand for one, so 'it''s' reads
                // as it's.
                var text = new System.Text.StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= filter.Length)
                    {
                        throw new ArgumentException("Invalid $filter: unterminated string literal.");
                    }

                    if (filter[i] == '\'')
                    {
                        if (i + 1 < filter.Length && filter[i + 1] == '\'')
                        {
                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    text.Append(filter[i]);
                }

                // Skips the closing quote.
                i++;
                tokens.Add(('l', text.ToString(), text.ToString()));
            }
            else if (char.IsDigit(c) || (c == '-' && i + 1 < filter.Length && char.IsDigit(filter[i + 1])) || IsGuidAt(filter, i))
            {
                // A literal starts with a digit, a minus before a digit, or a 36-character GUID.
                // It then runs over letters, digits and . : - +, so 2024-05-01T10:00:00+02:00
                // stays one token.
                var start = i++;
                while (i < filter.Length && (char.IsLetterOrDigit(filter[i]) || filter[i] is '.' or ':' or '-' or '+'))
                {
                    i++;
                }

                var text = filter[start..i];
                tokens.Add(('l', text, ParseLiteral(text)));
            }
            else if (char.IsLetter(c) || c is '_' or '$')
            {
                // Identifiers cover field names, keywords, function names and $it; a dot stays
                // inside the identifier.
                var start = i++;
                while (i < filter.Length && (char.IsLetterOrDigit(filter[i]) || filter[i] is '_' or '.'))
                {
                    i++;
                }

                tokens.Add(('i', filter[start..i], null));
            }
            else
            {
                throw new ArgumentException($"Invalid $filter: unexpected '{c}' at position {i}.");
            }
        }

        return tokens;
    }

    private static object ParseLiteral(string text)
    {
        // Numbers are tried first, with a trailing type suffix such as m or L dropped, so 5m is 5.
        if (decimal.TryParse(text.TrimEnd('m', 'M', 'd', 'D', 'l', 'L', 'f', 'F'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return number;
        }

        if (Guid.TryParse(text, out var guid))
        {
            // GUIDs stay strings, matching the strings Normalize makes of Guid properties.
            return guid.ToString();
        }

        // Text with a T is a date-time, and one without an offset is taken as UTC.
        if (text.Contains('T') && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
        {
            return time;
        }

        // A plain date becomes a DateOnly, which Normalize later turns into midnight.
        if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return date;
        }

        throw new ArgumentException($"Invalid $filter: unknown literal '{text}'.");
    }

    /// <summary>
    /// Lets a GUID that starts with a letter be read as a literal instead of an identifier.
    /// </summary>
    private static bool IsGuidAt(string filter, int i) =>
        i + 36 <= filter.Length && Guid.TryParseExact(filter.Substring(i, 36), "D", out _);

    private (char Kind, string Text, object? Value) Next() =>
        _position < _tokens.Count ? _tokens[_position++] : throw Error("Unexpected end");

    private bool Peek(char kind) => _position < _tokens.Count && _tokens[_position].Kind == kind;

    private bool TryPunctuation(char kind)
    {
        if (!Peek(kind))
        {
            return false;
        }

        _position++;
        return true;
    }

    /// <summary>
    /// Keywords match exactly, so and, or, not, in and the comparison operators must be written in
    /// lower case.
    /// </summary>
    private bool TryKeyword(string keyword)
    {
        if (!Peek('i') || _tokens[_position].Text != keyword)
        {
            return false;
        }

        _position++;
        return true;
    }

    private void Expect(char kind)
    {
        if (!TryPunctuation(kind))
        {
            throw Error($"Expected '{kind}'");
        }
    }

    private string ExpectIdentifier() => Peek('i') ? Next().Text : throw Error("Expected a field name");

    /// <summary>
    /// The message counts tokens from 1.
    /// </summary>
    private ArgumentException Error(string message) =>
        new($"Invalid $filter: {message} at token {_position + 1}.");
}
