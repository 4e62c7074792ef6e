namespace Obtalix.Core.Bridge;

/// <summary>
/// Turns what came off the wire into the source of a script class.
///
/// * Using directives in the snippet are lifted out of the body and put with
///   the wrapper's own, since inside a method body they would not compile.
///
/// * Statements are placed as they are and end with <c>return null;</c>; a lone
///   expression becomes the value that is returned.
/// </summary>
public static class ScriptSource
{
    public static readonly IReadOnlyList<string> Usings =
    [
        "System",
        "System.Collections.Generic",
        "System.IO",
        "System.Linq",
        "System.Text",
        "Autodesk.Revit.DB",
        "Autodesk.Revit.DB.Structure",
        "Autodesk.Revit.UI",
    ];

    public const string TypeName = "ObtalixBridgeScript";
    public const string MethodName = "Run";

    public static string Wrap(string code)
    {
        var declared = new List<string>();
        var body = new List<string>();

        foreach (var line in code.Replace("\r\n", "\n").Split('\n'))
        {
            var t = line.Trim();
            // Only a line that is a whole using directive is lifted; a using statement with
            // parentheses stays in the body.
            if (t.StartsWith("using ", StringComparison.Ordinal)
                && t.EndsWith(';') && !t.Contains('('))
            {
                declared.Add(t);
                body.Add(string.Empty);
            }
            else
            {
                body.Add(line);
            }
        }

        var text = string.Join("\n", body).TrimEnd();
        // A lone expression is cast to object so value types box and the return type fits.
        var block = IsStatements(text)
            ? text + "\n        return null;"
            : $"return (object?)({text});";

        var usings = string.Join("\n",
            Usings.Select(u => "using " + u + ";").Concat(declared));

        // The "// <code>" marker must stay directly above the block, because CodeLine counts user
        // lines from it.
        return $$"""
        {{usings}}

        #nullable enable
        public static class {{TypeName}}
        {
            public static object? {{MethodName}}(UIApplication app, UIDocument? uidoc, Document? doc, StringBuilder output)
            {
                void print(object? value) => output.AppendLine(value?.ToString());
                // <code>
                {{block}}
            }
        }
        """;
    }

    /// <summary>
    /// Which line of the user's code a failure at <paramref name="wrappedLine"/>
    /// in the wrapped source is on. 0 when it is inside the wrapper.
    /// </summary>
    public static int CodeLine(string wrapped, int wrappedLine)
    {
        var lines = wrapped.Replace("\r\n", "\n").Split('\n').ToList();
        var anchor = lines.FindIndex(l => l.Trim() == "// <code>");
        // The block is the line after the anchor, so a wrappedLine in 1-based numbering lands on
        // user line 1 there; anything at or above the anchor maps to 0.
        var mapped = wrappedLine - (anchor + 1);
        // When the anchor is missing, FindIndex gives -1 and the raw line number is returned as it
        // is.
        return mapped >= 1 ? mapped : 0;
    }

    public static bool IsStatements(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            return true;
        }
        // Text ending in ';' or '}' is taken as statements, so an expression that ends in a brace
        // is placed unchanged rather than returned.
        if (text.EndsWith(';') || text.EndsWith('}'))
        {
            return true;
        }
        return text.StartsWith("return ", StringComparison.Ordinal)
            || text.StartsWith("var ", StringComparison.Ordinal);
    }
}
