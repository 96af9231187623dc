/*
 * Wraps a smelter, fireplace or cooking station found from any component into one uniform view. Of
 * resolves the station by checking the component and then its parents, trying a smelter first,
 * then a fire, then an oven. Fires and ovens that cannot be refilled are rejected there. The other
 * members switch on Kind to read the network view, the synced ZDO, fuel levels and limits, and the
 * items the station takes or makes. QueuedOutput reads the smelter's queue straight from the ZDO
 * and maps each queued input to its output through OutputOf.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeldeBex.Stoker
{
    internal enum StationKind
    {
        Smelter,
        Fire,
        Oven,
    }

    internal sealed class Station
    {
        public readonly StationKind Kind;
        public readonly Component Piece;
        public readonly Smelter Smelter;
        public readonly Fireplace Fire;
        public readonly CookingStation Oven;

        /// <summary>
        /// Of passes a piece of the type that matches kind, so the field for Kind is set; the
        /// members below read only that field after switching on Kind.
        /// </summary>
        private Station(StationKind kind, Component piece)
        {
            Kind = kind;
            Piece = piece;
            Smelter = piece as Smelter;
            Fire = piece as Fireplace;
            Oven = piece as CookingStation;
        }

        /// <summary>
        /// the order decides ties: a component under both a smelter and a fireplace becomes a
        /// smelter, and an unfeedable fire returns null without any check for an oven.
        /// </summary>
        public static Station Of(Component component)
        {
            if (component == null) return null;

            Smelter smelter = component as Smelter ?? component.GetComponentInParent<Smelter>();
            if (smelter != null) return new Station(StationKind.Smelter, smelter);

            Fireplace fire = component as Fireplace ?? component.GetComponentInParent<Fireplace>();
            if (fire != null)
            {
                if (!IsFeedableFire(fire)) return null;
                return new Station(StationKind.Fire, fire);
            }

            CookingStation oven = component as CookingStation ?? component.GetComponentInParent<CookingStation>();
            if (oven != null)
            {
                if (!IsFeedableOven(oven)) return null;
                return new Station(StationKind.Oven, oven);
            }

            return null;
        }

        public static bool IsFeedableFire(Fireplace fire)
        {
            // a fire counts only if it can be refilled, does not burn forever and names a fuel
            // item.
            return fire != null && fire.m_canRefill && !fire.m_infiniteFuel && fire.m_fuelItem != null;
        }

        public static bool IsFeedableOven(CookingStation oven)
        {
            // an oven counts only if it uses fuel, names a fuel item and has a positive fuel
            // limit.
            return oven != null && oven.m_useFuel && oven.m_fuelItem != null && oven.m_maxFuel > 0;
        }

        public bool IsFireOrOven { get { return Kind != StationKind.Smelter; } }

        public ZNetView View
        {
            get
            {
                switch (Kind)
                {
                    case StationKind.Smelter:
                        return Smelter.m_nview;
                    case StationKind.Fire:
                        return Fire.m_nview;
                    default:
                        return Oven.m_nview;
                }
            }
        }

        public ZDO Zdo
        {
            get
            {
                // a destroyed piece compares equal to null under Unity, so View is not read then
                // and the result is null.
                var view = Piece != null ? View : null;
                return view != null && view.IsValid() ? view.GetZDO() : null;
            }
        }

        public bool Owned
        {
            get
            {
                var view = Piece != null ? View : null;
                // every link must hold: a missing view, an invalid view, a missing ZDO or another
                // owner each give false.
                return view != null && view.IsValid() && view.GetZDO() != null && view.IsOwner();
            }
        }

        public Vector3 Position { get { return Piece.transform.position; } }

        public string Name { get { return Piece != null ? Piece.name : "(gone)"; } }

        public bool GameUsesAltUse
        {
            // only fires that can be turned off, so ovens and smelters always give false.
            get { return Kind == StationKind.Fire && Fire.m_canTurnOff; }
        }

        // the conversion sources, as prefab names
        public List<string> InputKinds()
        {
            var kinds = new List<string>();
            // non-smelters get an empty list; several conversions with the same source add its
            // name once.
            if (Kind != StationKind.Smelter || Smelter.m_conversion == null) return kinds;
            foreach (Smelter.ItemConversion conv in Smelter.m_conversion)
            {
                if (conv == null || conv.m_from == null) continue;
                string name = conv.m_from.gameObject.name;
                if (!kinds.Contains(name)) kinds.Add(name);
            }
            return kinds;
        }

        // the one fuel this station takes, as a prefab name; null if it takes none
        public string FuelKind
        {
            get
            {
                ItemDrop item;
                switch (Kind)
                {
                    // an ore-only smelter has no fuel item at all
                    case StationKind.Smelter: item = Smelter.m_maxFuel > 0 ? Smelter.m_fuelItem : null; break;
                    case StationKind.Fire: item = Fire.m_fuelItem; break;
                    default: item = Oven.m_fuelItem; break;
                }
                return item != null ? item.gameObject.name : null;
            }
        }

        public List<string> Takes()
        {
            List<string> inputs = InputKinds();
            string fuel = FuelKind;
            // the fuel is added once, so a smelter whose fuel is also an input lists it a single
            // time.
            if (fuel != null && !inputs.Contains(fuel)) inputs.Add(fuel);
            return inputs;
        }

        public List<string> Makes()
        {
            var kinds = new List<string>();
            if (Kind != StationKind.Smelter || Smelter.m_conversion == null) return kinds;
            foreach (Smelter.ItemConversion conv in Smelter.m_conversion)
            {
                if (conv == null || conv.m_to == null) continue;
                string name = conv.m_to.gameObject.name;
                if (!kinds.Contains(name)) kinds.Add(name);
            }
            return kinds;
        }

        // what one piece of the input becomes here, as a prefab name
        public string OutputOf(string input)
        {
            if (Kind != StationKind.Smelter || input == null) return null;
            // uses the smelter's own lookup, so an input it does not convert gives null.
            Smelter.ItemConversion conv = Smelter.GetItemConversion(input);
            return conv != null && conv.m_to != null ? conv.m_to.gameObject.name : null;
        }

        // the synced queue: the queued items plus the rest of the current spawn, by output kind
        public int QueuedOutput(string output)
        {
            if (Kind != StationKind.Smelter || output == null) return 0;
            ZDO zdo = Zdo;
            if (zdo == null) return 0;

            int n = 0;
            int queued = zdo.GetInt(ZDOVars.s_queued, 0);
            // the queue is stored as keys item0 up to item(queued-1); with queued 3 and two of
            // those mapping to output, n is 2.
            for (int i = 0; i < queued; i++)
                if (OutputOf(zdo.GetString("item" + i, "")) == output) n++;

            string spawnedOne = zdo.GetString(ZDOVars.s_spawnOre, "");
            int spawned = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            // the ore being spawned adds its whole remaining amount, so spawnOre mapping to output
            // with spawnAmount 4 adds 4.
            if (spawned > 0 && spawnedOne.Length > 0 && OutputOf(spawnedOne) == output) n += spawned;

            return n;
        }

        public bool InputRoom
        {
            // room means the queue is below m_maxOre; a smelter with m_maxOre 0 never has room.
            get { return Kind == StationKind.Smelter && Smelter.m_maxOre > 0 && Smelter.GetQueueSize() < Smelter.m_maxOre; }
        }

        public float Fuel
        {
            get
            {
                switch (Kind)
                {
                    case StationKind.Smelter: return Smelter.GetFuel();
                    // a fire's fuel is read straight from the synced ZDO, and it is 0 when there
                    // is no ZDO.
                    case StationKind.Fire: return Zdo != null ? Zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
                    default: return Oven.GetFuel();
                }
            }
        }

        public float MaxFuel
        {
            get
            {
                switch (Kind)
                {
                    case StationKind.Smelter: return Smelter.m_maxFuel;
                    case StationKind.Fire: return Fire.m_maxFuel;
                    default: return Oven.m_maxFuel;
                }
            }
        }

        // one more piece fits; a fire only counts whole pieces
        public bool FuelRoom
        {
            get
            {
                if (FuelKind == null || MaxFuel <= 0f) return false;
                float fuel = Fuel;
                // with max 10, a fire at 9.2 rounds up to 10 and has no room; another station at
                // 9.2 is above 9 and has no room either, while one at 9.0 still fits a piece.
                return Kind == StationKind.Fire
                    ? Mathf.CeilToInt(fuel) < Fire.m_maxFuel
                    : !(fuel > MaxFuel - 1f);
            }
        }
    }
}
