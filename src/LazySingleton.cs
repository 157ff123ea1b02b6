/*
 * Creates one shared instance of T on its first request and returns that instance afterwards.
 * GetInstance checks without locking, then checks again under the lock so that only one thread
 * constructs, and the volatile field lets the unlocked read see the published reference.
 */
using System;
using System.Reflection;
using System.Threading;

public static class LazySingleton<T> where T : class
{
    private static volatile T instance;
    private static object syncRoot = new object();

    public static T GetInstance()
    {
        if (instance == null)
        {
            object syncObject;
            Monitor.Enter(syncObject = syncRoot);
            try
            {
                if (instance == null)
                {
                    instance = CreateInstance();
                }
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
        }
        return instance;
    }

    private static T CreateInstance()
    {
        // Looks for a parameterless instance constructor, public or not, so T may keep its
        // constructor private. If there is none, a MissingMethodException is thrown.
        ConstructorInfo constructor = typeof(T).GetConstructor(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (constructor == null)
        {
            throw new MissingMethodException(typeof(T).Name, typeof(T).Name);
        }
        return (T) constructor.Invoke(null);
    }
}
