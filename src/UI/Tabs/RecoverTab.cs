namespace Einherjar.UI.Tabs;

using Einherjar.Mark;
using Einherjar.Tombstones;
using UnityEngine;

/// <summary>The newest grave, one pull away, judged by the server's copy.</summary>
public static class RecoverTab
{
    public static void Register()
    {
        EchoShop.AddTab("Grave", content =>
        {
            Theme.Heading(content, "Grave", 10, EchoShop.ContentWidth);
            Einherjar.Core.EinherjarState state = Wallet.State;

            // Only the newest grave can be pulled, so this is the only thing
            // the page can be about.
            ZDOID id = MarkIds.Parse(state.NewestTomb);
            if (id.IsNone())
            {
                Note(content, "You have no grave to recover.");
                return;
            }
            // While a pull is in flight, no row is drawn, so a second Recover button is never
            // offered.
            if (GraveRemote.Pulling)
            {
                Note(content, "Your grave is on its way...");
                return;
            }

            GraveRemote.GraveInfo? grave = GraveRemote.Info;
            // The cached info may belong to an older grave. Each page build asks again until the
            // answer for this id is there; a host answers at once and has redrawn the page already.
            if (grave == null || grave.Id != id)
            {
                GraveRemote.Ask(id);
                if (GraveRemote.Info?.Id != id) Note(content, "Looking for your grave...");
                return;
            }
            if (!grave.Exists)
            {
                // The server reports the grave gone. Clearing and saving makes later opens show no
                // grave instead of asking again.
                state.NewestTomb = "";
                Wallet.Save();
                Note(content, "Your newest grave is gone.");
                return;
            }

            long cost = GraveRemote.Cost(grave);
            int stacks = grave.Items.GetAllItems().Count;
            string contents = $"{stacks} item stacks" +
                (grave.Echoes > 0 ? $" and {grave.Echoes:N0} Echoes" : "");
            ShopRows.RawRow(content, ShopRows.RowY(0),
                ShopRows.Title("Newest grave", contents), $"{cost:N0}",
                state.Echoes < cost, "Recover", state.Echoes >= cost,
                () =>
                {
                    if (!GraveRemote.Pull(grave))
                    {
                        Player.m_localPlayer?.Message(
                            MessageHud.MessageType.Center, "Not enough Echoes");
                    }
                    // Refreshes whether or not the pull started, so the row follows the new
                    // balance or the pull in progress.
                    EchoShop.Refresh();
                });
            Note(content,
                "Brings everything to you, no walk back.\n" +
                "Costs twice the toll at the grave; items that do not fit drop " +
                "at your feet.", ShopRows.RowY(1) + 8, Theme.Dim);
        });
    }

    private static void Note(RectTransform content, string text, float y = 64,
        Color? color = null) =>
        Theme.Label(content, text, 16, y, 668, 60, 16, color ?? Theme.Text);
}
