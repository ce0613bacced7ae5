/*
 * Loads an SDK assembly at runtime by reflection and calls its public static methods by name. Load
 * finds the DLL in the application folder and picks the API type. Install and Dispose bracket a
 * session by calling installMozaSDK and removeMozaSDK, and a flag lets each run once per session.
 * Invoke matches a method by name and by the count of its non-by-ref parameters, fills by-ref
 * slots with defaults, and pulls an ERRORCODE enum's text out of the out parameters or the return
 * value. Load must succeed before Install, Invoke or DescribeMethods, because they dereference the
 * API type without a check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BririRo.PC.Wheelbases;

/// <summary>
/// MOZA SDK'sinin <c>MOZA_API_CSharp.dll</c>'ini uygulama klasöründen
/// reflection ile yükler ve static metotlarını adlarına göre çağırır.
/// </summary>
public sealed class MozaSdk : IDisposable
{
    private const string AssemblyFile = "MOZA_API_CSharp.dll";

    /// <summary>
    /// Null until Load succeeds. Once set, Load returns early, so the assembly is loaded at most
    /// once per instance.
    /// </summary>
    private Type? _api;
    /// <summary>
    /// True between Install and Dispose. This lets Dispose skip the removal call when nothing was
    /// installed and makes repeated Dispose calls harmless.
    /// </summary>
    private bool _installed;

    public string? LoadError { get; private set; }
    public bool IsInstalled => _installed;

    public bool Load()
    {
        // After a successful load, later calls return true at once. A failed load leaves _api
        // null, so the next call tries again.
        if (_api != null) return true;

        var path = Path.Combine(AppContext.BaseDirectory, AssemblyFile);
        if (!File.Exists(path))
        {
            LoadError = $"{AssemblyFile} bulunamadı ({path}). bririro\\vendor\\MOZA_SDK klasörü yerinde mi?";
            return false;
        }

        try
        {
            // If the known type name is missing, the first type that declares a public
            // installMozaSDK method is used instead.
            var assembly = Assembly.LoadFrom(path);

            // Bilinen ad yoksa installMozaSDK metodunu taşıyan tip aranır.
            _api = assembly.GetType("mozaAPI.mozaAPI")
                   ?? assembly.GetTypes().FirstOrDefault(t => t.GetMethod("installMozaSDK") != null);

            if (_api == null)
            {
                LoadError = "SDK içinde mozaAPI sınıfı bulunamadı.";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while loading or scanning types is stored as LoadError text instead of
            // being thrown.
            LoadError = ex.Message;
            return false;
        }
    }

    public void Install()
    {
        if (_installed) return;
        // The flag is set only after this call returns. If installMozaSDK throws, Install can be
        // retried, and Dispose will not call removeMozaSDK.
        Invoke("installMozaSDK");
        _installed = true;
    }

    /// <summary>SDK'nin dışa açtığı static metotları imzalarıyla birlikte döker.</summary>
    public IEnumerable<string> DescribeMethods(Func<string, bool> filter)
    {
        // Out parameters are also by-ref, so IsOut is checked first to tell "out" from "ref". For
        // example, a method int Foo(out ERRORCODE err) is listed as "Int32 Foo(out ERRORCODE
        // err)".
        return _api!.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => filter(m.Name))
            .OrderBy(m => m.Name)
            .Select(m => $"{TypeName(m.ReturnType)} {m.Name}(" +
                         string.Join(", ", m.GetParameters().Select(p =>
                             $"{(p.IsOut ? "out " : p.ParameterType.IsByRef ? "ref " : "")}{TypeName(p.ParameterType)} {p.Name}")) +
                         ")");
    }

    /// <summary>
    /// SDK metodunu adıyla çağırır; ref/out parametrelere varsayılan değer
    /// verilir, diğerleri sırayla <paramref name="inputs"/>'tan alınır.
    /// Dönüş: (dönüş değeri, ERRORCODE metni).
    /// </summary>
    public (object? returnValue, string error) Invoke(string name, params object[] inputs)
    {
        // Overloads are told apart only by their count of non-by-ref parameters, which must equal
        // inputs.Length. For example, a setter taking two ints plus an out error code matches
        // Invoke(name, a, b). If several overloads match, the first one GetMethods returns is
        // used.
        var methods = _api!.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.Name == name && m.GetParameters().Count(p => !p.ParameterType.IsByRef) == inputs.Length)
            .ToArray();
        var method = methods.FirstOrDefault() ?? throw new MissingMethodException($"SDK'da {name}({inputs.Length} parametre) yok");

        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];
        int inputIndex = 0;
        for (int i = 0; i < parameters.Length; i++)
        {
            var pType = parameters[i].ParameterType;
            if (pType.IsByRef)
            {
                var inner = pType.GetElementType()!;
                // Value-type slots get default(T) and reference-type slots get null. The SDK
                // method fills them, and they are read back from args afterwards.
                args[i] = inner.IsValueType ? Activator.CreateInstance(inner) : null;
            }
            else
            {
                var v = inputs[inputIndex++];
                // A string passed for an enum parameter is parsed by member name. Every other
                // input is passed unchanged, so its runtime type must fit the parameter.
                args[i] = v is string s && pType.IsEnum ? Enum.Parse(pType, s) : v;
            }
        }

        object? ret;
        try
        {
            ret = method.Invoke(null, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Reflection gerçek hatayı TargetInvocationException'a sarar; gerçek
            // nedeni taşıyan inner exception'ı yaymak tanı için daha değerli.
            throw ex.InnerException;
        }

        string error = "";
        for (int i = 0; i < parameters.Length; i++)
        {
            // If several by-ref ERRORCODE values exist, the last one wins, and a returned
            // ERRORCODE overrides them all. An empty string means no code was found.
            if (parameters[i].ParameterType.IsByRef &&
                args[i] is Enum e && e.GetType().Name == "ERRORCODE")
                error = e.ToString();
        }
        // Bazı metotlar ErrorCode'u return olarak dönüyor.
        if (ret is Enum r && r.GetType().Name == "ERRORCODE") error = r.ToString();

        return (ret, error);
    }

    public static string Format(object? v, int depth = 0)
    {
        if (v == null) return "null";
        var t = v.GetType();
        // Primitives, strings, enums and decimals are printed directly at any depth. Other objects
        // deeper than depth 2 show only their type name.
        if (v is string || t.IsPrimitive || t.IsEnum || v is decimal) return v.ToString()!;
        if (depth > 2) return t.Name;

        // Strings are handled above, so they are never enumerated character by character here.
        if (v is IEnumerable enumerable)
            return "[" + string.Join(", ", enumerable.Cast<object?>().Select(x => Format(x, depth + 1))) + "]";

        var props = t.GetFields(BindingFlags.Public | BindingFlags.Instance)
                        .Select(f => $"{f.Name}={Format(f.GetValue(v), depth + 1)}")
            .Concat(t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(p => p.GetIndexParameters().Length == 0)
                     .Select(p => $"{p.Name}={Format(SafeGet(p, v), depth + 1)}"))
            .ToList();
        // For example, a Tuple<int,int> prints as "{Item1=900, Item2=900}". A type with no public
        // fields and no parameterless properties falls back to ToString.
        return props.Count > 0 ? "{" + string.Join(", ", props) + "}" : v.ToString()!;
    }

    private static object? SafeGet(PropertyInfo p, object o)
    {
        // A getter that throws is shown as "?" so that one bad property does not break the whole
        // log line.
        try { return p.GetValue(o); } catch { return "?"; }
    }

    /// <summary>Foo`2[System.Int32, System.String] gibi reflection adlarını okunur yapar.</summary>
    private static string TypeName(Type t)
    {
        if (t.IsByRef) t = t.GetElementType()!;
        if (!t.IsGenericType) return t.Name;
        var args = string.Join(", ", t.GetGenericArguments().Select(TypeName));
        // Cuts the arity suffix from the name, so Tuple`2 with two Int32 arguments becomes
        // "Tuple<Int32, Int32>".
        return t.Name[..t.Name.IndexOf('`')] + "<" + args + ">";
    }

    public void Dispose()
    {
        // Errors from removal are swallowed, and the flag is cleared either way. This lets the
        // same instance be closed and then reinstalled through Install.
        if (!_installed) return;
        try { Invoke("removeMozaSDK"); } catch { /* yok sayılabilir */ }
        _installed = false;
    }
}
