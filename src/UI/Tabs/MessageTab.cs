/*
 * Adds a "Messages" tab where the player builds a ground message from picker rows and places it at
 * their position. Static arrays hold a template, category and word index for each of two parts,
 * plus a conjunction index. The < and > buttons only step these indices and redraw the shop. Every
 * read passes an index through GroundMessages.Clamp with the list length, so stepping past either
 * end is left to Clamp. Message() composes the text for both the preview and the Place call.
 */
using Einherjar.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Einherjar.UI.Tabs
{
    /// <summary>
    /// Compose a ground message of one or two parts joined by a conjunction,
    /// and place it where you stand.
    /// </summary>
    public static class MessageTab
    {
        // Each part's template, category and word, and the joining word between them.
        private static readonly int[] Template = new int[2];
        /// <summary>
        /// Slot 0 belongs to the first part and slot 1 to the second, in each of the three arrays.
        /// </summary>
        private static readonly int[] Category = new int[2];
        private static readonly int[] Word = new int[2];
        /// <summary>
        /// Index into GroundMessages.Conjunctions. An empty entry means a one-part message and
        /// hides the second part's rows.
        /// </summary>
        private static int _conjunction;

        public static void Register()
        {
            EchoShop.AddTab("Messages", Build);
        }

        /// <summary>
        /// The message as it will be left; Place receives this same string,
        /// so the preview is what is placed.
        /// </summary>
        private static string Message() => GroundMessages.Compose(
            Template[0], Category[0], Word[0], _conjunction,
            Template[1], Category[1], Word[1]);

        private const float RowTop = 52f, Step = 34f, RowH = 32f;

        private static void Build(RectTransform content)
        {
            const float w = EchoShop.ContentWidth;
            Theme.Heading(content, "Leave a message", 10f, w);

            // Without the message prefab, only a notice is drawn and the tab ends there.
            if (!Messages.MessagePrefab.Available)
            {
                Text(content, "Messages are not available (no torch prefab).", 64f, 17, Theme.Dim);
                return;
            }

            // First part, joining word, second part.
            int row = 0;
            // PartRows advances row by three, so the joining picker lands on row 3 and the second
            // part on rows 4 to 6.
            PartRows(content, 0, ref row);

            // The second part's rows appear only when a joining word is chosen.
            string word = GroundMessages.Conjunctions[GroundMessages.Clamp(_conjunction, GroundMessages.Conjunctions.Length)];
            // Shows an empty conjunction as a dimmed "(one part only)" and a bare comma in quotes,
            // so both remain visible.
            Picker(content, row++, "Joined by",
                () => _conjunction--, () => _conjunction++,
                word == "" ? $"<color={Theme.DimHex}>(one part only)</color>"
                           : word == "," ? "\",\"" : word);
            // Hidden second-part indices keep their values, so choosing a joining word again
            // brings back the earlier picks.
            if (word != "") PartRows(content, 1, ref row);

            // The preview sits at 294, just below row 6, which ends at 52 + 6 * 34 + 32 = 288.
            Theme.Label(Theme.Inset(content, "Preview", 40f, 294f, w - 80f, 54f), "\"" + Message() + "\"",
                10f, 0f, w - 100f, 54f, 21, Theme.Gold, TextAnchor.MiddleCenter);

            BalanceSettings s = EinherjarConfig.Settings;
            int count = Messages.MessagePrefab.Count;
            Theme.Label(content, $"{count}/{s.MaxMessages} placed", 16f, 358f, 200f, RowH, 15, Theme.Dim);
            // The button is always enabled. Success closes the shop; failure only shows a notice
            // and leaves the tab open.
            Theme.Btn(content, "Place here", w / 2f - 90f, 356f, 180f, Step, true, () =>
            {
                Player p = Player.m_localPlayer;
                if (Messages.MessagePrefab.Place(Message()))
                {
                    if (p != null) p.Message(MessageHud.MessageType.Center, "Message left");
                    EchoShop.Close();
                }
                else if (p != null)
                {
                    p.Message(MessageHud.MessageType.Center, "You cannot leave a message here");
                }
            });
            // Taller than a row at 24 units, so this smaller 13-size note can wrap over more than
            // one line.
            Text(content, "Past the limit a new message replaces your oldest. Others appraise it once each and you earn Echoes. Shift+E on your own message erases it.", 394f, 13, Theme.Dim, 24f);
        }

        /// <summary>A part's three rows, numbered from the one row it starts at.</summary>
        private static void PartRows(RectTransform content, int part, ref int row)
        {
            // Category and template are resolved first, so their rows show the clamped entries.
            WordCategory category = GroundMessages.Categories[GroundMessages.Clamp(Category[part], GroundMessages.Categories.Length)];
            string tmpl = GroundMessages.Templates[GroundMessages.Clamp(Template[part], GroundMessages.Templates.Length)];
            Picker(content, row++, "Template",
                () => Template[part]--, () => Template[part]++, string.Format(tmpl, "****"));
            Picker(content, row++, "Category",
                () => { Category[part]--; Word[part] = 0; }, () => { Category[part]++; Word[part] = 0; },
                category.Name);
            Picker(content, row++, "Word",
                () => Word[part]--, () => Word[part]++,
                category.Words[GroundMessages.Clamp(Word[part], category.Words.Length)]);
        }

        /// <summary>
        /// One 684-wide row: a gold label, then &lt; and &gt; buttons that step the value and
        /// redraw, with the value centred between them.
        /// </summary>
        private static void Picker(RectTransform content, int index, string label,
            System.Action prev, System.Action next, string value)
        {
            RectTransform row = Theme.Row(content, index, 8f, RowTop + index * Step,
                684f, RowH);
            Theme.Label(row, label, 12f, 0, 110f, RowH, 16, Theme.Gold);
            Theme.Btn(row, "<", 130f, 3f, Step, 26f, true, () => { prev(); EchoShop.Refresh(); });
            Theme.Label(row, value, 172f, 0, 456f, RowH, 17, Theme.Text, TextAnchor.MiddleCenter);
            Theme.Btn(row, ">", 636f, 3f, Step, 26f, true, () => { next(); EchoShop.Refresh(); });
        }

        /// <summary>
        /// Centred label spanning the content width. Its height defaults to Step, which is 34.
        /// </summary>
        private static void Text(RectTransform content, string text, float y, int size, Color color, float h = Step) =>
            Theme.Label(content, text, 16f, y, 668f, h, size, color,
                TextAnchor.MiddleCenter);
    }
}
