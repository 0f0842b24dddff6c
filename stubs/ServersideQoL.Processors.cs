// Stand-in for the host framework's built-in container registry (ServersideQoL.Processors:
// ContainerRegistryProcessor, ContainerState and its IInventory) and its utilities
// (ServersideQoL.Utilities.SectorDictionary). Only the members the mod calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using ServersideQoL.Utilities;
using UnityEngine;

namespace ServersideQoL.Processors
{
    /// <summary>
    /// Tracks every container object: its state (inventory), the containers by sector, and
    /// ContainerChanged when a container's items change — changed in its saved data by anyone
    /// (players, the driver) or saved through its IInventory — or when it is destroyed.
    /// </summary>
    [Processor("ServersideQoL.ContainerRegistry")]
    public sealed class ContainerRegistryProcessor : Processor<ProcessorPrefabInfo<Container>>
    {
        readonly Dictionary<ServersideQoLZDO, ContainerState> _states = new();
        readonly Dictionary<int, SectorDictionary<HashSet<ServersideQoLZDO>>> _bySectorSize = new();

        public event Action<ServersideQoLZDO, ContainerState> ContainerChanged;

        protected override void Initialize()
        {
            _states.Clear();
            _bySectorSize.Clear();
            foreach (ZDO zdo in ZDOMan.instance.Objects.ToList())
                if (zdo.IsValid() && PrefabInfoFor(zdo.GetPrefab()) != null) Register(ServersideQoLZDO.For(zdo));
        }

        protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, ProcessorPrefabInfo<Container> prefabInfo)
        {
            if (!_states.TryGetValue(zdo, out ContainerState state))
            {
                Register(zdo);
                return ProcessResult.Default;
            }
            if (state.TakeChange()) ContainerChanged?.Invoke(zdo, state);
            return ProcessResult.Default;
        }

        /// <summary>
        /// The live containers, bucketed by squares of the given edge (metres). The same object is
        /// returned for the same size and kept up to date.
        /// </summary>
        public SectorDictionary<HashSet<ServersideQoLZDO>> GetContainers(int sectorSize)
        {
            if (_bySectorSize.TryGetValue(sectorSize, out var sectors)) return sectors;
            sectors = new SectorDictionary<HashSet<ServersideQoLZDO>>(sectorSize);
            foreach (var pair in _states) sectors.GetOrAdd(pair.Value.Position).Add(pair.Key);
            _bySectorSize[sectorSize] = sectors;
            return sectors;
        }

        /// <summary>The container's state, or null when the object is not a live container.</summary>
        public ContainerState GetState(ServersideQoLZDO zdo)
        {
            if (zdo is null || !zdo.ZDO.IsValid()) return null;
            if (_states.TryGetValue(zdo, out ContainerState state)) return state;
            return PrefabInfoFor(zdo.ZDO.GetPrefab()) != null ? Register(zdo) : null;
        }

        /// <summary>True when the container holds at least one item.</summary>
        public bool HasItems(ZDO zdo)
        {
            ContainerState state = zdo != null ? GetState(ServersideQoLZDO.For(zdo)) : null;
            return state != null && state.GetInventory().Items.Any(item => item != null && item.m_stack > 0);
        }

        ContainerState Register(ServersideQoLZDO zdo)
        {
            var state = new ContainerState(zdo);
            _states[zdo] = state;
            foreach (var sectors in _bySectorSize.Values) sectors.GetOrAdd(state.Position).Add(zdo);
            zdo.Destroyed += Unregister;
            return state;
        }

        void Unregister(ServersideQoLZDO zdo)
        {
            if (!_states.Remove(zdo, out ContainerState state)) return;
            foreach (var sectors in _bySectorSize.Values) sectors.Remove(state.Position, zdo);
            // Its items left the world with it.
            ContainerChanged?.Invoke(zdo, state);
        }
    }

    /// <summary>
    /// A container's state. Its inventory is read from the container's saved items (ZDOVars.s_items)
    /// when first asked for and kept in the non-public field _inventory; every change of it is saved
    /// back into the ZDO, and a change of the saved items by anyone else is read into it.
    /// </summary>
    public sealed class ContainerState
    {
        /// <summary>The game inventory of a container, saved into the container's ZDO.</summary>
        public interface IInventory
        {
            Inventory Inventory { get; }
            IReadOnlyList<ItemDrop.ItemData> Items { get; }
            /// <summary>Writes the items into the container's ZDO.</summary>
            void Save();
        }

        InventoryHandle _inventory;
        byte[] _known;
        bool _changed;

        public ServersideQoLZDO ZDO { get; }

        /// <summary>Where the container was registered (its sector).</summary>
        internal Vector3 Position { get; }

        internal ContainerState(ServersideQoLZDO zdo)
        {
            ZDO = zdo;
            Position = zdo.ZDO.GetPosition();
            _known = Saved();
        }

        public IInventory Inventory => GetInventory();

        /// <summary>The inventory, read from the saved items the first time.</summary>
        public IInventory GetInventory()
        {
            if (_inventory == null)
            {
                _inventory = new InventoryHandle(this, GameHost.LoadInventory(ZDO.ZDO));
                _known = Saved();
            }
            return _inventory;
        }

        /// <summary>Free slots.</summary>
        public int FreeSpace
        {
            get
            {
                Inventory inventory = GetInventory().Inventory;
                return Math.Max(0, inventory.GetWidth() * inventory.GetHeight() - inventory.GetAllItems().Count);
            }
        }

        byte[] Saved() => ZDO.ZDO.GetByteArray(ZDOVars.s_items, null);

        /// <summary>
        /// True once after the items changed: saved through the inventory, or changed in the ZDO by
        /// someone else (then the inventory reads them again).
        /// </summary>
        internal bool TakeChange()
        {
            byte[] saved = Saved();
            if (!Same(saved, _known))
            {
                _known = saved;
                _inventory?.Reload(saved);
                _changed = false;
                return true;
            }
            bool changed = _changed;
            _changed = false;
            return changed;
        }

        static bool Same(byte[] a, byte[] b) =>
            ReferenceEquals(a, b) || (a ?? Array.Empty<byte>()).AsSpan().SequenceEqual(b ?? Array.Empty<byte>());

        sealed class InventoryHandle : IInventory
        {
            readonly ContainerState _state;
            bool _loading;

            public Inventory Inventory { get; }
            public IReadOnlyList<ItemDrop.ItemData> Items => Inventory.GetAllItems();

            public InventoryHandle(ContainerState state, Inventory inventory)
            {
                _state = state;
                Inventory = inventory;
                Inventory.m_onChanged += () => { if (!_loading) Save(); };
            }

            public void Save()
            {
                if (!_state.ZDO.ZDO.IsValid()) return;
                GameHost.SaveInventory(_state.ZDO.ZDO, Inventory);
                _state._known = _state.Saved();
                _state._changed = true;
            }

            internal void Reload(byte[] saved)
            {
                _loading = true;
                try
                {
                    if (saved == null || saved.Length == 0) Inventory.GetAllItems().Clear();
                    else Inventory.Load(new ZPackage(saved));
                }
                finally { _loading = false; }
            }
        }
    }
}

namespace ServersideQoL.Utilities
{
    /// <summary>Values bucketed by square sectors of the world (x/z plane) of a given edge.</summary>
    public sealed class SectorDictionary<T> where T : new()
    {
        readonly Dictionary<Vector2i, T> _sectors = new();
        readonly float _sectorSize;

        public SectorDictionary(float sectorSize) { _sectorSize = sectorSize > 0 ? sectorSize : 64f; }

        public IEnumerable<T> Values => _sectors.Values;

        Vector2i SectorOf(Vector3 position) =>
            new Vector2i((int)MathF.Floor(position.x / _sectorSize), (int)MathF.Floor(position.z / _sectorSize));

        internal T GetOrAdd(Vector3 position)
        {
            Vector2i sector = SectorOf(position);
            if (!_sectors.TryGetValue(sector, out T value)) _sectors[sector] = value = new T();
            return value;
        }

        internal void Remove<TItem>(Vector3 position, TItem item) where TItem : class
        {
            Vector2i sector = SectorOf(position);
            if (_sectors.TryGetValue(sector, out T value) && value is ICollection<TItem> items && items.Remove(item) && items.Count == 0)
                _sectors.Remove(sector);
        }
    }
}
