// The game's part of the start: a port built from the stand-ins, and the player's hands on it.
using System.Collections.Generic;
using System.Linq;
using BetterTradeBook;
using Dizzy.Fixes;
using UnityEngine;

public sealed class PortScene
{
    /// <summary>
    /// Indexed by good number: slot 0 holds no good, so the prefab loop starts at 1 and the market
    /// arrays below keep 0 there. A "good" setting above 3 makes the supply indexing throw.
    /// </summary>
    public static readonly string[] GoodNames = { "", "sugar crate", "tea chest", "cloth bale" };
    public readonly IslandMarket Market;
    public readonly IslandMarketWarehouseArea Area;
    public readonly EconomyUI Book;
    public readonly PortDude PortDude;
    public readonly CargoTransportDude CartDude;
    public readonly CargoCarrier Cart;
    public readonly PlayerCrouching Player;
    public readonly Camera UiCamera;
    /// <summary>
    /// Null until Load sets it. Once the plug-in's object is destroyed, it tests false through the
    /// engine's bool conversion.
    /// </summary>
    public Plugin Plugin;

    /// <summary>Settings: gold (each currency), stock (of the selected good), goods (the player's, in the
    /// warehouse), good (selected), rep (reputation points), port (index), cartcurrency, weight (of a good).</summary>
    public PortScene(IDictionary<string, int> settings = null)
    {
        // A missing key, or no dictionary at all, gives the fallback: with no "gold" entry each
        // currency holds 2000.
        int Setting(string name, int fallback) => settings != null && settings.TryGetValue(name, out int v) ? v : fallback;
        // Removes every object an earlier scene left and resets input, so building a second
        // PortScene starts empty.
        EngineLoop.NewScene();
        // These static flags outlive scenes, so each build clears them.
        GameState.currentlyLoading = GameState.inCursorMenu = GameState.loadedCargoIntoCart = false;
        int gold = Setting("gold", 2000), good = Setting("good", 1);
        // One amount goes to all three currencies: gold=500 gives {500, 500, 500}.
        PlayerGold.currency = new[] { gold, gold, gold };
        PlayerReputation.reputation = Enumerable.Repeat(Setting("rep", 0), 3).ToArray();

        var game = new GameObject("Game");
        var prefabs = game.AddComponent<PrefabsDirectory>();
        foreach (System.Type t in new[] { typeof(CurrencyMarket), typeof(DayLogs), typeof(EconomyUIReceiptScribe), typeof(NotificationUi), typeof(UISoundPlayer), typeof(CargoStorageUI) })
            game.AddComponent(t);
        var shelf = new GameObject("Prefabs");
        // The inactive shelf keeps the prefabs out of Start and Update, because EngineLoop runs
        // only behaviours active in the hierarchy.
        shelf.SetActive(false);
        for (int g = 1; g < GoodNames.Length; g++)
        {
            GameObject prefab = Part(GoodNames[g], shelf.transform, Vector3.zero);
            var box = prefab.AddComponent<BoxCollider>();
            // Centring the box at half its 0.4 height puts its bottom face on the ground at y 0.
            box.center = new Vector3(0, 0.2f, 0); box.size = new Vector3(0.5f, 0.4f, 0.5f);
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<ShipItem>().weight = Setting("weight", 1);
            prefab.AddComponent<Good>();
            prefab.AddComponent<SaveablePrefab>().prefabIndex = PrefabsDirectory.GoodsStart + g;
            prefab.AddComponent<ItemRigidbody>();
            // Registered under the same number as the SaveablePrefab index, which is GoodsStart +
            // g for g from 1 to 3.
            prefabs.directory[PrefabsDirectory.GoodsStart + g] = prefab.GetComponent<ShipItem>();
        }

        var island = new GameObject("Island");
        island.AddComponent<IslandHorizon>().islandIndex = 0;
        var dock = Part("Dock", island.transform, Vector3.zero).AddComponent<BoxCollider>();
        // A 40 by 40 slab whose top face lies at y 0, under everything placed at ground level.
        dock.center = new Vector3(0, -0.5f, 0); dock.size = new Vector3(40, 1, 40);
        Part("Sea", null, new Vector3(0, -1.5f, 0)).AddComponent<Crest.OceanRenderer>();

        GameObject marketObject = Part("Market", island.transform, Vector3.zero);
        var port = marketObject.AddComponent<Port>();
        port.region = PortRegion.North; port.portIndex = Setting("port", 0); port.island = island.transform;
        Market = marketObject.AddComponent<IslandMarket>();
        Market.goodValues = new[] { 0, 40, 60, 25 };
        Market.currentSupply = new float[] { 0, 30, 30, 50 };
        // Only the selected good's supply takes the "stock" setting. The other goods keep the 30
        // or 50 given above.
        Market.currentSupply[good] = Setting("stock", 30);
        Market.currentPlayerGoods = new int[4];
        GameObject areaObject = Part("Warehouse area", marketObject.transform, new Vector3(0, 0, 3));
        var areaBox = areaObject.AddComponent<BoxCollider>();
        // The trigger spans x -2 to 2, y 0 to 2 and z 1.5 to 4.5 in world space, since the market
        // sits at the origin and the area 3 forward of it.
        areaBox.isTrigger = true; areaBox.center = new Vector3(0, 1, 0); areaBox.size = new Vector3(4, 2, 3);
        Area = Market.warehouseArea = areaObject.AddComponent<IslandMarketWarehouseArea>();
        // The stall's footprint (x 1.1 to 1.9) lies inside the area's box.
        var stall = Part("Stall", marketObject.transform, new Vector3(1.5f, 0, 3)).AddComponent<BoxCollider>();
        stall.center = new Vector3(0, 0.5f, 0); stall.size = new Vector3(0.8f, 1, 0.8f);
        // The setting is looked up on every pass; by default 12 goods are placed.
        for (int i = 0; i < Setting("goods", 12); i++)
        {
            // The player's goods stand in two rows at the back of the warehouse.
            var at = new Vector3(-1.65f + 0.55f * (i % 7), 0, 4.15f - 0.55f * (i / 7));
            // Seven goods to a row, 0.55 apart: i = 0 lands at (-1.65, 0, 4.15), i = 6 at (1.65,
            // 0, 4.15), and i = 7 starts the next row at z 3.6. Up to 35 goods keep their centres
            // inside the trigger's z range. The copies get no parent, so they are active, and sold
            // is set only after their Awake has run.
            Object.Instantiate(prefabs.GetGood(good).gameObject, at, Quaternion.identity).GetComponent<ShipItem>().sold = true;
        }

        PortDude = Part("Port dude", island.transform, new Vector3(-2, 0, 0)).AddComponent<PortDude>();
        PortDude.market = Market;
        GameObject scenery = Part("Scenery", island.transform, Vector3.zero);
        // parentIslandIndex 0 matches the islandIndex given to the island above.
        scenery.AddComponent<IslandSceneryScene>().parentIslandIndex = 0;
        CartDude = Part("Transport dude", scenery.transform, new Vector3(6, 0, -2)).AddComponent<CargoTransportDude>();
        Cart = Part("Cart", null, new Vector3(7, 0, -3)).AddComponent<CargoCarrier>();
        Cart.currency = (Currency)Setting("cartcurrency", 0);
        // Replaces the static array, so this cart is the only carrier the game sees.
        CargoCarrier.carriers = new[] { Cart };

        Player = Part("Player", null, new Vector3(0, 0, -3)).AddComponent<PlayerCrouching>();
        Refs.observerMirror = Player.transform;
        // Camera.main is assigned by hand. MouseButtonPointer and GoPointerButton.IsLookedAt both
        // give up while it is null.
        Camera.main = Part("Eyes", Player.transform, new Vector3(0, 1.7f, 0)).AddComponent<Camera>();

        // The book floats 50 above the island. Its Awake puts it on layer 5, which the pointer
        // tests only through the UI camera.
        Book = Part("Trade book", null, new Vector3(0, 50, 0)).AddComponent<EconomyUI>();
        Book.currentSelectedGood = good;
        GameObject eye = Part("UI camera", null, new Vector3(0, 51, 0));
        // The UI camera sits 1 above the book and looks straight down, with +z at the top of its
        // view.
        eye.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        UiCamera = eye.AddComponent<Camera>();
        UiCamera.orthographicSize = 0.3f;
        // Without Setup, the pointer's Update returns before any raycast.
        Part("Pointer", null, Vector3.zero).AddComponent<MouseButtonPointer>().Setup(UiCamera);
        // Two frames run every Start before the mouse is aimed at the buy button.
        Frames(2);
        PointAt(Button("buyButton"));
    }

    /// <summary>
    /// SetParent with false keeps local values, so at is relative to the parent, or is world space
    /// when parent is null.
    /// </summary>
    static GameObject Part(string name, Transform parent, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    public static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Step(); }

    /// <summary>Loads the plug-in as the loader does, after the soft-dependency mod when asked.</summary>
    public Plugin Load(bool dizzy = false)
    {
        // This object is created first, so it comes earlier in the engine's object list: its
        // Awake, Start and Update run before the plug-in's.
        if (dizzy) new GameObject("Dizzy fixes").AddComponent<DizzyFixesPlugin>();
        Plugin = new GameObject("Better Trade Book").AddComponent<Plugin>();
        // The first frame runs Start for both plug-ins, and all three frames run their Update and
        // LateUpdate.
        Frames(3);
        return Plugin;
    }

    /// <summary>A private field of a game object, read as the scene that holds it would see it.</summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType()
        .GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
    /// <summary>
    /// Field reads a non-public instance field by reflection. The field must be declared on the
    /// runtime type, because private fields of base classes are not found. An unknown name makes
    /// GetField return null, which throws a NullReferenceException.
    /// </summary>
    public EconomyUIButton Button(string field) => Field<EconomyUIButton>(Book, field);
    /// <summary>
    /// Null, which Program tests as false, while no BookButton exists under the book, inactive
    /// children included.
    /// </summary>
    public GoPointerButton CartBox => Book.GetComponentsInChildren<BookButton>(true).FirstOrDefault();

    /// <summary>
    /// Aims at the button's centre through the UI camera, the same camera MouseButtonPointer casts
    /// its first ray through.
    /// </summary>
    public void PointAt(GoPointerButton button) { Input.mousePosition = UiCamera.WorldToScreenPoint(button.transform.position); }

    /// <summary>Points at the button, clicks it with the keys held, then lets go of them.</summary>
    public void Click(GoPointerButton button)
    {
        // One frame passes with the mouse over the button. The press is then read in the following
        // Step by MouseButtonPointer.Update through GetMouseButtonDown(0).
        PointAt(button);
        Frames(1);
        Input.Click();
        Frames(1);
        // Letting go of every key ends what Hold started, so a held modifier applies to one click
        // only.
        Input.ReleaseAll();
        Frames(2);
    }

    /// <summary>
    /// The key stays down across the following actions until a Click lets go of it.
    /// </summary>
    public void Hold(KeyCode key) { Input.Hold(key, true); Frames(1); }

    public void Crouch()
    {
        // Control is down for exactly one frame and is released before the next Step.
        Input.Hold(KeyCode.LeftControl, true);
        Frames(1);
        Input.Hold(KeyCode.LeftControl, false);
    }

    /// <summary>The goods the warehouse area holds, as the game keeps them.</summary>
    public List<Good> WarehouseGoods() => new List<Good>(Field<List<Good>>(Area, "goodsInArea"));
}
