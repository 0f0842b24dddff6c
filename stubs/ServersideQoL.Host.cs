// Stand-in for the host framework's processor runner (ServersideQoL): it owns the processors, keeps
// track of the world's objects and runs each processor's Process on the objects of its prefab type.
//
// Driver API (stand-in only; the mod's plug-in calls Add, the example program and the tests the rest):
//   ProcessorHost.Add<T>() -> T              creates processor T (once); ContainerRegistryProcessor is built in.
//   ProcessorHost.Start()                    initialises the processors in [RunAfter<T>] order (Initialize) on
//                                            the current world (ZDOMan.instance) and starts tracking its objects.
//                                            A processor whose settings (ConfigBase of its assembly) say
//                                            Enabled = false is neither initialised nor processed.
//   ProcessorHost.Tick(float seconds)        advances the game clock (GameHost.Advance) in steps of at most
//                                            0.5 s; after each step one pass: destroyed objects raise Destroyed,
//                                            then each processor, in order, runs Process on each of its objects
//                                            that is due: first the new and changed ones (its ZDO's DataRevision
//                                            moved since its last Process), then those scheduled
//                                            (ScheduleReprocessing) and now due, or, with nothing scheduled,
//                                            not processed for 10 s. Tick(0): one pass.
//   ProcessorHost.Stop()                     drops the processors and the tracking (then Add/Start again to
//                                            restart on the same world; objects get new wrappers).
//   ProcessorHost.Started                    true between Start and Stop.
//   ProcessorHost.AddPeer(name, pos) -> Peer, MovePeer(peer, pos), RemovePeer(peer)   players (GameHost's
//                                            ZNet peers); Process gets the connected ones.
//   ProcessorHost.SetInUse(container, inUse, peer = null)   a player opens (the peer becomes the owner) or
//                                            closes a chest (ZDOVars.s_inUse).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using ServersideQoL.Processors;

namespace ServersideQoL
{
    public static class ProcessorHost
    {
        const double StepSeconds = 0.5;
        const double PeriodicSeconds = 10;

        sealed class Tracked
        {
            public ProcessorPrefabInfo Info;
            public bool Fresh = true;
            public uint Revision;
            public double LastRun;
            public double? DueAt;
        }

        sealed class Running
        {
            public readonly Processor Processor;
            public readonly Dictionary<ServersideQoLZDO, Tracked> Objects = new();
            public Running(Processor processor) { Processor = processor; }
        }

        static readonly ManualLogSource s_log = new("ServersideQoL");
        static readonly List<Processor> s_added = new();
        static List<Running> s_running = new();
        static readonly Dictionary<ServersideQoLZDO, Processor> s_exclusive = new();
        static readonly Queue<ZDO> s_destroyed = new();
        static readonly Dictionary<ZNetPeer, Peer> s_peers = new();
        static readonly Dictionary<System.Reflection.Assembly, Func<bool>> s_enabledSwitches = new();
        static readonly HashSet<Processor> s_disabled = new();
        static ZDOMan s_world;

        public static bool Started => s_world != null;

        public static T Add<T>() where T : Processor, new()
        {
            if (s_added.FirstOrDefault(p => p.GetType() == typeof(T)) is T existing) return existing;
            var processor = new T();
            s_added.Add(processor);
            if (Started)
            {
                EnsureBuiltIns();
                Arrange();
                Initialize(processor);
            }
            return processor;
        }

        public static void Start()
        {
            if (Started) throw new InvalidOperationException("The processors are already started.");
            s_world = ZDOMan.instance ?? throw new InvalidOperationException("No world: call GameHost.NewWorld first.");
            s_world.m_onZDODestroyed += OnZdoDestroyed;
            EnsureBuiltIns();
            Arrange();
            s_log.LogInfo("Starting processors: " + string.Join(", ", s_running.Select(r => r.Processor.GetType().Name)));
            foreach (Running running in s_running.ToList()) Initialize(running.Processor);
        }

        public static void Stop()
        {
            if (s_world != null) s_world.m_onZDODestroyed -= OnZdoDestroyed;
            FlushDestroyed();
            s_world = null;
            s_running = new List<Running>();
            s_added.Clear();
            s_exclusive.Clear();
            s_disabled.Clear();
            s_destroyed.Clear();
            ServersideQoLZDO.ForgetAll();
        }

        public static void Tick(float seconds)
        {
            if (!Started) throw new InvalidOperationException("Call ProcessorHost.Start first.");
            double end = GameHost.Now + Math.Max(0f, seconds);
            while (true)
            {
                double step = Math.Min(StepSeconds, end - GameHost.Now);
                if (step > 1e-9) GameHost.Advance(step);
                Pass();
                if (GameHost.Now >= end - 1e-9) break;
            }
        }

        public static Peer AddPeer(string name, Vector3 position) => PeerFor(GameHost.AddPlayer(name, position));

        public static void MovePeer(Peer peer, Vector3 position) => GameHost.MovePlayer(peer.ZNetPeer, position);

        public static void RemovePeer(Peer peer)
        {
            GameHost.RemovePlayer(peer.ZNetPeer);
            s_peers.Remove(peer.ZNetPeer);
        }

        public static void SetInUse(ZDO container, bool inUse, Peer peer = null) =>
            GameHost.SetInUse(container, inUse, peer?.ZNetPeer);

        /// <summary>The Enabled setting of the processors in the assembly (the settings created last).</summary>
        internal static void SetEnabledSwitch(System.Reflection.Assembly assembly, Func<bool> enabled) =>
            s_enabledSwitches[assembly] = enabled;

        internal static T Get<T>() where T : Processor =>
            s_added.OfType<T>().FirstOrDefault()
            ?? throw new InvalidOperationException("No processor " + typeof(T).Name + " was added.");

        internal static void Schedule(Processor processor, ServersideQoLZDO zdo, float seconds)
        {
            Running running = s_running.FirstOrDefault(r => r.Processor == processor);
            if (running == null || zdo is null || !zdo.ZDO.IsValid()) return;
            if (!running.Objects.TryGetValue(zdo, out Tracked tracked))
            {
                // Not seen yet: tracked now, and processed on the next pass as a new object.
                ProcessorPrefabInfo info = processor.PrefabInfoFor(zdo.ZDO.GetPrefab());
                if (info != null) running.Objects[zdo] = new Tracked { Info = info };
                return;
            }
            double at = GameHost.Now + Math.Max(0f, seconds);
            tracked.DueAt = tracked.DueAt is double due ? Math.Min(due, at) : at;
        }

        /// <summary>Removes the object from the world; Destroyed follows (after the running Process).</summary>
        internal static void DestroyObject(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return;
            ZDOMan.instance.DestroyZDO(zdo);
            if (!Started && ServersideQoLZDO.TryGet(zdo, out ServersideQoLZDO wrapper)) wrapper.RaiseDestroyed();
        }

        static void EnsureBuiltIns()
        {
            if (!s_added.OfType<ContainerRegistryProcessor>().Any()) s_added.Insert(0, new ContainerRegistryProcessor());
        }

        static void Initialize(Processor processor)
        {
            if (s_enabledSwitches.TryGetValue(processor.GetType().Assembly, out Func<bool> enabled) && !enabled())
            {
                s_disabled.Add(processor);
                s_log.LogInfo(processor.GetType().Name + " is disabled by its settings.");
                return;
            }
            try { processor.RunInitialize(); }
            catch (Exception e) { s_log.LogError(processor.GetType().Name + ".Initialize failed: " + e); }
        }

        /// <summary>Orders the running processors so that each runs after those named by its [RunAfter&lt;T&gt;].</summary>
        static void Arrange()
        {
            var order = new List<Processor>();
            var visiting = new HashSet<Processor>();
            void Visit(Processor processor)
            {
                if (order.Contains(processor)) return;
                if (!visiting.Add(processor))
                    throw new InvalidOperationException("[RunAfter] cycle at " + processor.GetType().Name);
                foreach (Type after in RunAfter(processor.GetType()))
                    foreach (Processor other in s_added)
                        if (after.IsInstanceOfType(other)) Visit(other);
                visiting.Remove(processor);
                order.Add(processor);
            }
            foreach (Processor processor in s_added) Visit(processor);
            s_running = order.Select(p => s_running.FirstOrDefault(r => r.Processor == p) ?? new Running(p)).ToList();
        }

        static IEnumerable<Type> RunAfter(Type processorType) =>
            processorType.GetCustomAttributes(true).Select(a => a.GetType())
                .Where(a => a.IsGenericType && a.GetGenericTypeDefinition() == typeof(RunAfterAttribute<>))
                .Select(a => a.GetGenericArguments()[0]);

        static void Pass()
        {
            FlushDestroyed();
            double now = GameHost.Now;
            IReadOnlyList<Peer> peers = GameHost.Players.Select(PeerFor).ToArray();
            List<ZDO> objects = s_world.Objects.ToList();
            foreach (Running running in s_running.Where(r => !s_disabled.Contains(r.Processor)).ToList())
            {
                // Changed objects (a player's edit arrives as a change) run before the scheduled ones.
                foreach (bool changedOnly in new[] { true, false })
                foreach (ZDO zdo in objects)
                {
                    if (!zdo.IsValid()) continue;
                    ServersideQoLZDO wrapper = ServersideQoLZDO.For(zdo);
                    if (!running.Objects.TryGetValue(wrapper, out Tracked tracked))
                    {
                        ProcessorPrefabInfo info = running.Processor.PrefabInfoFor(zdo.GetPrefab());
                        if (info == null) continue;
                        running.Objects[wrapper] = tracked = new Tracked { Info = info };
                    }
                    bool changed = tracked.Fresh || zdo.DataRevision != tracked.Revision;
                    bool due = changed || (tracked.DueAt is double at ? now >= at : now - tracked.LastRun >= PeriodicSeconds);
                    if (!due || (changedOnly && !changed)) continue;
                    if (s_exclusive.TryGetValue(wrapper, out Processor owner) && owner != running.Processor) continue;
                    Run(running, wrapper, tracked, peers, now);
                    FlushDestroyed();
                }
            }
        }

        static void Run(Running running, ServersideQoLZDO zdo, Tracked tracked, IReadOnlyList<Peer> peers, double now)
        {
            Processor processor = running.Processor;
            tracked.Fresh = false;
            tracked.DueAt = null;
            ProcessResult result;
            processor.Current = zdo;
            try { result = processor.RunProcess(zdo, peers, tracked.Info); }
            catch (Exception e)
            {
                s_log.LogError(processor.GetType().Name + ".Process failed on " + zdo + ": " + e);
                result = ProcessResult.Default;
            }
            finally { processor.Current = null; }
            tracked.LastRun = now;
            tracked.Revision = zdo.ZDO.DataRevision;
            if (result == ProcessResult.Delete)
            {
                running.Objects.Remove(zdo);
                DestroyObject(zdo.ZDO);
                return;
            }
            if (zdo.ZDO.IsValid() && processor.RunClaimExclusive(zdo)) s_exclusive[zdo] = processor;
        }

        static void OnZdoDestroyed(ZDO zdo) => s_destroyed.Enqueue(zdo);

        /// <summary>Drops destroyed objects from the tracking and raises their Destroyed events.</summary>
        static void FlushDestroyed()
        {
            while (s_destroyed.Count > 0)
            {
                ZDO zdo = s_destroyed.Dequeue();
                if (!ServersideQoLZDO.TryGet(zdo, out ServersideQoLZDO wrapper)) continue;
                foreach (Running running in s_running) running.Objects.Remove(wrapper);
                s_exclusive.Remove(wrapper);
                try { wrapper.RaiseDestroyed(); }
                catch (Exception e) { s_log.LogError("A Destroyed handler failed on " + wrapper + ": " + e); }
            }
        }

        static Peer PeerFor(ZNetPeer znetPeer)
        {
            if (!s_peers.TryGetValue(znetPeer, out Peer peer)) s_peers[znetPeer] = peer = new Peer(znetPeer);
            return peer;
        }
    }
}
