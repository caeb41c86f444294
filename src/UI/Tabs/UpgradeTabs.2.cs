using Einherjar.Core;

namespace Einherjar.UI.Tabs
{
    public static class UpgradeTabs
    {
        public static void Register()
        {
            EchoShop.AddTab("Flask", content =>
            {
                BalanceSettings s = EinherjarConfig.Settings;
                EinherjarState st = Wallet.State;
                Theme.Heading(content, "Echo Flask", 10f, 700f);

                int charges = st.MaxCharges(s);
                double pot = st.Potency(s);
                // The "next" value is capped at the maximum, so at the cap it equals the current
                // count. With a maximum of 5 and 5 charges, it shows "next 5".
                ShopRows.Row(content, 0, "Charge",
                    string.Format("{0} charges, next {1} (max {2})", charges,
                        System.Math.Min(charges + 1, s.FlaskMaxCharges), s.FlaskMaxCharges),
                    Purchase.FlaskCharge, null);
                // Potency is a fraction of max HP: 0.3 shows "30%", and the next step is capped at
                // PotencyMax.
                ShopRows.Row(content, 1, "Potency",
                    string.Format("heals {0:0}% of max HP, next {1:0}%", pot * 100,
                        System.Math.Min(pot + s.PotencyStep, s.PotencyMax) * 100),
                    Purchase.FlaskPotency, null);
            });
        }
    }
}
