using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace dalrimex.Bus.Saga.Services;

/// <summary>
/// Process-wide registry of which saga, segment and assembly are running or completed; held only in
/// memory, so a restart loses it.
/// </summary>
public sealed class SagaBusContext
{
    /// <summary>
    /// Single shared instance built by the static constructor; the private constructor prevents any
    /// other.
    /// </summary>
    public static SagaBusContext Instance { get; }
    /// <summary>
    /// Per saga type, then segment key, then assembly, the first command object for that
    /// combination.
    /// </summary>
    public Dictionary<Type, Dictionary<string, Dictionary<Assembly, object>>> FirstCommandByAssemblyBySegment { get; } = [];
    private Dictionary<Type, Dictionary<string, Dictionary<Assembly, State>>> StateByAssemblyBySegment { get; } = [];
    public Guid CorrelationId { get; set; }

    public sealed class State
    {
        public bool IsRunning { get; set; }
        public bool IsCompleted { get; set; }
    }


    static SagaBusContext()
    {
        Instance = new SagaBusContext();
    }

    private SagaBusContext()
    {
    }

    /// <summary>
    /// Calling Init again for the same saga replaces both maps wholesale, so every running and
    /// completed flag for that saga resets to false.
    /// </summary>
    public void Init(Type saga, Dictionary<string, Dictionary<Assembly, object>> firstCommandByAssemblyBySegment)
    {
        if (!FirstCommandByAssemblyBySegment.TryAdd(saga, firstCommandByAssemblyBySegment))
        {
            FirstCommandByAssemblyBySegment[saga] = firstCommandByAssemblyBySegment;
        }

        // Builds one fresh State per assembly of each segment; e.g. two segments with three
        // assemblies each give six State entries.
        var stateByAssemblyBySegment = firstCommandByAssemblyBySegment
            .ToDictionary(x => x.Key, x => x.Value.Keys.ToDictionary(y => y, _ => new State()));


        if (!StateByAssemblyBySegment.TryAdd(saga, stateByAssemblyBySegment))
        {
            StateByAssemblyBySegment[saga] = stateByAssemblyBySegment;
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException when the saga was never passed to Init or the key or assembly is
    /// not in its map.
    /// </summary>
    public void Run(Type saga, string key, Assembly assembly)
    {
        StateByAssemblyBySegment[saga][key][assembly].IsRunning = true;
    }

    /// <summary>
    /// Marks the entry completed as well as stopped; nothing here clears IsCompleted again apart
    /// from a later Init.
    /// </summary>
    public void Stop(Type saga, string key, Assembly assembly)
    {
        StateByAssemblyBySegment[saga][key][assembly].IsRunning = false;
        StateByAssemblyBySegment[saga][key][assembly].IsCompleted = true;
    }

    /// <summary>
    /// Verify if any saga has any assembly running
    /// </summary>
    public bool IsSynchroRunning()
    {
        // Returns false when no saga has been initialised.
        return StateByAssemblyBySegment.Any(saga => saga.Value.Any(x => x.Value.Any(y => y.Value.IsRunning)));
    }

    /// <summary>
    /// Verify if a saga has any assembly running
    /// </summary>
    public bool IsSynchroRunning(Type saga)
    {
        // Unlike the assembly-only overloads, this throws for a saga type that was never
        // initialised.
        return StateByAssemblyBySegment[saga].Any(x => x.Value.Any(y => y.Value.IsRunning));
    }
    /// <summary>
    /// Verify if any saga has specific assembly running
    /// </summary>
    public bool IsSynchroRunning(Assembly assembly)
    {
        // ContainsKey guards segments that do not list this assembly.
        return StateByAssemblyBySegment.Any(saga => saga.Value.Any(x => x.Value.ContainsKey(assembly) && x.Value[assembly].IsRunning));
    }

    /// <summary>
    /// Verify if a saga has specific assembly running
    /// </summary>
    public bool IsSynchroRunning(Type saga, Assembly assembly)
    {
        return StateByAssemblyBySegment[saga].Any(x => x.Value.ContainsKey(assembly) && x.Value[assembly].IsRunning);
    }

    /// <summary>
    /// Verify if a saga has specific assembly running for a segment
    /// </summary>
    public bool IsSynchroRunning(Type saga, string key, Assembly assembly)
    {
        return StateByAssemblyBySegment[saga][key][assembly].IsRunning;
    }

    /// <summary>
    /// Verify if any saga has specific assembly completed
    /// </summary>
    public bool IsSynchroCompleted(Assembly assembly)
    {
        return StateByAssemblyBySegment.Any(saga => saga.Value.Any(x => x.Value.ContainsKey(assembly) && x.Value[assembly].IsCompleted));
    }

    /// <summary>
    /// Verify if a saga has specific assembly completed
    /// </summary>
    public bool IsSynchroCompleted(Type saga, Assembly assembly)
    {
        return StateByAssemblyBySegment[saga].Any(x => x.Value.ContainsKey(assembly) && x.Value[assembly].IsCompleted);
    }

    /// <summary>
    /// Get not completed assemblies
    /// </summary>
    public IEnumerable<Assembly> NotCompleted(Type saga, string key)
    {
        // Evaluated lazily, so it reflects the flags at enumeration time, not at the call.
        return StateByAssemblyBySegment[saga][key].Where(x => !x.Value.IsCompleted).Select(x => x.Key);
    }

    /// <summary>
    /// Get completed assemblies
    /// </summary>
    public IEnumerable<Assembly> Completed(Type saga, string key)
    {
        return StateByAssemblyBySegment[saga][key].Where(x => x.Value.IsCompleted).Select(x => x.Key);
    }
}
