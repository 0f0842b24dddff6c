// Stand-in for the host framework (ServersideQoL): its logger, config base, peers, the object wrapper
// ServersideQoLZDO, the processor base classes and their attributes. Only the members the mod calls,
// written from its calls. ProcessorHost (ServersideQoL.Host.cs) runs the processors.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ServersideQoL
{
    /// <summary>Writes through a loader log source.</summary>
    public sealed class Logger
    {
        readonly ManualLogSource _source;

        public Logger(ManualLogSource source) { _source = source; }

        public void LogInfo(object data) => _source.LogInfo(data);
        public void LogWarning(object data) => _source.LogWarning(data);
        public void LogError(object data) => _source.LogError(data);
    }

    /// <summary>
    /// Base of a processor's settings. The settings object that is created last becomes Instance;
    /// its Enabled switches the processors of its assembly on or off when the host starts them.
    /// </summary>
    public abstract class ConfigBase<T> where T : ConfigBase<T>
    {
        public static T Instance { get; private set; }

        protected Logger Logger { get; }

        protected ConfigBase(ConfigFile file, Logger logger)
        {
            Logger = logger;
            Instance = (T)this;
            ProcessorHost.SetEnabledSwitch(GetType().Assembly, () => Enabled.Value);
        }

        public abstract ConfigEntry<bool> Enabled { get; }

        /// <summary>Binds the setting [section] key; the key defaults to the calling property's name.</summary>
        protected static ConfigEntry<TValue> BindEx<TValue>(ConfigFile file, string section, TValue defaultValue,
            string description, AcceptableValueBase acceptableValues, object[] tags,
            [CallerMemberName] string key = null) =>
            file.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, tags));
    }

    /// <summary>A connected player: the game's peer and where it is.</summary>
    public sealed class Peer
    {
        public ZNetPeer ZNetPeer { get; }
        public Vector3 RefPos => ZNetPeer.m_refPos;

        internal Peer(ZNetPeer peer) { ZNetPeer = peer; }

        public override string ToString() => ZNetPeer.m_playerName;
    }

    /// <summary>What the host does with an object after Process.</summary>
    public enum ProcessResult
    {
        /// <summary>Process again when the object changes, when scheduled, or on the periodic pass.</summary>
        Default,
        /// <summary>Destroy the object; it is not processed again.</summary>
        Delete,
    }

    /// <summary>Marks a processor class with its id.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProcessorAttribute : Attribute
    {
        public string Id { get; }
        public ProcessorAttribute(string id) { Id = id; }
    }

    /// <summary>The processor runs (initialises and processes) after processor T.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RunAfterAttribute<T> : Attribute where T : Processor { }

    /// <summary>Prefab hashes of the pieces processors place.</summary>
    public static class Prefabs
    {
        /// <summary>The sign piece: the prefab named "sign".</summary>
        public static int Sign { get; } = "sign".GetStableHashCode();
    }

    /// <summary>
    /// A world object as the framework sees it: one wrapper per ZDO (so wrappers can key
    /// dictionaries), its typed game values (Vars), component field overrides (Fields), creator
    /// marks, ownership and destruction.
    /// </summary>
    public sealed class ServersideQoLZDO
    {
        static readonly ConditionalWeakTable<ZDO, ServersideQoLZDO> s_wrappers = new();
        static readonly int s_creatorMarkersKey = "ServersideQoL.CreatorMarkers".GetStableHashCode();

        public ZDO ZDO { get; }
        public ZDOVars Vars { get; }

        /// <summary>Raised once when the object leaves the world (destroyed by anyone).</summary>
        public event Action<ServersideQoLZDO> Destroyed;

        ServersideQoLZDO(ZDO zdo)
        {
            ZDO = zdo;
            Vars = new ZDOVars(zdo);
        }

        /// <summary>The one wrapper of this ZDO.</summary>
        internal static ServersideQoLZDO For(ZDO zdo) => s_wrappers.GetValue(zdo, z => new ServersideQoLZDO(z));

        internal static bool TryGet(ZDO zdo, out ServersideQoLZDO wrapper) => s_wrappers.TryGetValue(zdo, out wrapper);

        /// <summary>Drops every wrapper (a restart gets new ones).</summary>
        internal static void ForgetAll() => s_wrappers.Clear();

        internal void RaiseDestroyed()
        {
            Action<ServersideQoLZDO> handlers = Destroyed;
            Destroyed = null;
            handlers?.Invoke(this);
        }

        public bool IsOwnerOrUnassigned() => ZDO.IsOwnerOrUnassigned();

        public void ClaimOwnership() => ZDO.ClaimOwnership();

        /// <summary>True when a processor placed this object; markers gets the marks it was placed with.</summary>
        public bool IsModCreator(ref Processor.CreatorMarkers markers)
        {
            int stored = ZDO.GetInt(s_creatorMarkersKey, -1);
            if (stored < 0) return false;
            markers = (Processor.CreatorMarkers)stored;
            return true;
        }

        internal void SetModCreator(Processor.CreatorMarkers markers) => ZDO.Set(s_creatorMarkersKey, (int)markers);

        /// <summary>Removes the object from the world. Destroyed is raised by the host.</summary>
        public void Destroy() => ProcessorHost.DestroyObject(ZDO);

        /// <summary>Overrides of the fields of the object's component T, kept in the ZDO.</summary>
        public ComponentFields<T> Fields<T>() where T : Component => new ComponentFields<T>(ZDO);

        public override string ToString() => ZDO.ToString();

        /// <summary>The game values of the object, under the game's ZDOVars keys.</summary>
        public sealed class ZDOVars
        {
            readonly ZDO _zdo;

            internal ZDOVars(ZDO zdo) { _zdo = zdo; }

            public string GetText(string defaultValue = "") => _zdo.GetString(global::ZDOVars.s_text, defaultValue);
            public void SetText(string value) => _zdo.Set(global::ZDOVars.s_text, value ?? string.Empty);

            /// <summary>A container open by a player.</summary>
            public bool GetInUse(bool defaultValue = false) => _zdo.GetBool(global::ZDOVars.s_inUse, defaultValue);
            public void SetInUse(bool value) => _zdo.Set(global::ZDOVars.s_inUse, value);
        }
    }

    /// <summary>
    /// Field overrides of component T: the value is stored in the object's ZDO under the stable hash
    /// of "&lt;Type&gt;.&lt;field&gt;" (for example "Piece.m_canBeRemoved"). An unchanged value is not
    /// written again.
    /// </summary>
    public readonly struct ComponentFields<T> where T : Component
    {
        readonly ZDO _zdo;

        internal ComponentFields(ZDO zdo) { _zdo = zdo; }

        public void Set<TValue>(Expression<Func<T, TValue>> field, TValue value)
        {
            if (field.Body is not MemberExpression { Member: FieldInfo or PropertyInfo } member)
                throw new ArgumentException("Expected a field of " + typeof(T).Name + ": " + field, nameof(field));
            int key = (typeof(T).Name + "." + member.Member.Name).GetStableHashCode();
            switch (value)
            {
                case bool b: if (_zdo.GetInt(key, -1) != (b ? 1 : 0)) _zdo.Set(key, b); break;
                case int i: if (_zdo.GetInt(key, ~i) != i) _zdo.Set(key, i); break;
                case float f: if (!_zdo.GetFloat(key, float.NaN).Equals(f)) _zdo.Set(key, f); break;
                case long l: if (_zdo.GetLong(key, ~l) != l) _zdo.Set(key, l); break;
                case string s: if (_zdo.GetString(key, null) != s) _zdo.Set(key, s); break;
                case Vector3 v: if (!_zdo.GetVec3(key, new Vector3(float.NaN, 0, 0)).Equals(v)) _zdo.Set(key, v); break;
                default: throw new NotSupportedException("Field type " + typeof(TValue).Name + " of " + member.Member.Name);
            }
        }

        /// <summary>The same, with the field given by a factory: Set(() => x => x.m_field, value).</summary>
        public void Set<TValue>(Func<Expression<Func<T, TValue>>> field, TValue value) => Set(field(), value);
    }

    /// <summary>What a processor is told about an object's prefab.</summary>
    public class ProcessorPrefabInfo
    {
        public GameObject Prefab { get; private set; }
        public string PrefabName => Prefab != null ? Prefab.name : string.Empty;

        internal bool Bind(GameObject prefab)
        {
            Prefab = prefab;
            return prefab != null && Matches(prefab);
        }

        private protected virtual bool Matches(GameObject prefab) => true;
    }

    /// <summary>The prefab of an object that has component T (a Sign, a Container ...), and that component.</summary>
    public sealed class ProcessorPrefabInfo<T> : ProcessorPrefabInfo where T : Component
    {
        public T Component { get; private set; }

        private protected override bool Matches(GameObject prefab) => (Component = prefab.GetComponent<T>()) != null;
    }

    /// <summary>
    /// Base of a processor. The host (ProcessorHost) creates it, calls Initialize once the world
    /// runs, then calls Process for each object of its prefab type when the object is new, has
    /// changed, is due after ScheduleReprocessing, or on the periodic pass.
    /// </summary>
    public abstract class Processor
    {
        /// <summary>Marks stored on the objects a processor places (PlacePiece); read by IsModCreator.</summary>
        [Flags]
        public enum CreatorMarkers
        {
            None = 0,
            Time = 1,
            Robe = 2,
            Tool = 4,
            /// <summary>The marks of pieces placed by a warehouse.</summary>
            Warehouse = Time | Robe | Tool,
        }

        /// <summary>The object whose Process is running, for ScheduleReprocessing(seconds).</summary>
        internal ServersideQoLZDO Current;

        protected Logger Logger { get; }

        protected Processor()
        {
            Logger = new Logger(new ManualLogSource(GetType().Name));
        }

        internal void RunInitialize() => Initialize();

        protected virtual void Initialize() { }

        internal bool RunClaimExclusive(ServersideQoLZDO zdo) => ClaimExclusive(zdo);

        /// <summary>True keeps later processors from processing the object.</summary>
        protected virtual bool ClaimExclusive(ServersideQoLZDO zdo) => false;

        /// <summary>The prefab info for objects of this prefab, or null when this processor does not take them.</summary>
        internal abstract ProcessorPrefabInfo PrefabInfoFor(int prefabHash);

        internal abstract ProcessResult RunProcess(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, ProcessorPrefabInfo info);

        /// <summary>The prefab of any object (PrefabName is empty when the prefab is unknown).</summary>
        public static ProcessorPrefabInfo GetPrefabInfo(ServersideQoLZDO zdo)
        {
            var info = new ProcessorPrefabInfo();
            info.Bind(ZNetScene.instance?.GetPrefab(zdo.ZDO.GetPrefab()));
            return info;
        }

        /// <summary>The running processor of type T.</summary>
        public static T Instance<T>() where T : Processor => ProcessorHost.Get<T>();

        /// <summary>Processes the object being processed again after the delay.</summary>
        protected ProcessResult ScheduleReprocessing(float seconds)
        {
            if (Current is null) throw new InvalidOperationException("ScheduleReprocessing(seconds) outside Process.");
            ScheduleReprocessing(Current, seconds);
            return ProcessResult.Default;
        }

        /// <summary>Processes the object again after the delay (the earliest request wins).</summary>
        protected void ScheduleReprocessing(ServersideQoLZDO zdo, float seconds) => ProcessorHost.Schedule(this, zdo, seconds);

        /// <summary>
        /// Places a piece of the prefab (by hash), marked with the markers as created by a
        /// processor. Null when the prefab is unknown.
        /// </summary>
        protected ServersideQoLZDO PlacePiece(Vector3 position, int prefab, Quaternion rotation, CreatorMarkers markers)
        {
            GameObject go = ZNetScene.instance?.GetPrefab(prefab);
            if (go == null)
            {
                Logger.LogError("PlacePiece: unknown prefab " + prefab + ".");
                return null;
            }
            ServersideQoLZDO placed = ServersideQoLZDO.For(GameHost.Spawn(go.name, position, rotation));
            placed.SetModCreator(markers);
            return placed;
        }
    }

    /// <summary>A processor of the objects whose prefab matches TPrefabInfo.</summary>
    public abstract class Processor<TPrefabInfo> : Processor where TPrefabInfo : ProcessorPrefabInfo, new()
    {
        readonly Dictionary<int, TPrefabInfo> _infos = new();

        internal sealed override ProcessorPrefabInfo PrefabInfoFor(int prefabHash)
        {
            if (_infos.TryGetValue(prefabHash, out TPrefabInfo info)) return info;
            GameObject prefab = ZNetScene.instance?.GetPrefab(prefabHash);
            if (prefab == null) return null; // not cached: the prefab may be defined later
            info = new TPrefabInfo();
            if (!info.Bind(prefab)) info = null;
            _infos[prefabHash] = info;
            return info;
        }

        internal sealed override ProcessResult RunProcess(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, ProcessorPrefabInfo info) =>
            Process(zdo, peers, (TPrefabInfo)info);

        protected abstract ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, TPrefabInfo prefabInfo);
    }
}
