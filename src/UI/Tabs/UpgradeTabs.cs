/*
 * Registers the Flask tab, which shows the Echo Flask's charge and potency upgrade rows, each with
 * its current value and the next value capped at the configured maximum; buying goes through
 * ShopRows.Row with the matching Purchase.
 */
using Einherjar.Core;
using UnityEngine;

namespace Einherjar.UI.Tabs
{
    // The Echo Flask's upgrade rows.
    public static class UpgradeTabs
    {
        public static void Register()
        {
            EchoShop.AddTab("Flask", content =>
            {
                BalanceSettings s = EinherjarConfig.Settings;
                EinherjarState st = Wallet.State;
                Theme.Heading(content, "Echo Flask", 10f, EchoShop.ContentWidth);
                int charges = st.MaxCharges(s);
                double potency = st.Potency(s);
                // At the cap, "next" equals the current count, e.g. 5 charges with a maximum of 5
                // reads next 5.
                ShopRows.Row(content, 0, "Charge", charges + " charges, next " + System.Math.Min(charges + 1, s.FlaskMaxCharges)
                    + " (max " + s.FlaskMaxCharges + ")", Purchase.FlaskCharge, null, "-");
                // Potency is a fraction of max HP: 0.4 shows as 40%, and the next step adds
                // PotencyStep up to PotencyMax.
                ShopRows.Row(content, 1, "Potency", "heals " + (potency * 100d).ToString("0") + "% of max HP, next "
                    + (System.Math.Min(potency + s.PotencyStep, s.PotencyMax) * 100d).ToString("0") + "%", Purchase.FlaskPotency, null, "-");
            });
        }
    }
}
