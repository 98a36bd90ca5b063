// Stand-in for HG.Reflection's searchable attributes: the game collects them only from assemblies marked [assembly: SearchableAttribute.OptIn].
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HG.Reflection
{
    public abstract class SearchableAttribute : Attribute
    {
        [AttributeUsage(AttributeTargets.Assembly)]
        public class OptInAttribute : Attribute { }

        /// The type or method the attribute is on.
        public object target { get; private set; }

        /// Every T on a type or static method of an opted-in assembly.
        public static List<T> GetInstances<T>() where T : SearchableAttribute
        {
            var found = new List<T>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || assembly.GetCustomAttribute<OptInAttribute>() == null) continue;
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var type in types)
                {
                    if (type == null) continue;
                    foreach (var a in type.GetCustomAttributes<T>(false)) { a.target = type; found.Add(a); }
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        foreach (var a in method.GetCustomAttributes<T>(false)) { a.target = method; found.Add(a); }
                }
            }
            return found;
        }
    }
}
