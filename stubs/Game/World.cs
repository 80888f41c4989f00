// Stand-in for the game's world and network objects (assembly_valheim): zones with their
// locations, location proxies, networked views and their data objects (ZDOs), all held by this
// one client. LoadFields sets each component's fields from the ZDO's "HasFields<Type>" and
// "<Type>.<field>" values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked { int hash = 5381; foreach (char c in text) hash = hash * 33 ^ c; return hash; }
    }
}

public static class ZDOVars
{
    public static readonly int s_location = "location".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public bool Persistent = true;
    public long m_owner;
    public int DataRevision { get; private set; }

    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, object value) { m_values[hash] = value; DataRevision++; }
    public object Get(string name) => m_values.TryGetValue(name.GetStableHashCode(), out object value) ? value : null;
    public bool GetBool(string name, bool defaultValue = false) => Get(name) is bool value ? value : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object value) && value is int number ? number : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The one client's id: it owns what it creates.</summary>
    public const long LocalId = 1;
    private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO { m_owner = LocalId }; }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == LocalId;
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = LocalId; }
    public void Destroy() { m_zdo = null; UnityEngine.Object.Destroy(gameObject); }

    public void LoadFields()
    {
        if (!m_zdo.GetBool("HasFields")) return;
        foreach (Component component in GetComponentsInChildren<Component>(true))
        {
            string type = component.GetType().Name;
            if (!m_zdo.GetBool("HasFields" + type)) continue;
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (m_zdo.Get(type + "." + field.Name) is object value) field.SetValue(component, Convert.ChangeType(value, field.FieldType));
        }
    }
}

/// <summary>An asset that is loaded on demand.</summary>
public class SoftReference<T> where T : UnityEngine.Object
{
    private readonly T m_asset;
    private int m_loads;
    public SoftReference(T asset) { m_asset = asset; }
    public bool IsValid => m_asset;
    public void Load() => m_loads++;
    public void Release() => m_loads = Math.Max(0, m_loads - 1);
    public T Asset => m_loads > 0 ? m_asset : null;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public GameObject m_locationProxyPrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    public class ZoneLocation
    {
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }

    private void Awake() { instance = this; }
    internal ZoneLocation GetLocation(int hash) => m_locations.FirstOrDefault(l => l.m_prefabName.GetStableHashCode() == hash);
    public bool ShouldDelayProxyLocationSpawning(int hash) => false;
    public bool GetGlobalKey(string name) => false;
}

/// <summary>A location; inside a no-build one, building and terrain edits are refused.</summary>
public class Location : MonoBehaviour
{
    public bool m_hasInterior, m_noBuild;
    public MonoBehaviour m_generator;
    public GameObject m_interiorPrefab;
    public float m_exteriorRadius = 10f, m_noBuildRadiusOverride;

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        FindObjectsByType<Location>(FindObjectsSortMode.None).Any(l => l.m_noBuild &&
            new Vector3(l.transform.position.x - point.x, 0f, l.transform.position.z - point.z).magnitude < Math.Max(l.m_exteriorRadius, l.m_noBuildRadiusOverride));
}

/// <summary>A networked stand-in for a location: SetLocation records it and spawns a copy under the proxy.</summary>
public class LocationProxy : MonoBehaviour
{
    private ZNetView m_nview;
    private GameObject m_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void SetLocation(string location, int seed, bool spawnNow)
    {
        m_nview.GetZDO().Set(ZDOVars.s_location, location.GetStableHashCode());
        if (spawnNow) SpawnLocation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        ZoneSystem.ZoneLocation location = ZoneSystem.instance.GetLocation(m_nview.GetZDO().GetInt(ZDOVars.s_location));
        if (location == null || m_instance) return false;
        location.m_prefab.Load();
        m_instance = Instantiate(location.m_prefab.Asset, transform.position, transform.rotation);
        m_instance.transform.SetParent(transform, true);
        // The location's networked pieces are the zone's to spawn, not the proxy's.
        foreach (ZNetView piece in m_instance.GetComponentsInChildren<ZNetView>(true)) Destroy(piece.gameObject);
        location.m_prefab.Release();
        return true;
    }
}
