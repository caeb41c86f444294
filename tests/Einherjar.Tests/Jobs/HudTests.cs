/*
 * Checks the on-screen pieces under Jotunn's front GUI canvas: the Echoes panel, the compact
 * experience bar and the death banner. Each test is wrapped in ShopKit.Keep, and config changes
 * are reverted in finally blocks.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Einherjar.Tests.Jobs
{
    [Collection("World")]
    public class HudTests
    {
        /// <summary>
        /// Finds a named child of the front canvas; when Transform.Find returns null, reading
        /// .gameObject throws.
        /// </summary>
        private static GameObject Hud(string name) => GUIManager.CustomGUIFront.transform.Find(name).gameObject;

        [Fact]
        public void EchoesPanelFollowsTheWalletAndShowsWhenItShould() => ShopKit.Keep(() =>
        {
            Assert.NotNull(Plugin.Instance.transform.Find("EinherjarHud").GetComponent<UI.EchoHud>());
            GameObject panel = Hud("EinherjarEchoes");
            // After ten idle seconds the panel is expected to be hidden.
            World.Frames(10, 1f);
            Assert.False(panel.activeSelf);

            // Giving Echoes shows the panel at once, with the balance formatted with group
            // separators; five seconds later it hides again.
            World.Run("einherjar_give 1234");
            Assert.True(panel.activeSelf);
            Assert.StartsWith($"{Wallet.State.Echoes:N0}  ", panel.GetComponentInChildren<Text>().text);
            World.Frames(5, 1f);
            Assert.False(panel.activeSelf);

            // The panel stays shown while the inventory is open. After a K press it is still
            // shown, and it hides only once EchoShop.Close runs.
            InventoryGui.instance.Show(null);
            World.Frames(1);
            Assert.True(panel.activeSelf);
            InventoryGui.instance.Hide();
            World.Frames(1, 0.02f, KeyCode.K);
            World.Frames(1);
            Assert.True(panel.activeSelf);
            UI.EchoShop.Close();
            World.Frames(1);
            Assert.False(panel.activeSelf);

            Vector2 at = EinherjarConfig.HudPosition.Value;
            // With HudAlwaysVisible on, the panel shows without any trigger and its anchored
            // position equals HudPosition; both settings are restored in finally.
            EinherjarConfig.HudAlwaysVisible.Value = true;
            EinherjarConfig.HudPosition.Value = new Vector2(-50f, 80f);
            try
            {
                World.Frames(1);
                Assert.True(panel.activeSelf);
                Assert.Equal(new Vector2(-50f, 80f), ((RectTransform)panel.transform).anchoredPosition);
            }
            finally
            {
                EinherjarConfig.HudAlwaysVisible.Value = false;
                EinherjarConfig.HudPosition.Value = at;
            }
        });

        [Fact]
        public void CompactXpBarFillsWithTheLevelsExperience() => ShopKit.Keep(() =>
        {
            GameObject bar = Hud("EinherjarXpBar");
            World.Run("einherjar_givexp 1");
            // into is read before the 40 is given, so it predicts the in-level amount afterwards.
            // The fill's anchorMax.x is into / need, so 50 of 200 gives 0.25.
            long into = Plugin.Xp.ExpInLevel + 40, need = Plugin.Xp.NeedExp;
            World.Run("einherjar_givexp 40");
            Assert.True(bar.activeSelf);
            Assert.Equal((float)into / need, ((RectTransform)bar.transform.Find("Fill")).anchorMax.x, 4);
            Assert.Equal($"Lv {Plugin.Xp.Level}  {into:N0} / {need:N0}", bar.GetComponentInChildren<Text>().text);

            // Turning CompactXpBar off hides the bar on the next frame.
            EinherjarConfig.CompactXpBar.Value = false;
            try
            {
                World.Frames(1);
                Assert.False(bar.activeSelf);
            }
            finally { EinherjarConfig.CompactXpBar.Value = true; }
        });

        [Fact]
        public void DeathShowsYouDiedInsteadOfTheGamesMessage() => ShopKit.Keep(() =>
        {
            // Killing the player shows the YOU DIED banner instead of the game's "You died" text;
            // the banner is gone eleven seconds later.
            string said = PlayKit.Kill(PlayKit.Me);
            Assert.True(PlayKit.Banner("YOU DIED"));
            Assert.DoesNotContain("You died", said);
            World.Frames(11, 1f);
            Assert.False(PlayKit.Banner("YOU DIED"));

            // With banners off, the game's own centre message comes through again, as the captured
            // "[Center] You died" shows.
            EinherjarConfig.Banners.Value = false;
            try { Assert.Contains("[Center] You died", World.Capture(() => MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_youdied"))); }
            finally { EinherjarConfig.Banners.Value = true; }
        });
    }
}
