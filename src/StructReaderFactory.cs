/*
 * Compiles a reader class at run time for non-generic value types and caches one delegate per type
 * in readers. GenerateReaders checks the types and skips those already cached. It fills a copy of
 * sourceTemplate for each new type and compiles all of them into one in-memory assembly. It then
 * stores, under each compiled class's interface argument, a delegate obtained from that class's
 * Stream constructor. GetReader looks the type up and, on a miss, compiles it under a per-type
 * lock from typeLocks. readersLock guards readers, but compilation runs outside it.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using CyvoRo.Utils.Serialization;

public static class StructReaderFactory
{
  /// <summary>
  /// Each compiled class must have a public constructor taking just a Stream, or GenerateReaders
  /// throws InvalidOperationException.
  /// </summary>
  private static readonly Type[] constructorSignature = new Type[] { typeof(Stream) };
  private static readonly string sourceTemplate = gi.bzl();
  private static Dictionary<Type, Delegate> readers = new Dictionary<Type, Delegate>();
  /// <summary>
  /// Holds one lock object per value type. Entries are created on demand and never removed, so
  /// GetReader compiles any one type on one thread at a time.
  /// </summary>
  private static Dictionary<Type, object> typeLocks = new Dictionary<Type, object>();
  private static object readersLock = new object();
  private static object typeLocksLock = new object();

  public static void GenerateReaders(Type[] types)
  {
    int newCount = 0;
    lock (readersLock)
    {
      for (int i = 0; i < types.Length; ++i)
      {
        Type type = types[i];
        // A reference type or generic type fails the whole call. Entries already checked may have
        // been set to null in the caller's array by then.
        if (!type.IsValueType)
        {
          throw new NotSupportedException(StringTable.Get(-302988839) + type.FullName + StringTable.Get(-302989019));
        }
        if (type.IsGenericType)
        {
          throw new NotSupportedException(StringTable.Get(-302989027) + type.FullName + StringTable.Get(-302988958));
        }
        // Types already cached are nulled out in the caller's array, so the array passed in is
        // changed.
        if (readers.ContainsKey(type))
        {
          types[i] = null;
        }
        else
        {
          ++newCount;
        }
      }
    }

    // Compilation happens outside readersLock, so another thread may compile the same type
    // meanwhile; the reader stored last then replaces the other.
    if (newCount > 0)
    {
      Type[] newTypes = new Type[newCount];

      {
        int i = 0;
        foreach (Type type in types)
        {
          if (type != null)
          {
            newTypes[i++] = type;
          }
        }
      }

      string[] sources = new string[newTypes.Length];

      for (int i = 0; i < newTypes.Length; ++i)
      {
        // Each source's marker gets a new GUID appended, which makes that text unique in every
        // source of the batch. The second Replace puts the type's full name in.
        string marker = StringTable.Get(-302988963);
        sources[i] = sourceTemplate
          .Replace(marker, marker + Guid.NewGuid().ToString(StringTable.Get(-302985435)))
          .Replace(StringTable.Get(-302988609), newTypes[i].FullName);
      }

      Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
      System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters();
      parameters.GenerateInMemory = true;
      parameters.GenerateExecutable = false;
      parameters.CompilerOptions = StringTable.Get(-302988638);
      parameters.IncludeDebugInformation = false;
      parameters.TempFiles.KeepFiles = false; // Change this for debugging.

      {
        // Used as a set of assembly locations, so each assembly is referenced once. It covers the
        // locations reported for IStructReaderWriter<>, InvalidDataException and every new type.
        var references = new Dictionary<string, object>();
        AddReferences(references, typeof(IStructReaderWriter<>));
        AddReferences(references, typeof(InvalidDataException));

        foreach (Type type in newTypes)
        {
          AddReferences(references, type);
        }

        // Add referenced assemblies.
        foreach (string location in references.Keys)
        {
          parameters.ReferencedAssemblies.Add(location);
        }
      }

      // All sources go into one assembly, so a single compile error fails every type in the batch.
      // No reader is stored, and the error list is thrown as InvalidDataException.
      System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(parameters, sources);

      if (results.Errors.HasErrors)
      {
        StringBuilder sb = new StringBuilder();
        foreach (System.CodeDom.Compiler.CompilerError error in results.Errors)
        {
          sb.AppendLine(error.ToString());
        }
        throw new InvalidDataException(sb.ToString());
      }

      lock (readersLock)
      {
        // The key for readers comes from the generic interface's single type argument, not from
        // newTypes. Each compiled type must implement exactly two interfaces.
        foreach (Type compiledType in results.CompiledAssembly.GetTypes())
        {
          Type[] interfaces = compiledType.GetInterfaces();
          if (interfaces == null || interfaces.Length != 2)
          {
            throw new InvalidDataException(StringTable.Get(-302988646));
          }

          Type readerInterface;
          if (interfaces[0].IsGenericType)
          {
            readerInterface = interfaces[0];
          }
          else
          {
            readerInterface = interfaces[1];
          }

          Type[] arguments = readerInterface.GetGenericArguments();
          if (arguments == null || arguments.Length != 1)
          {
            throw new InvalidDataException(StringTable.Get(-302988571));
          }

          Type valueType = arguments[0];

          System.Reflection.ConstructorInfo constructor = compiledType.GetConstructor(constructorSignature);
          if (constructor == null)
          {
            throw new InvalidOperationException(StringTable.Get(-302988593));
          }

          Type delegateType = typeof(CyvoRo.Utils.FromDotNet35.Func<,>).MakeGenericType(
            typeof(Stream),
            typeof(IStructReaderWriter<>).MakeGenericType(valueType));
          Delegate reader = qj.ekj(constructor, delegateType);
          readers[valueType] = reader;
        }
      }
    }
  }

  /// <summary>
  /// Only the keys are read, so each location is stored with a null value.
  /// </summary>
  private static void AddReferences(Dictionary<string, object> references, Type type)
  {
    foreach (string location in TypeMemberScanner.EnumerateReferencedAssemblyLocations(type))
    {
      if (!references.ContainsKey(location))
      {
        references.Add(location, null);
      }
    }
  }

  /// <summary>
  /// Checks the cache, then on a miss takes the type's own lock and checks again. A thread that
  /// waited there finds the reader another GetReader call compiled instead of compiling it a second
  /// time.
  /// </summary>
  internal static CyvoRo.Utils.FromDotNet35.Func<Stream, IStructReaderWriter<TValue>> GetReader<TValue>() where TValue : struct
  {
    Delegate reader;
    bool found;
    lock (readersLock)
    {
      found = readers.TryGetValue(typeof(TValue), out reader);
    }
    if (!found)
    {
      object typeLock;
      lock (typeLocksLock)
      {
        if (!typeLocks.TryGetValue(typeof(TValue), out typeLock))
        {
          typeLock = new object();
          typeLocks.Add(typeof(TValue), typeLock);
        }
      }

      lock (typeLock)
      {
        lock (readersLock)
        {
          found = readers.TryGetValue(typeof(TValue), out reader);
        }

        if (!found)
        {
          // If this throws, nothing is cached for TValue, so the next GetReader call tries again.
          GenerateReaders(new Type[] { typeof(TValue) });

          lock (readersLock)
          {
            found = readers.TryGetValue(typeof(TValue), out reader);
          }
          // When no reader was stored for TValue, a message goes to the console and reader is
          // still null, so null is returned instead of an exception.
          if (!found)
          {
            Console.WriteLine(StringTable.Get(-302988800));
          }
        }
      }
    }
    return (CyvoRo.Utils.FromDotNet35.Func<Stream, IStructReaderWriter<TValue>>)reader;
  }
}
