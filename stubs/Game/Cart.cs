// Stand-in of the game's hired cart service: CargoCarrier, CargoStorageUI, CargoTransportDude, IslandHorizon,
// IslandSceneryScene and Refs. Written from the plug-in's calls, not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class CargoCarrier : MonoBehaviour
{
    public static CargoCarrier[] carriers;
    public List<ShipItem> cargo = new List<ShipItem>();
    public int portIndex;
    public Currency currency;
    public int pricePerWeight = 1, storagePerDay = 2;
    public int GetTransportPrice(ShipItem item) => Mathf.CeilToInt(item.weight * pricePerWeight);
    /// <summary>A day's storage for each day started, the day of loading included.</summary>
    public int GetWithdrawPrice(int index) => (cargo[index].daysInStorage + 1) * storagePerDay;
}

public class CargoStorageUI : MonoBehaviour
{
    public static CargoStorageUI instance;
    CargoCarrier currentCarrier;
    Transform currentDude;
    void Awake() { instance = this; }
    /// <summary>Talking to a transport dude hires the cart he serves.</summary>
    public void OpenUI(CargoTransportDude dude)
    {
        currentDude = dude.transform;
        currentCarrier = CargoCarrier.carriers[dude.carrierIndex];
    }
}

public class CargoTransportDude : MonoBehaviour { public int carrierIndex; }
public class IslandHorizon : MonoBehaviour { public int islandIndex; }
public class IslandSceneryScene : MonoBehaviour { public int parentIslandIndex; }

public static class Refs
{
    public static Transform observerMirror;
}
