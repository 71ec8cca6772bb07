// Stand-in for WMI (System.Management): answers "SELECT props FROM Class", with an optional
// "WHERE Prop <> value" or "= value", from the JSON repository named by NORLELIN_WMI:
// {"root\\cimv2": {"Win32_DiskDrive": [{"Model": "..."}]}}. Association classes hold instances
// {"Antecedent": {"Class": "...", key: value}, "Dependent": {...}} that GetRelated follows. A class the
// repository lacks is a ManagementException ("Invalid class"). SystemRestore.CreateRestorePoint adds an
// instance unless one was made less than 24 hours before.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorleLin.Stubs.Windows;

namespace System.Management;

/// <summary>
/// Imitates System.Management over a JSON repository that Wmi.Load rereads on each call. Searchers
/// parse a small WQL subset and hand it to Wmi.Query. Objects wrap JSON instances, GetRelated walks
/// association instances, and CreateRestorePoint appends an instance and writes the file back.
/// </summary>
public class ManagementException : Exception
{
    public ManagementException(string message) : base(message)
    {
    }
}

public class ObjectGetOptions;

public class InvokeMethodOptions;

public class EnumerationOptions;

public class ManagementScope(string path)
{
    public string Path { get; } = path;
}

public class ObjectQuery(string queryString)
{
    public string QueryString { get; } = queryString;
}

public class ManagementBaseObject : IDisposable
{
    internal ManagementBaseObject(JsonObject properties, IReadOnlyCollection<string>? selected = null)
    {
        Properties = properties;
        Selected = selected;
    }

    internal JsonObject Properties { get; }

    /// <summary>The properties the query asked for; null means all.</summary>
    internal IReadOnlyCollection<string>? Selected { get; }

    /// <summary>Reading a property the query did not select fails, as on Windows.</summary>
    public object? this[string propertyName]
    {
        get
        {
            if (Selected is not null && !Selected.Contains(propertyName, StringComparer.OrdinalIgnoreCase))
                throw new ManagementException("Not found");
            // A property missing from the JSON reads as null here when the query selected all
            // properties, whereas Windows throws ManagementException for a name the class lacks.
            return Wmi.ToValue(Properties[propertyName]);
        }
        set => Properties[propertyName] = JsonSerializer.SerializeToNode(value);
    }

    public void Dispose()
    {
    }
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(Wmi repository, string nameSpace, string className, JsonObject properties, IReadOnlyCollection<string>? selected = null)
        : base(properties, selected)
    {
        Repository = repository;
        NameSpace = nameSpace;
        ClassName = className;
    }

    internal Wmi Repository { get; }
    internal string NameSpace { get; }
    internal string ClassName { get; }

    /// <summary>The objects that the association class links this one to.</summary>
    public ManagementObjectCollection GetRelated(
        string? relatedClass, string? relationshipClass, string? relationshipQualifier, string? relatedQualifier,
        string? relatedRole, string? thisRole, bool classDefinitionsOnly, EnumerationOptions? options)
    {
        var related = new List<ManagementObject>();
        // Unlike Windows, relatedClass, the roles, the qualifiers and the options are ignored, so
        // the far end of every matching link is returned whatever its class. A null
        // relationshipClass fails as an invalid class instead of following all associations.
        foreach (var link in Repository.Instances(NameSpace, relationshipClass ?? string.Empty))
        {
            var ends = link.Select(p => p.Value).OfType<JsonObject>().ToArray();
            if (ends.Length != 2) continue;
            for (var i = 0; i < 2; i++)
            {
                if (Matches(ends[i]) && Repository.Find(NameSpace, ends[1 - i]) is { } other)
                    related.Add(other);
            }
        }

        return new ManagementObjectCollection(related);
    }

    private bool Matches(JsonObject end) =>
        string.Equals(end["Class"]?.ToString(), ClassName, StringComparison.OrdinalIgnoreCase)
        && end.Where(p => p.Key != "Class").All(p => Wmi.SameValue(Properties[p.Key], p.Value));
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly IReadOnlyList<ManagementObject> _objects;

    internal ManagementObjectCollection(IReadOnlyList<ManagementObject> objects) => _objects = objects;

    public int Count => _objects.Count;

    public IEnumerator GetEnumerator() => _objects.GetEnumerator();

    public void Dispose()
    {
    }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _scope;
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString)
    {
    }

    public ManagementObjectSearcher(string scope, string queryString)
    {
        _scope = scope;
        _query = queryString;
    }

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.QueryString)
    {
    }

    public ManagementObjectCollection Get() => Wmi.Load().Query(_scope, _query);

    public void Dispose()
    {
    }
}

public class ManagementClass : IDisposable
{
    private readonly string _scope;
    private readonly string _className;

    public ManagementClass(string path, string className, ObjectGetOptions? options)
    {
        _scope = path;
        _className = className;
    }

    /// <summary>
    /// Returns an empty object, not one shaped by the method's parameter definitions.
    /// </summary>
    public ManagementBaseObject GetMethodParameters(string methodName) => new(new JsonObject());

    /// <summary>Only SystemRestore.CreateRestorePoint is known; it keeps Windows' 24-hour limit.</summary>
    public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions? options)
    {
        if (!_className.Equals("SystemRestore", StringComparison.OrdinalIgnoreCase)
            || !methodName.Equals("CreateRestorePoint", StringComparison.OrdinalIgnoreCase))
            throw new ManagementException("Invalid method");

        var repository = Wmi.Load();
        var nameSpace = Wmi.NameSpace(_scope);
        var points = repository.Instances(nameSpace, _className);
        var now = DateTime.UtcNow;
        var recent = points.Any(p => Wmi.ParseCimDate(p["CreationTime"]?.ToString()) is { } created && now - created < TimeSpan.FromHours(24));
        if (!recent)
        {
            var point = inParameters.Properties.DeepClone().AsObject();
            point["SequenceNumber"] = points.Count + 1;
            point["CreationTime"] = now.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
            repository.Add(nameSpace, _className, point);
        }

        return new ManagementBaseObject(new JsonObject { ["ReturnValue"] = 0u });
    }

    public void Dispose()
    {
    }
}

/// <summary>The JSON repository, read anew for each query.</summary>
internal sealed partial class Wmi : JsonStandInFile
{
    private Wmi() : base("NORLELIN_WMI")
    {
    }

    public static Wmi Load() => new();

    /// <summary>"\\.\root\wmi" and "\\localhost\root\default" name the namespaces root\wmi and root\default.</summary>
    public static string NameSpace(string scope) =>
        scope.StartsWith(@"\\", StringComparison.Ordinal) ? scope[(scope.IndexOf('\\', 2) + 1)..] : scope;

    public ManagementObjectCollection Query(string scope, string query)
    {
        var match = WqlPattern().Match(query);
        // Only a single SELECT with at most one = or <> condition parses. Other WQL that Windows
        // accepts, such as AND or ASSOCIATORS OF, is an Invalid query here.
        if (!match.Success) throw new ManagementException("Invalid query");

        var nameSpace = NameSpace(scope);
        var className = match.Groups["class"].Value;
        var selected = match.Groups["props"].Value.Trim() == "*"
            ? null
            : match.Groups["props"].Value.Split(',', StringSplitOptions.TrimEntries);
        IEnumerable<JsonObject> instances = Instances(nameSpace, className);
        if (match.Groups["where"].Success)
        {
            var property = match.Groups["where"].Value;
            var literal = JsonNode.Parse(match.Groups["value"].Value.Trim().Replace('\'', '"'));
            var equal = match.Groups["op"].Value == "=";
            instances = instances.Where(i => i[property] is not null && SameValue(i[property], literal) == equal);
        }

        return new ManagementObjectCollection(instances
            .Select(i => new ManagementObject(this, nameSpace, className, i, selected))
            .ToArray());
    }

    public List<JsonObject> Instances(string nameSpace, string className)
    {
        if (Root[nameSpace] is not JsonObject classes) throw new ManagementException("Invalid namespace");
        if (classes[className] is not JsonArray instances) throw new ManagementException("Invalid class");
        return instances.OfType<JsonObject>().ToList();
    }

    /// <summary>The instance of the end's class whose key properties equal the end's.</summary>
    public ManagementObject? Find(string nameSpace, JsonObject end)
    {
        var className = end["Class"]?.ToString() ?? string.Empty;
        var instance = Instances(nameSpace, className)
            .FirstOrDefault(i => end.Where(p => p.Key != "Class").All(p => SameValue(i[p.Key], p.Value)));
        return instance is null ? null : new ManagementObject(this, nameSpace, className, instance);
    }

    public void Add(string nameSpace, string className, JsonObject instance)
    {
        ((JsonArray)Root[nameSpace]![className]!).Add(instance);
        Save();
    }

    /// <summary>Numbers compare by value, text without case.</summary>
    public static bool SameValue(JsonNode? left, JsonNode? right) =>
        left is not null && right is not null
        && (left.GetValueKind() == JsonValueKind.Number && right.GetValueKind() == JsonValueKind.Number
            ? left.GetValue<decimal>() == right.GetValue<decimal>()
            : string.Equals(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Text stays text, whole numbers read as uint like WMI's uint32 properties, booleans as bool.</summary>
    public static object? ToValue(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.String => node.GetValue<string>(),
        JsonValueKind.True or JsonValueKind.False => node.GetValue<bool>(),
        JsonValueKind.Number when node.AsValue().TryGetValue<uint>(out var whole) => whole,
        JsonValueKind.Number => node.GetValue<double>(),
        _ => null,
    };

    public static DateTime? ParseCimDate(string? cim) =>
        cim is { Length: >= 14 } && DateTime.TryParseExact(cim[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : null;

    [GeneratedRegex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>\w+)\s*(?<op><>|=)\s*(?<value>.+?))?\s*$",
        RegexOptions.IgnoreCase)]
    private static partial Regex WqlPattern();
}
