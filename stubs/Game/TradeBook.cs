// Stand-in of the game's trade book and pointer: EconomyUI with its page (buy and sell buttons, price and
// amount texts, the "storage area" label), EconomyUIButton, GoPointerButton and MouseButtonPointer.
// Written from the plug-in's calls, not the game's code; the book lies face up on the UI layer (5).
using System.Runtime.CompilerServices;
using UnityEngine;

public class EconomyUI : MonoBehaviour
{
    public static EconomyUI instance;
    public bool uiActive;
    public int currentSelectedGood = 1;
    IslandMarket currentIsland;
    Currency currentPlayerCurrency;
    EconomyUIButton buyButton, sellButton;
    TextMesh textBuyPrice, textSellPrice, textGoodAmounts, textConversionInfo;
    GameObject page;

    /// <summary>Lays out the page as the game's scene holds it: canvas, page, button row, buttons.</summary>
    void Awake()
    {
        instance = this;
        gameObject.layer = 5;
        var font = new Font();
        page = Part("Page", transform, Vector3.zero);
        Transform row = Part("Buttons", page.transform, Vector3.zero).transform;
        buyButton = Button(row, font, "Buy", new Vector3(-0.1f, 0.02f, 0.1f));
        sellButton = Button(row, font, "Sell", new Vector3(0, 0.02f, 0.1f));
        sellButton.sell = true;
        textBuyPrice = Label(page.transform, font, new Vector3(-0.1f, 0.022f, 0.07f), "");
        textSellPrice = Label(page.transform, font, new Vector3(0, 0.022f, 0.07f), "");
        textGoodAmounts = Label(page.transform, font, new Vector3(-0.2f, 0.022f, 0.12f), "");
        textConversionInfo = Label(page.transform, font, new Vector3(-0.205f, 0.022f, 0.032f), "");
        Label(page.transform, font, new Vector3(-0.3f, 0.022f, 0.12f), "at market\nin storage area");
        page.SetActive(false);
    }
    GameObject Part(string name, Transform parent, Vector3 at)
    {
        var go = new GameObject(name) { layer = gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }
    TextMesh Label(Transform parent, Font font, Vector3 at, string text)
    {
        GameObject go = Part("Text", parent, at);
        go.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.back);
        go.transform.localScale = Vector3.one * 0.0015f;
        var mesh = go.AddComponent<TextMesh>();
        mesh.font = font; mesh.fontSize = 64; mesh.text = text;
        return mesh;
    }
    EconomyUIButton Button(Transform row, Font font, string label, Vector3 at)
    {
        GameObject go = Part(label + " button", row, at);
        var quad = new Mesh
        {
            vertices = new[] { new Vector3(-0.03f, 0, -0.01f), new Vector3(0.03f, 0, -0.01f), new Vector3(0.03f, 0, 0.01f), new Vector3(-0.03f, 0, 0.01f) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 }
        };
        go.AddComponent<MeshFilter>().sharedMesh = quad;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material();
        go.AddComponent<BoxCollider>().size = new Vector3(0.06f, 0.004f, 0.02f);
        var button = go.AddComponent<EconomyUIButton>();
        button.text = Label(go.transform, font, new Vector3(0, 0.002f, 0), label);
        return button;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenUI(IslandMarket market)
    {
        currentIsland = market;
        currentPlayerCurrency = (Currency)market.GetPortRegion();
        uiActive = true;
        GameState.inCursorMenu = true;
        page.SetActive(true);
        RefreshPage();
    }
    public void CloseUI()
    {
        uiActive = false;
        GameState.inCursorMenu = false;
        page.SetActive(false);
    }
    public void SetCurrency(Currency currency) { currentPlayerCurrency = currency; RefreshPage(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPage()
    {
        if (!uiActive || !currentIsland) return;
        int good = currentSelectedGood;
        bool fee = currentIsland.GetPortRegion() != (int)currentPlayerCurrency;
        string coins = " " + PlayerGold.GetCurrencyName((int)currentPlayerCurrency);
        textBuyPrice.text = CurrencyMarket.instance.GetBuyPriceInCurrency(currentPlayerCurrency, currentIsland.GetBuyPrice(good), fee) + coins;
        textSellPrice.text = CurrencyMarket.instance.GetSellPriceInCurrency(currentPlayerCurrency, currentIsland.GetSellPrice(good), fee) + coins;
        textGoodAmounts.text = Mathf.FloorToInt(currentIsland.currentSupply[good]) + "\n" + currentIsland.currentPlayerGoods[good];
        textConversionInfo.text = fee ? "Prices include the exchange fee" : "";
    }

    // The game's single-unit trades. The plug-in replaces both, so only their market side is kept here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyGood() { currentIsland.PurchaseGood(currentSelectedGood); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellGood() { currentIsland.SellGood(currentSelectedGood); }
}

public class GoPointerButton : MonoBehaviour
{
    public string description = "";
    public bool unclickable;
    public virtual void OnActivate() { }
    /// <summary>Outside cursor menus: the first thing on the main camera's line of sight is this button.</summary>
    public bool IsLookedAt()
    {
        Camera eye = Camera.main;
        return eye && Physics.Raycast(new Ray(eye.transform.position, eye.transform.forward), out RaycastHit hit, 160f, -1) &&
            hit.collider.GetComponent<GoPointerButton>() == this;
    }
}

public class EconomyUIButton : GoPointerButton
{
    internal TextMesh text;
    public bool sell;
    public override void OnActivate()
    {
        if (sell) EconomyUI.instance.SellGood();
        else EconomyUI.instance.BuyGood();
    }
}

/// <summary>Clicks the button under the mouse: first the UI layer (5) through the UI camera, then layer 23 through the main camera.</summary>
public class MouseButtonPointer : MonoBehaviour
{
    public static MouseButtonPointer instance;
    public Transform controllerPointer;
    Camera uiCam;
    bool trackMouse = true;
    void Awake() { instance = this; controllerPointer = transform; }
    public void Setup(Camera uiCamera) { uiCam = uiCamera; }
    void Update()
    {
        if (!Input.GetMouseButtonDown(0) || !uiCam || !Camera.main || !trackMouse) return;
        if (Physics.Raycast(uiCam.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 160f, 1 << 5) ||
            Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit, 160f, 1 << 23))
            hit.collider.GetComponent<GoPointerButton>()?.OnActivate();
    }
}
