namespace Einherjar.UI.Tabs;

using System;
using System.Collections.Generic;
using System.Linq;
using Einherjar.Core;
using Jotunn.Managers;
using Einherjar.Market;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The catalogue of items and services bought for Echoes.
/// </summary>
public static class ShopTab
{
    /// <summary>Stacks bought per click.</summary>
    private static readonly int[] Amounts = { 1, 5, 20 };

    /// <summary>
    /// Nine rows fit the rows area: the last sits at 124 + 8 × 32 = 380, inside its 420 height.
    /// </summary>
    private const int PerPage = 9;

    /// <summary>
    /// Indexed by entry tier after clamping, so a tier above 7 shows the last name and a negative
    /// tier shows the first.
    /// </summary>
    private static readonly string[] TierNames =
    {
        "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North",
    };

    /// <summary>
    /// These are static so category, search, page and toggles survive each rebuild of the page.
    /// </summary>
    private static ShopCategory _category = ShopCategory.Weapons;
    private static string _query = "";
    private static int _page;
    private static int _amountIndex;
    private static bool _byPrice;
    private static bool _affordOnly;

    private const float RowsTop = 124;
    private const float RowStep = 32;
    private const float RowH = 30;
    // The page is 700 wide, so the columns are laid out in absolute x rather
    // than carved out of a shared strip.
    private const float NameX = 46, NameW = 250;
    private const float BiomeX = 300, BiomeW = 110;
    private const float OwnedX = 412, OwnedW = 56;
    private const float PriceX = 472, PriceW = 84;
    private const float BuyX = 566, BuyW = 106;
    private static RectTransform? _rows;
    private static Text? _pageText;
    private static Text? _amountText;

    public static void Register()
    {
        EchoShop.AddTab("Shop", Build);
    }

    private static void Build(RectTransform content)
    {
        GUIManager g = GUIManager.Instance;

        ShopCategory[] cats = (ShopCategory[])Enum.GetValues(typeof(ShopCategory));
        // Category tabs share 684 px with 4 px gaps. For example, six categories give (684 − 20) /
        // 6 ≈ 110.7 each.
        float catW = (684f - 4f * (cats.Length - 1)) / cats.Length;
        for (int i = 0; i < cats.Length; i++)
        {
            ShopCategory cat = cats[i];
            Theme.Tab(content, cat.ToString(), 8 + i * (catW + 4), 10, catW, RowStep,
                cat == _category && string.IsNullOrWhiteSpace(_query), true, 15,
                () =>
            {
                _category = cat;
                _page = 0;
                // Picking a category clears the search so the category filter applies again.
                _query = "";
                EchoShop.Refresh();
            });
        }
        Theme.Hairline(content, 8, 44, 684, Theme.LineSoft);

        InputField search = g.CreateInputField(content, new Vector2(0f, 1f), new Vector2(0f, 1f),
            Vector2.zero, InputField.ContentType.Standard, "Search all...", 16, 220, RowH)
            .GetComponent<InputField>();
        Theme.Place((RectTransform)search.transform, 8, RowsTop - 70.0f, 220, RowH);
        search.text = _query;
        // Only the rows are refilled, so the search field itself is not rebuilt while typing.
        search.onValueChanged.AddListener(v => { _query = v ?? ""; _page = 0; FillRows(); });

        // Declared before the buttons so their click handlers can reach the Text they are
        // assigned. The handlers run only after assignment.
        Text? sortText = null;
        Text? affordText = null;
        sortText = Theme.Btn(content, "", 236, RowsTop - 70.0f, 96, RowH, true, () =>
        {
            _byPrice = !_byPrice;
            _page = 0;
            sortText!.text = _byPrice ? "By price" : "By tier";
            FillRows();
        }).GetComponentInChildren<Text>();
        // The button is created with empty text, so the first label is set here.
        sortText!.text = _byPrice ? "By price" : "By tier";

        affordText = Theme.Btn(content, "", 340, RowsTop - 70.0f, BiomeW, RowH, true, () =>
        {
            _affordOnly = !_affordOnly;
            _page = 0;
            affordText!.text = _affordOnly ? "Affordable" : "All";
            FillRows();
        }).GetComponentInChildren<Text>();
        affordText!.text = _affordOnly ? "Affordable" : "All";

        _amountText = Theme.Btn(content, "", 458, RowsTop - 70.0f, 60, RowH, true, () =>
        {
            // Cycles 1 → 5 → 20 → 1.
            _amountIndex = (_amountIndex + 1) % Amounts.Length;
            FillRows();
        }).GetComponentInChildren<Text>();

        // The page may step below 0 or past the last page here. FillRows clamps it.
        Theme.Btn(content, "<", 534, RowsTop - 70.0f, 34, RowH, true, () => { _page--; FillRows(); });
        _pageText = Theme.Label(content, "", 568, RowsTop - 70.0f, 82, RowH, 16, Theme.Text, TextAnchor.MiddleCenter);
        Theme.Btn(content, ">", 650, RowsTop - 70.0f, 34, RowH, true, () => { _page++; FillRows(); });

        const int headerFont = 13;
        // Header x is the column x plus 8 (54 = 46 + 8), since row labels are placed inside rows
        // that start at x 8.
        Theme.Label(content, "ITEM", 54, RowsTop - 30.0f, NameW, 22, headerFont, Theme.Dim, TextAnchor.MiddleLeft, true);
        Theme.Label(content, "BIOME", 308, RowsTop - 30.0f, BiomeW, 22, headerFont, Theme.Dim, TextAnchor.MiddleLeft, true);
        Theme.Label(content, "OWNED", 420, RowsTop - 30.0f, OwnedW, 22, headerFont, Theme.Dim, TextAnchor.MiddleCenter, true);
        Theme.Label(content, "PRICE", 480, RowsTop - 30.0f, PriceW, 22, headerFont, Theme.Dim, TextAnchor.MiddleRight, true);
        Theme.Hairline(content, 8, RowsTop - 8, 684, Theme.LineSoft);

        // Spans the whole page, because rows are placed at absolute y from RowsTop.
        _rows = Theme.Area(content, "Rows", 0, 0, 700, 420);
        FillRows();
    }

    /// <summary>Everything the page shows under the current search, before sorting.</summary>
    private static List<ShopEntry> Visible()
    {
        int world = Wallet.Tier;
        bool searching = !string.IsNullOrWhiteSpace(_query);
        // A search ignores the category. Services need their global key set or an empty key, and
        // items need their tier unlocked for the world tier.
        return ShopCatalog.Items
            .Where(e => searching || e.Category == _category)
            .Where(e => e.Merchant != null
                ? e.Merchant.RequiredKey == "" || ZoneSystem.instance.GetGlobalKey(e.Merchant.RequiredKey)
                : Einherjar.Core.EchoMarket.Unlocked(e.Tier, world))
            .Where(e => !searching || Einherjar.Core.EchoMarket.Matches(e.Name, _query))
            .ToList();
    }

    /// <summary>
    /// A service's price depends on its hours and the world tier, not on the chosen amount.
    /// </summary>
    private static long Price(ShopEntry e, int amount) =>
        e.Merchant == null
            ? Einherjar.Core.EchoMarket.Total(e.UnitPrice, Count(e, amount))
            : Einherjar.Core.Balance.Price(e.Merchant.Hours, Wallet.Tier, EinherjarConfig.Settings);

    private static int Count(ShopEntry e, int amount)
    {
        // A service is bought in its own fixed amount.
        if (e.Merchant != null)
        {
            return e.Merchant.Amount;
        }
        // Never more than one stack.
        return Math.Min(amount, e.MaxStack);
    }
    private static void AddTooltip(Transform row, ShopEntry e)
    {
        // The tooltip prefab is taken from the inventory grid. If any link is missing, the row
        // simply has no tooltip.
        GameObject? tip = InventoryGui.instance?.m_playerGrid?.m_elementPrefab?
            .GetComponent<UITooltip>()?.m_tooltipPrefab;
        if (tip == null)
        {
            return;
        }

        var host = new GameObject("Hover", typeof(RectTransform), typeof(Image), typeof(UITooltip));
        host.transform.SetParent(row, false);
        // Covers the icon and name columns, from x 8 to 296, just short of the biome column at
        // 300.
        Theme.Place((RectTransform)host.transform, 8, 0, 288, RowH);

        var shade = host.GetComponent<Image>();
        // Fully transparent, so the hover area is invisible yet still receives pointer events.
        shade.color = new Color(0, 0, 0, 0);

        UITooltip t = host.GetComponent<UITooltip>();
        t.m_tooltipPrefab = tip;
        string details;
        // An entry without an ItemDrop, or with a tooltip that fails to build, gets empty details.
        try { details = e.Go.GetComponent<ItemDrop>().m_itemData.GetTooltip(); }
        catch { details = ""; }
        t.Set(e.Name, details, null, default);
    }

    private static void FillRows()
    {
        if (_rows == null)
        {
            return;
        }
        foreach (Transform child in _rows)
        {
            // Destroy takes effect at the end of the frame. Deactivating first keeps old rows from
            // overlapping the new ones until then.
            child.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(child.gameObject);
        }

        int amount = Amounts[_amountIndex];
        _amountText!.text = $"x{amount}";
        long echoes = Wallet.State.Echoes;

        List<ShopEntry> entries = Visible();
        if (_affordOnly)
        {
            // Affordability is judged at the currently chosen amount.
            entries = entries.Where(e => Price(e, amount) <= echoes).ToList();
        }
        if (_byPrice)
        {
            // OrderBy is stable, so entries with equal prices keep their catalogue order.
            entries = entries.OrderBy(e => Price(e, amount)).ToList();
        }

        // Rounds up, e.g. 19 entries make 3 pages. An empty list still counts as one page, so the
        // label reads 1 / 1.
        int pages = Math.Max(1, (entries.Count + PerPage - 1) / PerPage);
        // Brings the page back into range after arrow clicks or a shrinking filter.
        _page = Mathf.Clamp(_page, 0, pages - 1);
        _pageText!.text = $"{_page + 1} / {pages}";

        if (entries.Count == 0)
        {
            string empty = _affordOnly
                ? "Nothing here you can afford yet."
                : string.IsNullOrWhiteSpace(_query)
                    ? "Nothing here yet. Defeat bosses to unlock more."
                    : "No unlocked item matches.";
            Theme.Label(_rows, empty, 0, 184, 700, 40, 18, Theme.Dim);
            return;
        }

        Inventory? inventory = Player.m_localPlayer?.GetInventory();

        List<ShopEntry> shown = entries.Skip(_page * PerPage).Take(PerPage).ToList();
        for (int i = 0; i < shown.Count; i++)
        {
            ShopEntry e = shown[i];
            int count = Count(e, amount);
            long price = Price(e, amount);
            bool afford = echoes >= price;
            float rowY = RowsTop + i * RowStep;
            RectTransform row = Theme.Row(_rows, i, 8, rowY, 684, RowH);
            AddTooltip(row, e);
            Theme.Icon(row, e.Icon, 12, 2, 26);
            // The count prefix appears only when more than one is bought per click.
            string stack = count > 1 ? $"<color=#ffd173>{count}x</color> " : "";
            Theme.Label(row, stack + e.Name, NameX, 0, NameW, RowH, 16,
                afford ? Theme.Text : Theme.Dim, TextAnchor.MiddleLeft);
            string biome = e.Merchant != null
                ? "Special"
                : TierNames[Mathf.Clamp(e.Tier, 0, TierNames.Length - 1)];
            Theme.Label(row, biome, BiomeX, 0, BiomeW, RowH, 14, Theme.Dim,
                TextAnchor.MiddleLeft);

            // Services have no owned count. Items are counted by shared name across all stacks.
            int ownedNow = inventory != null && e.Merchant == null
                ? inventory.CountItems(e.Go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)
                : 0;
            Theme.Label(row, ownedNow > 0 ? ownedNow.ToString() : "-", OwnedX, 0,
                OwnedW, RowH, 15, ownedNow > 0 ? Theme.Up : Theme.Dim, TextAnchor.MiddleCenter);
            Theme.Label(row, $"{price:N0}", PriceX, 0, PriceW, RowH, 16,
                afford ? Theme.Gold : Theme.Red, TextAnchor.MiddleRight);
            Theme.Btn(row, "Buy", BuyX, 2, BuyW, 26, afford,
                () => Buy(e, count, price));
        }
    }



    private static void Buy(ShopEntry e, int amount, long price)
    {
        Player? player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        // Space is checked before charging, so a full inventory never costs Echoes.
        if (!inventory.CanAddItem(e.Go, amount))
        {
            player.Message(MessageHud.MessageType.Center, "Your inventory is full");
            return;
        }
        if (!Einherjar.Core.Shop.Charge(Wallet.State, price))
        {
            player.Message(MessageHud.MessageType.Center, "Not enough Echoes");
            return;
        }

        inventory.AddItem(e.Go, amount);
        Wallet.Save();
        player.Message(MessageHud.MessageType.TopLeft,
            $"Bought {(amount > 1 ? amount + "x " : "")}{e.Name} for {price:N0} Echoes");
        // Only the rows are refilled, so owned counts and affordability update while the controls
        // stay as they are.
        FillRows();
    }
}
