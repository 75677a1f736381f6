/*
 * Deep-copies an object graph so review code can keep item snapshots that share no mutable
 * reference with live items. Copy handles arrays, dictionaries and lists itself and hands other
 * domain types to a compiled per-type plan, which calls back into Copy for each reference field.
 * One reference-keyed map of originals to clones is shared across the walk, so shared and cyclic
 * references are copied once.
 */
using System.Collections; using System.Collections.Concurrent; using System.Linq.Expressions; using System.Reflection; using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;
/// <summary>
/// Review evidence cloner.  Domain objects are copied with MemberwiseClone, so no
/// constructor of a domain object runs; their reference members are copied by an
/// expression tree that is compiled once per type and cached.
/// </summary>
internal static class DetachedItemCopy
{
    private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;
    /// <summary>
    /// Plans are keyed by exact runtime type; under concurrent first use GetOrAdd may build a plan
    /// twice but keeps only one.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Func<object, Dictionary<object, object>, object>> Plans = new();
    internal static T Capture<T>(T value) { return (T)Copy(value, new Dictionary<object, object>(ReferenceEqualityComparer.Instance))!; }
    private static object? Copy(object? value, Dictionary<object, object> seen)
    {
        if (value is null || value is string || value.GetType().IsValueType) return value;
        // Delegates are dropped, so callback fields in a snapshot end up null.
        if (value is Delegate) return null;
        // An object met earlier in this walk returns its existing clone, which stops cycles from
        // recursing forever.
        if (seen.TryGetValue(value, out var copy)) return copy;
        var type = value.GetType();
        if (value is Array array) { var clone = (Array)array.Clone(); seen[value] = clone; if (type.GetElementType() != typeof(string) && !type.GetElementType()!.IsValueType) for (int i=0;i<array.Length;i++) clone.SetValue(Copy(array.GetValue(i), seen), i); return clone; }
        // Keys are reused and only values are deep-copied; a generic dictionary is rebuilt through
        // a constructor taking a key comparer, passing the original's comparer, when such a
        // constructor exists, so lookups keep the same equality.
        if (value is IDictionary dictionary) { var comparer = type.GetProperty("Comparer")?.GetValue(value); var comparerType = type.IsGenericType ? typeof(IEqualityComparer<>).MakeGenericType(type.GetGenericArguments()[0]) : null; var ctor = comparerType is null ? null : type.GetConstructor([comparerType]); IDictionary clone = (IDictionary)(ctor is null ? Activator.CreateInstance(type)! : ctor.Invoke([comparer])); seen[value] = clone; foreach (DictionaryEntry e in dictionary) clone.Add(e.Key, Copy(e.Value, seen)); return clone; }
        // Read-only or fixed-size lists cannot take Add, so they are rebuilt as a List of the
        // element type of their first generic IEnumerable interface.
        if (value is IList list) { var target = list.IsReadOnly || list.IsFixedSize ? typeof(List<>).MakeGenericType(type.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0]) : type; IList clone = (IList)Activator.CreateInstance(target)!; seen[value] = clone; foreach (var item in list) clone.Add(Copy(item, seen)); return clone; }
        // Only domain-assembly types reach the compiled plans; anything else throws.
        if (type.Assembly != typeof(BoqItem).Assembly) throw new NotSupportedException($"Unsupported item snapshot: {type.FullName}");
        return Plans.GetOrAdd(type, Build)(value, seen);
    }
    private static Func<object, Dictionary<object, object>, object> Build(Type type)
    {
        // The clone is registered in the map before its fields are copied, so a field leading back
        // to this object resolves to the clone.
        var item = Expression.Parameter(typeof(object)); var seen = Expression.Parameter(typeof(Dictionary<object,object>)); var clone=Expression.Variable(type); var statements=new List<Expression> { Expression.Assign(clone, Expression.Convert(Expression.Call(item, Memberwise), type)), Expression.Assign(Expression.Property(seen,"Item",item), Expression.Convert(clone,typeof(object))) };
        var copyMethod=typeof(DetachedItemCopy).GetMethod("Copy",BindingFlags.Static|BindingFlags.NonPublic)!;
        foreach(var field in type.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance).Where(f=>!f.FieldType.IsValueType&&f.FieldType!=typeof(string)))
        {
            // A review snapshot is not execution state: detached display rows do not
            // retain memoization caches.
            if (type==typeof(BoqItem) && field.Name=="_cachedPricing") { statements.Add(Expression.Assign(Expression.Field(clone,field), Expression.Constant(null, field.FieldType))); continue; }
            var raw=Expression.Call(copyMethod,Expression.Convert(Expression.Field(clone,field),typeof(object)),seen);
            var pi=field.Name.StartsWith('<')&&field.Name.Contains('>')?type.GetProperty(field.Name.Substring(1,field.Name.IndexOf('>')-1)):null;
            // The expression tree cannot assign read-only fields, so a property backing field is
            // written through its setter when one exists and any other read-only field through
            // reflection.
            statements.Add(field.IsInitOnly&&pi?.SetMethod is { } setter?Expression.Call(clone,setter,Expression.Convert(raw,field.FieldType)):field.IsInitOnly?Expression.Call(Expression.Constant(field),typeof(FieldInfo).GetMethod("SetValue",[typeof(object),typeof(object)])!,Expression.Convert(clone,typeof(object)),raw):Expression.Assign(Expression.Field(clone,field),Expression.Convert(raw,field.FieldType)));
        }
        statements.Add(Expression.Convert(clone,typeof(object)));
        return Expression.Lambda<Func<object,Dictionary<object,object>,object>>(Expression.Block([clone],statements),item,seen).Compile();
    }
}
