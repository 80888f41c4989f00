/*
 * Looks up four controller stick axes by reflection once and stores each as a float delegate, so
 * the method search does not repeat on later reads. Initialize must run before the fields are
 * read. Each axis is bound on its own through Bind. An axis that fits no supported signature logs
 * one warning and becomes a constant zero, so the other axes and keyboard/mouse input keep
 * working.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace HoeCam;

/// <summary>
/// Resolves Valheim's controller stick methods once. A qualifying method must return float.
/// A parameterless method is preferred, then a single bool overload called with its default,
/// then any overload whose parameters all have default values.
/// </summary>
internal static class StickInput
{
    /// <summary>
    /// Null until Initialize runs; after that never null, because Bind returns a delegate on every
    /// path.
    /// </summary>
    internal static Func<float>? RightStickX;
    internal static Func<float>? RightStickY;
    internal static Func<float>? LeftStickX;
    internal static Func<float>? LeftStickY;

    internal static void Initialize(Type inputType, Action<string> warning)
    {
        RightStickX = Bind(inputType, "GetJoyRightStickX", warning);
        RightStickY = Bind(inputType, "GetJoyRightStickY", warning);
        LeftStickX = Bind(inputType, "GetJoyLeftStickX", warning);
        LeftStickY = Bind(inputType, "GetJoyLeftStickY", warning);
    }

    internal static Func<float> Bind(Type type, string name, Action<string> warning)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        // Exact-signature lookup first, so a parameterless static float method becomes a direct
        // delegate with no reflection on each call.
        MethodInfo? method = type.GetMethod(name, flags, null, Type.EmptyTypes, null);
        if (method != null && method.ReturnType == typeof(float))
            return (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), method);
        method = type.GetMethod(name, flags, null, new[] { typeof(bool) }, null);
        if (method != null && method.ReturnType == typeof(float))
        {
            var call = (Func<bool, float>)Delegate.CreateDelegate(typeof(Func<bool, float>), method);
            ParameterInfo parameter = method.GetParameters()[0];
            // The bool passed is true only when the parameter declares a default of true; a
            // missing default or a default of false both pass false.
            bool defaultBlocked = parameter.HasDefaultValue && parameter.DefaultValue is bool value && value;
            return () => call(defaultBlocked);
        }
        // Fallback over every overload with this name: the first whose parameters all have
        // defaults and none is by-ref is used, with the defaults captured once in arguments.
        foreach (MethodInfo candidate in type.GetMethods(flags))
        {
            if (candidate.Name != name || candidate.ReturnType != typeof(float)) continue;
            ParameterInfo[] parameters = candidate.GetParameters();
            if (parameters.Length == 0) continue;
            var arguments = new object[parameters.Length];
            bool usable = true;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (!parameters[i].HasDefaultValue || parameters[i].ParameterType.IsByRef)
                {
                    usable = false;
                    break;
                }
                arguments[i] = parameters[i].DefaultValue;
            }
            if (usable)
                return () => (float)candidate.Invoke(null, arguments);
        }
        // Reached when no overload qualifies, including when the type has no method of this name
        // at all.
        warning($"Hoe Cam: unsupported controller axis {name}. This axis is disabled; keyboard/mouse remain available.");
        return () => 0f;
    }
}
