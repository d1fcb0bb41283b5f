// Stand-in of the game's goods and their prefabs: Good, ShipItem, ShipItemCrate, SaveablePrefab,
// ItemRigidbody and PrefabsDirectory. Written from the plug-in's calls, not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class Good : MonoBehaviour
{
    public int missionIndex = -1;
    public int GetMissionIndex() => missionIndex;
    public void RegisterAsMissionless() { missionIndex = -1; }
}

public class ShipItem : MonoBehaviour
{
    public bool sold, held;
    public float amount = 1, weight = 1;
    public int daysInStorage;
    int currentInventorySlot = -1;
    public int GetCurrentInventorySlot() => currentInventorySlot;
    public ItemRigidbody GetItemRigidbody() => GetComponent<ItemRigidbody>();
    /// <summary>Cart cargo sits in the slot of the cart's port plus 100.</summary>
    public void InsertIntoCargoCarrier(CargoCarrier carrier) { currentInventorySlot = carrier.portIndex + 100; }
    /// <summary>Gone from the scene at once; the object itself goes at the end of the frame.</summary>
    public void DestroyItem() { gameObject.SetActive(false); Destroy(gameObject); }
}

public class ShipItemCrate : ShipItem { }

public class SaveablePrefab : MonoBehaviour
{
    public static readonly List<SaveablePrefab> saved = new List<SaveablePrefab>();
    public int prefabIndex;
    public void RegisterToSave() { if (!saved.Contains(this)) saved.Add(this); }
}

public class ItemRigidbody : MonoBehaviour
{
    public ShipItem GetShipItem() => GetComponent<ShipItem>();
    public Rigidbody GetBody() => GetComponent<Rigidbody>();
    /// <summary>The item rides in the slot: held still at its place.</summary>
    public void EnterInventorySlot(Transform slot)
    {
        GetBody().isKinematic = true;
        transform.SetParent(slot, false);
        transform.localPosition = Vector3.zero;
    }
}

public class PrefabsDirectory : MonoBehaviour
{
    /// <summary>Goods take the prefab indices from GoodsStart on, in good index order.</summary>
    public const int GoodsStart = 100;
    public static PrefabsDirectory instance;
    public readonly Dictionary<int, ShipItem> directory = new Dictionary<int, ShipItem>();
    void Awake() { instance = this; }
    public ShipItem GetGood(int good) => directory.TryGetValue(GoodsStart + good, out ShipItem prefab) ? prefab : null;
    public static int ItemToGoodIndex(int prefabIndex) => prefabIndex >= GoodsStart ? prefabIndex - GoodsStart : -1;
}
