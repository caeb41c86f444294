/*
 * Builds the Shop tab: a header of category tabs, search field, buy/sell toggle, sort,
 * affordability filter, amount picker and pager, above a table area that FillRows redraws without
 * rebuilding the header. All view state sits in static fields, so it outlives each call to Build;
 * Build keeps references to the rows area and the page and amount labels, which FillRows and
 * FillSellRows rewrite on every redraw. Buy mode lists unlocked catalog entries from Visible,
 * costed by Price and Count, and sell mode lists what the player carries. Buy and Sell change the
 * wallet or inventory and then call FillRows so prices, owned counts and affordability update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Einherjar.Core;
using Einherjar.Market;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Einherjar.UI.Tabs
{
    // The market, as one wide table with search.
    public static class ShopTab
    {
        /// <summary>
        /// Nine rows at RowsTop 124 with a 32 step end at 124 + 8*32 + 30 = 410, inside the
        /// 420-high rows area.
        /// </summary>
        private const int PerPage = 9;
        private const float RowsTop = 124f, RowStep = 32f, RowH = 30f;
        private const float NameX = 46f, NameW = 250f, BiomeX = 300f, BiomeW = 110f;
        private const float OwnedX = 412f, OwnedW = 56f, PriceX = 472f, PriceW = 84f, BuyX = 566f, BuyW = 106f;

        /// <summary>
        /// These fields are static, so category, page, search, sort and mode persist each time
        /// Build runs again.
        /// </summary>
        private static ShopCategory _category = ShopCategory.Weapons;
        private static int _page;
        private static string _query = "";
        /// <summary>
        /// One index serves both Amounts and SellAmounts; both hold three values, so cycling 0, 1,
        /// 2 picks the matching step in either mode.
        /// </summary>
        private static int _amountIndex;
        private static bool _byPrice;
        private static bool _affordOnly;
        private static bool _selling;
        /// <summary>
        /// The stack armed for a sell-all confirmation, compared by reference, together with the
        /// Time.time it was armed.
        /// </summary>
        private static ItemDrop.ItemData _confirmItem;
        private static float _confirmAt;
        private const float ConfirmSeconds = 3f;
        private static readonly int[] Amounts = { 1, 5, 20 };
        /// <summary>
        /// int.MaxValue stands for "All"; every use clamps it with Math.Min against the stack size,
        /// so it never reaches a sale as is.
        /// </summary>
        private static readonly int[] SellAmounts = { 1, 5, int.MaxValue };
        private static readonly string[] TierNames =
            { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North" };
        private static RectTransform _rows;
        private static Text _pageText;
        private static Text _amountText;

        public static void Register() => EchoShop.AddTab("Shop", Build);

        private static void Build(RectTransform content)
        {
            GUIManager gui = GUIManager.Instance;
            ShopCategory[] categories = (ShopCategory[])Enum.GetValues(typeof(ShopCategory));
            // Splits 684 px among the categories with 4 px gaps, e.g. four categories give (684 -
            // 12) / 4 = 168 px each.
            float tabW = (684f - 4f * (categories.Length - 1)) / categories.Length;
            for (int i = 0; i < categories.Length; i++)
            {
                ShopCategory c = categories[i];
                // A category is shown as selected only while no search is typed, because a search
                // ignores the category and covers the whole catalog.
                Theme.Tab(content, c.ToString(), 8f + i * (tabW + 4f), 10f, tabW, RowStep, c == _category && string.IsNullOrWhiteSpace(_query), true, 15,
                    () => { _category = c; _page = 0; _query = ""; EchoShop.Refresh(); });
            }
            Theme.Hairline(content, 8f, 44f, 684f, Theme.LineSoft);
            InputField input = gui.CreateInputField(content, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.Standard, "Search all...", 16, 130f, RowH).GetComponent<InputField>();
            Theme.Place((RectTransform)input.transform, 8f, 54f, 130f, RowH);
            input.text = _query;
            // Typing only refills the rows, so the input field itself stays in place while the
            // list updates.
            input.onValueChanged.AddListener((string v) => { _query = v ?? ""; _page = 0; FillRows(); });
            // Switching between buying and selling changes the header (the PRICE/PAYS column and
            // the affordability button), so it calls EchoShop.Refresh instead of only FillRows,
            // and drops any armed confirmation.
            Theme.Btn(content, _selling ? "Selling" : "Buying", 146f, 54f, 82f, RowH, true,
                () => { _selling = !_selling; _page = 0; _confirmItem = null; EchoShop.Refresh(); });
            // Declared before assignment so each click handler can capture its own label and
            // update the text after toggling.
            Text sortText = null, affordText = null;
            sortText = Theme.Btn(content, "", 236f, 54f, 96f, RowH, true, () => { _byPrice = !_byPrice; _page = 0; sortText.text = _byPrice ? "By price" : "By tier"; FillRows(); }).GetComponentInChildren<Text>();
            sortText.text = _byPrice ? "By price" : "By tier";
            if (!_selling)
            {
                affordText = Theme.Btn(content, "", 340f, 54f, BiomeW, RowH, true,
                    () => { _affordOnly = !_affordOnly; _page = 0; affordText.text = _affordOnly ? "Affordable" : "All"; FillRows(); }).GetComponentInChildren<Text>();
                affordText.text = _affordOnly ? "Affordable" : "All";
            }
            // The amount label is left blank here because FillRows and FillSellRows write it, as
            // x1 or All depending on the mode.
            _amountText = Theme.Btn(content, "", 458f, 54f, 60f, RowH, true, () => { _amountIndex = (_amountIndex + 1) % Amounts.Length; FillRows(); }).GetComponentInChildren<Text>();
            // The pager may step outside the valid range; FillRows clamps _page before drawing.
            Theme.Btn(content, "<", 534f, 54f, 34f, RowH, true, () => { _page--; FillRows(); });
            _pageText = Theme.Label(content, "", 568f, 54f, 82f, RowH, 16, Theme.Text, TextAnchor.MiddleCenter);
            Theme.Btn(content, ">", 650f, 54f, 34f, RowH, true, () => { _page++; FillRows(); });
            int hs = 13;
            Theme.Label(content, "ITEM", NameX + 8f, 94f, NameW, 22f, hs, Theme.Dim, TextAnchor.MiddleLeft, true);
            Theme.Label(content, "BIOME", BiomeX + 8f, 94f, BiomeW, 22f, hs, Theme.Dim, TextAnchor.MiddleLeft, true);
            Theme.Label(content, "OWNED", OwnedX + 8f, 94f, OwnedW, 22f, hs, Theme.Dim, TextAnchor.MiddleCenter, true);
            Theme.Label(content, _selling ? "PAYS" : "PRICE", PriceX + 8f, 94f, PriceW, 22f, hs, Theme.Dim, TextAnchor.MiddleRight, true);
            Theme.Hairline(content, 8f, 116f, 684f, Theme.LineSoft);
            _rows = Theme.Area(content, "Rows", 0f, 0f, EchoShop.ContentWidth, EchoShop.ContentHeight);
            FillRows();
        }

        private static List<ShopEntry> Visible()
        {
            // While searching, the category filter is skipped; merchant goods unlock by a boss
            // key, other goods by their tier against the wallet's shop tier.
            int mine = Wallet.ShopTier;
            bool searching = !string.IsNullOrWhiteSpace(_query);
            return ShopCatalog.Items.Where(e => searching || e.Category == _category)
                .Where(e => e.Merchant != null ? Wallet.HasBoss(e.Merchant.RequiredKey) : EchoMarket.Unlocked(e.Tier, mine))
                .Where(e => !searching || EchoMarket.Matches(e.Name, _query)).ToList();
        }

        // Linear goods price for the whole purchase; merchant goods charge a flat price.
        private static long Price(ShopEntry e, int amount)
        {
            if (e.Merchant != null) return Balance.Price(e.Merchant.Hours, Wallet.Tier,
                EinherjarConfig.Settings);
            return EchoMarket.Total(e.UnitPrice, Count(e, amount));
        }

        // How many a single purchase buys: stackable goods scale with Amount,
        // unstackables always come one at a time, merchant goods by their piece size.
        private static int Count(ShopEntry e, int amount)
            => e.Merchant != null ? e.Merchant.Amount : Math.Min(amount, e.MaxStack);

        // What selling up to amount of an offer pays.
        private static long Total(SellOffer o, int amount)
            => EchoMarket.SellTotal(o.Unit, Math.Min(amount, o.Item.m_stack));

        // Vanilla inventory tooltip over the row's icon and name.
        private static void AddTooltip(Transform row, ShopEntry e)
        {
            string body;
            // An entry whose object lacks an ItemDrop, or whose tooltip throws, gets an empty body
            // instead of breaking the row.
            try { body = e.Go.GetComponent<ItemDrop>().m_itemData.GetTooltip(); } catch { body = ""; }
            AddTooltip(row, e.Name, body);
        }

        private static void AddTooltip(Transform row, string title, string text)
        {
            // Borrows the tooltip prefab from the vanilla inventory grid; if any link in that
            // chain is missing, the row simply gets no tooltip.
            GameObject proto = InventoryGui.instance?.m_playerGrid?.m_elementPrefab
                ?.GetComponent<UITooltip>()?.m_tooltipPrefab;
            if (proto == null) return;
            GameObject hover = new GameObject("Hover", typeof(RectTransform), typeof(Image), typeof(UITooltip));
            hover.transform.SetParent(row, false);
            Theme.Place((RectTransform)hover.transform, 8f, 0f, 288f, RowH);
            // A fully transparent Image gives the hover object an area that receives the pointer
            // over the icon and name without drawing anything.
            hover.GetComponent<Image>().color = Theme.Clear;
            UITooltip tip = hover.GetComponent<UITooltip>();
            tip.m_tooltipPrefab = proto;
            tip.Set(title, text);
        }

        private static void FillRows()
        {
            if (_rows == null) return;
            foreach (Transform child in _rows)
            {
                // Destroy only takes effect at the end of the frame, so the old rows are hidden
                // first to avoid drawing them together with the new ones.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            if (_selling) { FillSellRows(); return; }
            int amount = Amounts[_amountIndex];
            _amountText.text = "x" + amount;
            long echoes = Wallet.State.Echoes;
            List<ShopEntry> visible = Visible();
            // The affordability filter uses the same amount-dependent price the rows show, so
            // switching x1 to x20 can hide items.
            if (_affordOnly) visible = visible.Where(e => Price(e, amount) <= echoes).ToList();
            // OrderBy is stable; without it the catalog order is kept.
            if (_byPrice) visible = visible.OrderBy(e => Price(e, amount)).ToList();
            // Ceiling division with a floor of one page: 19 entries give (19 + 8) / 9 = 3 pages,
            // and none give 1.
            int pages = Math.Max(1, (visible.Count + PerPage - 1) / PerPage);
            // Clamps the pager's result, e.g. pressing < on the first page yields -1 and returns
            // to 0.
            _page = Mathf.Clamp(_page, 0, pages - 1);
            _pageText.text = (_page + 1) + " / " + pages;
            if (visible.Count == 0)
            {
                // An affordability filter explains an empty list first, then whether a search is
                // active.
                string empty = _affordOnly ? "Nothing here you can afford yet."
                    : (string.IsNullOrWhiteSpace(_query) ? "Nothing here yet. Defeat bosses to unlock more." : "No unlocked item matches.");
                Theme.Label(_rows, empty, 0f, 184f, EchoShop.ContentWidth, 40f, 18, Theme.Dim, TextAnchor.MiddleCenter);
                return;
            }
            // Without a local player the inventory is null and every owned count shows as a dash.
            Inventory inv = Player.m_localPlayer?.GetInventory();
            List<ShopEntry> rows = visible.Skip(_page * PerPage).Take(PerPage).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                ShopEntry entry = rows[i];
                int count = Count(entry, amount);
                long cost = Price(entry, amount);
                // Compares against the balance read once above, so all rows on one redraw judge
                // affordability against the same figure.
                bool afford = echoes >= cost;
                RectTransform row = Theme.Row(_rows, i, 8f, RowsTop + i * RowStep, 684f, RowH);
                AddTooltip(row.transform, entry);
                Theme.Icon(row, entry.Icon, 12f, 2f, 26f);
                string countPrefix = count > 1 ? Theme.Gilded(count + "x") + " " : "";
                Theme.Label(row, countPrefix + entry.Name, NameX, 0f, NameW, RowH, 16, afford ? Theme.Text : Theme.Dim);

                // Tiers outside the name table are clamped, so a negative tier reads Meadows and a
                // too-high one reads Deep North.
                string source = entry.Merchant != null ? "Special" : TierNames[Mathf.Clamp(entry.Tier, 0, TierNames.Length - 1)];
                Theme.Label(row, source, BiomeX, 0f, BiomeW, RowH, 14, Theme.Dim);
                // Counts carried items by the prefab's shared name; merchant goods always show a
                // dash.
                int owned = inv != null && entry.Merchant == null ? inv.CountItems(entry.Go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : 0;
                Theme.Label(row, owned > 0 ? owned.ToString() : "-", OwnedX, 0f, OwnedW, RowH, 15, owned > 0 ? Theme.Up : Theme.Dim, TextAnchor.MiddleCenter);
                Theme.Label(row, cost.ToString("N0"), PriceX, 0f, PriceW, RowH, 16, afford ? Theme.Gold : Theme.Red, TextAnchor.MiddleRight);
                // The handler captures the count and cost shown on this row, and the same afford
                // flag that dims the name is given to the button.
                Theme.Btn(row, "Buy", BuyX, 2f, BuyW, 26f, afford, () => Buy(entry, count, cost));
            }
        }

        private static void Buy(ShopEntry e, int amount, long price)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Inventory inv = player.GetInventory();
            // Space is checked before charging, so a full inventory never costs Echoes.
            if (!inv.CanAddItem(e.Go, amount))
            {
                player.Message(MessageHud.MessageType.Center, "Your inventory is full");
                return;
            }
            if (!Shop.Charge(Wallet.State, price))
            {
                player.Message(MessageHud.MessageType.Center, "Not enough Echoes");
                return;
            }
            // The item is added only after Shop.Charge reports success, then the wallet is saved
            // and the rows redrawn to show the new balance and owned count.
            inv.AddItem(e.Go, amount);
            Wallet.Save();
            player.Message(MessageHud.MessageType.TopLeft,
                "Bought " + (amount > 1 ? amount + "x " : "") + e.Name + " for " + price.ToString("N0") + " Echoes");
            FillRows();
        }

        // The shop in reverse: anything you carry, priced by EchoMarket.SellTotal.
        private static void FillSellRows()
        {
            // The modulo keeps the shared index within SellAmounts even if the two arrays ever
            // differ in length.
            int amount = SellAmounts[_amountIndex % SellAmounts.Length];
            _amountText.text = amount == int.MaxValue ? "All" : "x" + amount;
            bool searching = !string.IsNullOrWhiteSpace(_query);
            List<SellOffer> offers = SellOffers.FromInventory(Player.m_localPlayer?.GetInventory(), EinherjarConfig.Settings)
                .Where(o => searching || o.Entry.Category == _category)
                .Where(o => !searching || EchoMarket.Matches(o.Entry.Name, _query)).ToList();
            // Selling sorts by payout, highest first, the reverse of buy mode's cheapest-first
            // order; there is no affordability filter here.
            if (_byPrice) offers = offers.OrderByDescending(o => Total(o, amount)).ToList();
            int pages = Math.Max(1, (offers.Count + PerPage - 1) / PerPage);
            _page = Mathf.Clamp(_page, 0, pages - 1);
            _pageText.text = (_page + 1) + " / " + pages;
            if (offers.Count == 0)
            {
                Theme.Label(_rows, searching ? "Nothing you carry matches." : "Nothing here to sell.", 0f, 184f, EchoShop.ContentWidth, 40f, 18, Theme.Dim, TextAnchor.MiddleCenter);
                return;
            }
            List<SellOffer> rows = offers.Skip(_page * PerPage).Take(PerPage).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                SellOffer o = rows[i];
                ItemDrop.ItemData item = o.Item;
                // With All chosen, count becomes the whole stack, e.g. min(int.MaxValue, 7) = 7.
                int count = Math.Min(amount, item.m_stack);
                long earned = Total(o, amount);
                // Offers paying less than one Echo are dimmed, and that flag also goes to the Sell
                // button.
                bool worthIt = earned >= 1L;
                string name = Localization.instance.Localize(item.m_shared.m_name);
                RectTransform row = Theme.Row(_rows, i, 8f, RowsTop + i * RowStep, 684f, RowH);
                string body;
                try { body = item.GetTooltip(); } catch { body = ""; }
                AddTooltip(row.transform, name, body);
                Theme.Icon(row, item.GetIcon(), 12f, 2f, 26f);
                string countPrefix = count > 1 ? Theme.Gilded(count + "x") + " " : "";
                string star = item.m_quality > 1 ? " <color=" + Theme.UpHex + ">★" + item.m_quality + "</color>" : "";
                Theme.Label(row, countPrefix + name + star, NameX, 0f, NameW, RowH, 16, worthIt ? Theme.Text : Theme.Dim);
                float max = item.m_shared.m_useDurability ? item.GetMaxDurability() : 0f;
                // Items without durability count as 100%; e.g. 45 of 60 gives floor(75.0) = 75 and
                // shows "75% durability" in red instead of the biome.
                int pct = max > 0 ? Mathf.FloorToInt(100f * item.m_durability / max) : 100;
                string source = pct < 100 ? pct + "% durability" : TierNames[Mathf.Clamp(o.Entry.Tier, 0, TierNames.Length - 1)];
                Theme.Label(row, source, BiomeX, 0f, BiomeW, RowH, 14, pct < 100 ? Theme.Red : Theme.Dim);
                Theme.Label(row, item.m_stack.ToString(), OwnedX, 0f, OwnedW, RowH, 15, Theme.Up, TextAnchor.MiddleCenter);
                Theme.Label(row, earned.ToString("N0"), PriceX, 0f, PriceW, RowH, 16, worthIt ? Theme.Gold : Theme.Dim, TextAnchor.MiddleRight);
                // Selling the whole stack asks once; the amount picker is the deliberate path.
                bool confirming = _confirmItem == item && Time.time - _confirmAt <= ConfirmSeconds;
                // The count is captured as drawn, so the handler sells what the row displayed.
                Theme.Btn(row, confirming ? "Sure?" : "Sell", BuyX, 2f, BuyW, 26f, worthIt, () => Sell(o, count, name));
            }
        }

        private static void Sell(SellOffer o, int amount, string name)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Any sale that would empty the stack needs confirmation, including a single item sold
            // at x1.
            bool sellingAll = amount >= o.Item.m_stack;
            // A confirmation counts only for the same stack object and only within ConfirmSeconds
            // of arming.
            bool confirmed = _confirmItem == o.Item && Time.time - _confirmAt <= ConfirmSeconds;
            if (sellingAll && !confirmed)
            {
                // The first click arms the confirmation and redraws so the button reads "Sure?"; a
                // second click within three seconds goes on to sell.
                _confirmItem = o.Item;
                _confirmAt = Time.time;
                FillRows();
                return;
            }
            // EchoMarket.ConfirmAccepted must also accept the timing; if it does not, the
            // confirmation stays armed and nothing is sold.
            if (sellingAll && !EchoMarket.ConfirmAccepted(_confirmAt, Time.time)) return;
            _confirmItem = null;
            // Clamped again so All, int.MaxValue, becomes the stack size.
            int count = Math.Min(amount, o.Item.m_stack);
            long paid = SellOffers.Sell(player, o, count);
            // The message only appears when SellOffers.Sell reports a positive payout; the rows
            // are redrawn either way.
            if (paid > 0)
                player.Message(MessageHud.MessageType.TopLeft, "Sold " + (count > 1 ? count + "x " : "") + name + " for " + paid.ToString("N0") + " Echoes");
            FillRows();
        }
    }
}
