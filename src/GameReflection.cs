/*
 * Reads a named member from any object by walking from its runtime type up through its base types,
 * checking a field before a property at each level. Get returns null for a null target, for no
 * match, or when the lookup or getter throws. The typed wrappers call Get and return null or the
 * given fallback when the value is not exactly the expected type.
 */
using System;
using System.Reflection;

namespace ParanoiaMod
{
    // Reads game members through reflection: fields first, then properties, walking up the type hierarchy.
    internal static class GameReflection
    {
        /// <summary>
        /// DeclaredOnly plus the manual BaseType loop lets private members of base classes be
        /// found. Static is included, so a static member of the same name also matches.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public
            | BindingFlags.Static | BindingFlags.DeclaredOnly;

        public static object Get(object target, string name)
        {
            if (target == null)
            {
                return null;
            }

            try
            {
                // A member declared on a derived type is found before one of the same name on a
                // base type.
                for (Type type = target.GetType(); type != null; type = type.BaseType)
                {
                    FieldInfo field = type.GetField(name, Flags);
                    if (field != null)
                    {
                        return field.GetValue(target);
                    }

                    PropertyInfo prop = type.GetProperty(name, Flags);
                    // Indexed properties are skipped because they cannot be read without
                    // arguments.
                    if (prop != null && prop.GetIndexParameters().Length == 0)
                    {
                        return prop.GetValue(target, null);
                    }
                }
            }
            catch
            {
                // Member absent or getter threw on a mid-destruction object: treat as unavailable.
            }

            return null;
        }

        public static string GetString(object target, string name)
        {
            return Get(target, name) as string;
        }

        public static int GetInt(object target, string name, int fallback)
        {
            object value = Get(target, name);
            // No conversion is done, so a boxed value of another numeric type, such as a float,
            // gives the fallback.
            return value is int ? (int)value : fallback;
        }

        public static bool GetBool(object target, string name, bool fallback)
        {
            object value = Get(target, name);
            return value is bool ? (bool)value : fallback;
        }
    }
}
