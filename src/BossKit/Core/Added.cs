/*
 * For components added from code. A component that comes out of a scene or a prefab has every
 * serialized field filled by the engine's loader (empty strings, empty lists and arrays, events
 * with no listeners, plain data objects), and the game's code counts on that. One added with
 * AddComponent has nulls there instead. FillNulls gives such a component what the loader would
 * have: it fills each null field of those kinds, up the class chain, and leaves references to
 * engine objects (which the loader leaves null too when unset) alone.
 */
using System;
using System.Collections;
using System.Reflection;

namespace BossKit.Core;

static class Added
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>Fills the null fields of <paramref name="component"/> as the engine's loader would.</summary>
    public static void FillNulls(object component)
    {
        if (component == null) return;
        var filled = 0;
        // The engine's own classes end the walk: only the game's fields are filled.
        for (var t = component.GetType(); t != null && !IsEngine(t); t = t.BaseType)
        {
            foreach (var f in t.GetFields(Fields))
            {
                if (f.IsInitOnly || f.IsLiteral || f.GetValue(component) != null) continue;
                if (!Serialized(f)) continue;
                var value = Empty(f.FieldType, 0);
                if (value == null) continue;
                f.SetValue(component, value);
                filled++;
            }
        }
        Kit.Note($"added: {component.GetType().Name}: {filled} null field(s) filled");
    }

    /// <summary>Public fields, and private ones marked [SerializeField], that are not [NonSerialized].</summary>
    static bool Serialized(FieldInfo f)
    {
        if (f.IsNotSerialized) return false;
        return f.IsPublic || f.IsDefined(typeof(UnityEngine.SerializeField), true);
    }

    /// <summary>The engine's and the runtime's own types: the walk up the class chain stops there.</summary>
    static bool IsEngine(Type t) =>
        t == typeof(object) || t == typeof(UnityEngine.Object) || t == typeof(UnityEngine.Component)
        || t == typeof(UnityEngine.Behaviour) || t == typeof(UnityEngine.MonoBehaviour);

    /// <summary>
    /// What the loader puts in a field of this type when the data has nothing: "", an empty array
    /// or list, or a new plain data object (itself filled, a few levels deep). Null for engine
    /// objects and for types it cannot make.
    /// </summary>
    static object Empty(Type type, int depth)
    {
        if (type == typeof(string)) return "";
        if (typeof(UnityEngine.Object).IsAssignableFrom(type)) return null;
        if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
        if (type.IsInterface || type.IsAbstract || type.IsPointer || typeof(Delegate).IsAssignableFrom(type)) return null;
        // Lists, and events (which have no [Serializable] of their own in every version), are
        // always made; other classes only when they are serializable data.
        var isList = typeof(IList).IsAssignableFrom(type);
        var isEvent = typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(type);
        if (!isList && !isEvent && !type.IsSerializable) return null;
        // The loader stops nesting plain data a few levels down; so does this.
        if (depth > 6) return null;
        if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
        object made;
        try { made = Activator.CreateInstance(type, true); }
        catch (Exception) { return null; }
        if (!isList && !isEvent && !type.IsValueType)
        {
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.IsInitOnly || f.IsLiteral || f.GetValue(made) != null || !Serialized(f)) continue;
                var inner = Empty(f.FieldType, depth + 1);
                if (inner != null) f.SetValue(made, inner);
            }
        }
        return made;
    }
}
