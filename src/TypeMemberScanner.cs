using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;

/// <summary>
/// Reflection helpers that flatten a type's public methods with those of its interfaces and list
/// the file paths of the assemblies it references.
/// </summary>
public static class TypeMemberScanner
{
    private static Dictionary<string, string> AssemblyLocations = new Dictionary<string, string>();
    private static object AssemblyLocationsLock = new object();

    /// <summary>
    /// Yields each method the first time its name and exact parameter type list are seen, so an
    /// interface method shadowed by a same-signature class method is dropped; return types are not
    /// compared.
    /// </summary>
    public static IEnumerable<MethodInfo> EnumerateUniqueMethods(Type type)
    {
        Dictionary<string, List<MethodInfo>> methodsByName = new Dictionary<string, List<MethodInfo>>();
        foreach (MethodInfo method in EnumerateTypeAndInterfaceMethods(type))
        {
            List<MethodInfo> overloads;
            if (methodsByName.TryGetValue(method.Name, out overloads))
            {
                bool exists = false;
                foreach (MethodInfo existing in overloads)
                {
                    if (!HaveSameParameters(method, existing))
                    {
                        continue;
                    }
                    exists = true;
                    break;
                }
                if (!exists)
                {
                    overloads.Add(method);
                    yield return method;
                }
                continue;
            }
            // A name seen for the first time starts its overload list; the method is yielded
            // before the list is stored, which is harmless because the dictionary is local to this
            // enumeration.
            overloads = new List<MethodInfo>();
            overloads.Add(method);
            yield return method;
            methodsByName.Add(method.Name, overloads);
        }
    }

    private static bool HaveSameParameters(MethodInfo first, MethodInfo second)
    {
        ParameterInfo[] firstParameters = first.GetParameters();
        ParameterInfo[] secondParameters = second.GetParameters();
        if (firstParameters.Length != secondParameters.Length)
        {
            return false;
        }
        for (int i = 0; i < firstParameters.Length; i++)
        {
            // Types are compared by identity only, so ref, out and params modifiers on otherwise
            // equal types do not make two overloads distinct.
            if (firstParameters[i].ParameterType != secondParameters[i].ParameterType)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Class methods come first, so on a signature clash the class member wins over the interface
    /// member.
    /// </summary>
    private static IEnumerable<MethodInfo> EnumerateTypeAndInterfaceMethods(Type type)
    {
        foreach (MethodInfo method in type.GetMethods())
        {
            yield return method;
        }
        Type[] interfaces = type.GetInterfaces();
        for (int i = 0; i < interfaces.Length; i++)
        {
            foreach (MethodInfo interfaceMethod in interfaces[i].GetMethods())
            {
                yield return interfaceMethod;
            }
        }
    }

    /// <summary>
    /// The type's own assembly path is yielded first and outside the lock; the lock is then held
    /// across every later yield until enumeration ends or is disposed, so a slow consumer blocks
    /// other callers.
    /// </summary>
    public static IEnumerable<string> EnumerateReferencedAssemblyLocations(Type type)
    {
        yield return type.Assembly.Location;
        lock (AssemblyLocationsLock)
        {
            AssemblyName[] references = type.Assembly.GetReferencedAssemblies();
            for (int i = 0; i < references.Length; i++)
            {
                string name = references[i].FullName;
                string location;
                if (!AssemblyLocations.TryGetValue(name, out location))
                {
                    // Reflection-only loading resolves the path without making the referenced code
                    // executable; each full name is resolved once per process and cached.
                    location = Assembly.ReflectionOnlyLoad(name).Location;
                    AssemblyLocations.Add(name, location);
                }
                yield return location;
            }
        }
    }
}
