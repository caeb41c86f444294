/*
 * Creates a networked, persistent prefab for ground messages and places one in front of the local
 * player. The player's own messages are tracked in the wallet as a list of ZDOID texts, and any id
 * GroundMessages.Add pushes out of that list has its message destroyed. GroundMessage draws the
 * text flat on the ground with a pulsing glow and handles use: the author can erase a message, and
 * other players can appraise it once. An appraisal goes by object RPC to the message's owner, who
 * records the rater and count on the ZDO and broadcasts a routed RPC. Only the author's client
 * then pays itself Echoes.
 */
using System.Collections.Generic;
using System.Globalization;
using Einherjar.Core;
using Einherjar.Mark;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Einherjar.Messages
{
    // A message written on the ground that other players can appraise, which pays its author.
    //
    // The text is set once when it is written, so every player reads the same letters. Only the
    // author can erase it.
    public static class MessagePrefab
    {
        public const string Name = "Einherjar_Message";

        // Sent to everybody; only the author's client pays itself.
        private const string AppraisedRpc = "Einherjar_Appraised";

        /// <summary>
        /// Stays null if Create never ran or gave up, which is what Available and Place test.
        /// </summary>
        private static GameObject _prefab;

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            var prefab = PrefabManager.Instance.CreateEmptyPrefab(Name, networkedClone: true);
            if (prefab == null)
            {
                Plugin.Log.LogInfo("Ground messages disabled: could not make the prefab.");
                return;
            }

            // Nothing is shown but the writing: whatever mesh and colliders the empty prefab starts
            // with are removed.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                Object.DestroyImmediate(renderer);
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                Object.DestroyImmediate(filter);
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(collider);

            // A thin box on the nonsolid layer, so the hover ray finds the message without it
            // being in the way.
            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            // NameToLayer returns -1 for an unknown layer name, in which case the prefab keeps its
            // layer.
            if (nonsolid >= 0) prefab.layer = nonsolid;
            var box = prefab.AddComponent<BoxCollider>();
            // The box is 1.8 by 0.6 metres and 0.2 high, centred 0.1 up, so its bottom sits
            // exactly at the message's origin on the ground (0.1 - 0.2 / 2 = 0).
            box.center = new Vector3(0f, 0.1f, 0f);
            box.size = new Vector3(1.8f, 0.2f, 0.6f);

            // Persistent so placed messages are saved with the world.
            prefab.GetComponent<ZNetView>().m_persistent = true;

            prefab.AddComponent<GroundMessage>();

            PrefabManager.Instance.AddPrefab(prefab);
            // Assigned only after AddPrefab, so Available turns true only for a fully built and
            // registered prefab.
            _prefab = prefab;
        }

        // False until the prefab exists.
        public static bool Available => _prefab != null;

        // Puts the message down in front of the player, facing the direction they are.
        public static bool Place(string message)
        {
            var player = Player.m_localPlayer;
            // The wallet must be ready because the list of placed messages lives in Wallet.State.
            if (player == null || _prefab == null || !Wallet.Ready) return false;

            // Not in the water, where the floor found below is out of reach.
            if (player.IsSwimming()) return false;

            // The spot is 1.5 m ahead. The floor is searched from 1.5 m above it so ground a
            // little higher than the feet is still found, and if none is found the player's height
            // is kept.
            var position = player.transform.position + player.transform.forward * 1.5f;
            if (ZoneSystem.instance.FindFloor(position + Vector3.up * 1.5f, out float ground))
                position.y = ground;

            // Only the yaw is kept, so the message lies flat and faces the way the player does.
            var rotation = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
            var view = Object.Instantiate(_prefab, position, rotation).GetComponent<ZNetView>();
            var zdo = view.GetZDO();
            // These literal keys have the same values as EchoMark.Owner and EchoMark.OwnerName,
            // and GroundMessage reads them by the same literals.
            zdo.Set("einherjar_owner", player.GetPlayerID());
            zdo.Set("einherjar_name", player.GetPlayerName());
            zdo.Set(GroundMessage.TextKey, message);

            var state = Wallet.State;
            var list = GroundMessages.Split(state.Messages);
            // Every id that Add reports as gone is asked to be destroyed through MarkServer, so a
            // message that leaves the list also leaves the world.
            foreach (var gone in GroundMessages.Add(list, MarkIds.ToText(zdo.m_uid), EinherjarConfig.Settings.MaxMessages))
                MarkServer.RequestDestroy(gone);
            // The list is written back and saved only after all removals have been requested.
            state.Messages = GroundMessages.Join(list);
            Wallet.Save();
            return true;
        }

        // Dropped when the message itself is dropped, so a spent id cannot fill the list and push a
        // message that still exists out of it.
        public static void Forget(string id)
        {
            var state = Wallet.State;
            var list = GroundMessages.Split(state.Messages);
            // An id that is not in the list leaves the wallet unwritten and unsaved.
            if (!list.Remove(id)) return;
            state.Messages = GroundMessages.Join(list);
            Wallet.Save();
        }

        /// <summary>
        /// Count parses the stored text again on every read.
        /// </summary>
        public static int Count => GroundMessages.Split(Wallet.State.Messages).Count;

        // Runs where the message is owned; the author's client picks it up wherever it is.
        internal static void AnnounceAppraisal(long author, string text)
        {
            // A null text is sent as an empty string, matching the <long, string> signature
            // registered below.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, AppraisedRpc, author, text ?? "");
        }

        private static void OnAppraised(long sender, long author, string text)
        {
            var player = Player.m_localPlayer;
            // Every client receives the broadcast. Only the one whose local player ID equals
            // author goes on, and it returns without paying if its wallet is not ready.
            if (player == null || !Wallet.Ready || player.GetPlayerID() != author) return;
            var s = EinherjarConfig.Settings;
            // The reward is priced from AppraiseH at the wallet tier this client has when the RPC
            // arrives.
            long value = Balance.Price(s.AppraiseH, Wallet.Tier, s);
            Wallet.Earn(value);
            player.Message(MessageHud.MessageType.TopLeft,
                $"Your message \"{text}\" was appraised (+{value:N0} Echoes)");
        }

        // Registered after Game.Start, once the routed RPC exists.
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Register
        {
            private static void Postfix()
            {
                // The type arguments must match the order AnnounceAppraisal sends them in: the
                // author ID, then the text.
                ZRoutedRpc.instance.Register<long, string>(AppraisedRpc, OnAppraised);
            }
        }
    }

    // The writing itself: a world-space canvas laid flat on the ground, with a warm haze and glow
    // behind the words and a small light above them.
    public class GroundMessage : MonoBehaviour, Hoverable, Interactable
    {
        public const string TextKey = "einherjar_msg";
        public const string RatingKey = "einherjar_rating";
        /// <summary>
        /// Holds the IDs of players who have appraised, as text that GroundMessages splits;
        /// Appraised looks for the invariant-culture form of the local ID in it.
        /// </summary>
        public const string RatersKey = "einherjar_raters";

        /// <summary>
        /// A per-object RPC, which goes to this message's owner, unlike the routed AppraisedRpc
        /// that goes to everybody.
        /// </summary>
        private const string AppraiseRpc = "Einherjar_Appraise";

        /// <summary>
        /// Glow colours the point light, and Core is the base text colour whose alpha Update
        /// pulses.
        /// </summary>
        private static readonly Color Glow = new Color(1.00f, 0.58f, 0.18f);
        private static readonly Color Core = new Color(1.00f, 0.86f, 0.55f);

        private ZNetView _nview;
        private Text _text;
        private Light _light;
        /// <summary>
        /// A random offset of 0 to 10 seconds into the pulse, so neighbouring messages do not glow
        /// in step.
        /// </summary>
        private float _phase;

        // The haze behind the writing, drawn with a radial falloff sprite so it has no hard edge.
        private Image _haze;
        /// <summary>
        /// The eight ghost copies of the text, kept so Update can re-tint them every frame.
        /// </summary>
        private List<Text> _halo;
        private static Sprite _hazeSprite;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // The RPC is registered only when the object has a ZDO; without one there is no
            // network identity to receive it on.
            if (_nview != null && _nview.GetZDO() != null)
                _nview.Register<long>(AppraiseRpc, OnAppraise);
            _phase = UnityEngine.Random.value * 10f;
        }

        private void Start()
        {
            var zdo = Zdo;
            var ui = Jotunn.Managers.GUIManager.Instance;
            // If the GUI manager or the Norse font is missing nothing is built, _text stays null
            // and Update does nothing.
            if (zdo == null || ui == null || ui.Norse == null) return;

            // A world-space canvas laid flat just above the ground.
            var canvasObject = new GameObject("Writing", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            var canvas = (RectTransform)canvasObject.transform;
            canvas.SetParent(transform, false);
            canvas.localPosition = new Vector3(0f, 0.04f, 0f);
            // Rotating 90 degrees about X lays the canvas flat. At a scale of 0.003 the 820 by 220
            // canvas covers about 2.46 by 0.66 metres.
            canvas.localRotation = Quaternion.Euler(90f, 0f, 0f);
            canvas.localScale = Vector3.one * 0.003f;
            canvas.sizeDelta = new Vector2(820f, 220f);
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            canvasObject.GetComponent<CanvasScaler>().dynamicPixelsPerUnit = 3f;

            string message = zdo.GetString(TextKey, "");

            // A warm haze behind the words.
            _haze = Layer(canvas, "Haze", typeof(Image)).GetComponent<Image>();
            _haze.sprite = HazeSprite();
            _haze.color = new Color(1f, 0.45f, 0.1f, 0.35f);
            _haze.raycastTarget = false;
            _haze.rectTransform.sizeDelta = new Vector2(220f, 120f);

            // Faint orange copies of the message offset a few pixels in eight directions for a
            // glow, all behind the real text.
            _halo = new List<Text>();
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                // The angles are 0, 45 and so on up to 315 degrees at a radius of 7, so i = 1
                // offsets the copy by about (4.95, 4.95).
                var offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 7f;
                var ghost = Words(canvas, "Halo" + i, message, ui.Norse, new Color(1f, 0.4f, 0.05f, 0.16f));
                ghost.rectTransform.anchoredPosition = offset;
                _halo.Add(ghost);
            }

            // Created after the halo so the real text is drawn on top of its copies.
            _text = Words(canvas, "Text", message, ui.Norse, Core);
            var outline = _text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 0.42f, 0.08f, 0.85f);
            outline.effectDistance = new Vector2(2f, -2f);

            // A small warm light above the message.
            var lightObject = new GameObject("Glow");
            lightObject.transform.SetParent(transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Glow;
            _light.range = 4.5f;
            _light.intensity = 2f;
            _light.shadows = LightShadows.None;
        }

        // A child graphic stretched over the whole canvas.
        private static GameObject Layer(RectTransform parent, string name, System.Type graphic)
        {
            var layer = new GameObject(name, typeof(RectTransform), graphic);
            var rect = (RectTransform)layer.transform;
            rect.SetParent(parent, false);
            // Anchors spanning 0 to 1 with a zero sizeDelta make the child exactly the size of its
            // parent.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return layer;
        }

        private static Text Words(RectTransform parent, string name, string message, Font font, Color color)
        {
            var text = Layer(parent, name, typeof(Text)).GetComponent<Text>();
            text.font = font;
            text.fontSize = 72;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks the text from 72 down to 36 to fit the rect. Wrapped lines that
            // still overflow at 36 are cut off at the bottom.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 36;
            text.resizeTextMaxSize = 72;
            text.color = color;
            text.raycastTarget = false;
            text.text = message;
            return text;
        }

        // A white disc fading to nothing at its rim, built once and shared by every message. Tints
        // toward whatever colour the graphic is set to, so one sprite serves every colour.
        private static Sprite HazeSprite()
        {
            // Cached in a static field, so the texture is built only once.
            if (_hazeSprite != null) return _hazeSprite;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres to -1..1, so x = 0 gives 0.5 / 64 * 2 - 1 ≈ -0.984. d is
                    // clamped to 1, so the corners beyond the disc get an alpha of 0.
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                    // Squared falloff: opaque through most of the middle, then a long soft edge.
                    float a = (1f - d) * (1f - d);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            return _hazeSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        private void Update()
        {
            if (_text == null) return;
            // Slow and small on purpose, so the message reads as a sign rather than an event.
            float glow = 0.5f + 0.5f * Mathf.Sin((Time.time + _phase) * 1.6f);
            var color = Core;
            // Over a cycle the text alpha runs from 0.8 to 1.0, the haze from 0.25 to 0.45, the
            // halo from 0.1 to 0.2 and the light intensity from 1.4 to 2.6.
            color.a = 0.8f + 0.2f * glow;
            _text.color = color;
            if (_haze != null) _haze.color = new Color(1f, 0.45f, 0.1f, 0.25f + 0.2f * glow);
            if (_halo != null)
                foreach (var ghost in _halo)
                    ghost.color = new Color(1f, 0.4f, 0.05f, 0.1f + 0.1f * glow);
            if (_light != null) _light.intensity = 1.4f + 1.2f * glow;
        }

        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>
        /// Gives 0 when there is no local player.
        /// </summary>
        private static long Me => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        private bool IsMine => Zdo != null && Zdo.GetLong("einherjar_owner", 0L) == Me;

        /// <summary>
        /// The raters text is split again on every call, and the ID is formatted with the invariant
        /// culture to match how it is stored.
        /// </summary>
        private bool Appraised => Zdo != null
                                  && GroundMessages.Split(Zdo.GetString(RatersKey, ""))
                                                   .Contains(Me.ToString(CultureInfo.InvariantCulture));

        public string GetHoverName() => "Message";
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            var zdo = Zdo;
            if (zdo == null) return "";
            int rating = zdo.GetInt(RatingKey, 0);
            string text = $"<color=#ffd173>\"{zdo.GetString(TextKey, "")}\"</color>\n" +
                          $"<size=14><color=#a0a0a0>{zdo.GetString("einherjar_name", "")}, appraised {rating}x</color></size>";
            // The author sees the erase prompt. Everyone else sees the appraise prompt only until
            // they have appraised.
            if (IsMine) text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Erase";
            else if (!Appraised) text += "\n[<color=yellow><b>$KEY_Use</b></color>] Appraise";
            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user is not Player player || player != Player.m_localPlayer || Zdo == null) return false;

            if (IsMine)
            {
                // A plain use by the author only reports the count. Erasing needs the alt
                // modifier.
                if (!alt)
                {
                    player.Message(MessageHud.MessageType.Center,
                        $"Your message, appraised {Zdo.GetInt(RatingKey, 0)}x");
                    return true;
                }

                // Forget runs while the ZDO is still valid, so the id is built before the object
                // is destroyed. Ownership is then claimed so this client may destroy it.
                MessagePrefab.Forget(MarkIds.ToText(Zdo.m_uid));
                _nview.ClaimOwnership();
                ZNetScene.instance.Destroy(gameObject);
                player.Message(MessageHud.MessageType.Center, "Message erased");
                return true;
            }

            if (Appraised)
            {
                player.Message(MessageHud.MessageType.Center, "You already appraised this message");
                return false;
            }

            // The owner repeats its own checks in OnAppraise, so the Appraised test on this client
            // only decides what to show and what to send.
            _nview.InvokeRPC(AppraiseRpc, Me);
            player.Message(MessageHud.MessageType.Center, "Message appraised");
            return true;
        }

        // On the owner of the message: each player appraises once, never their own, and the author
        // is credited.
        private void OnAppraise(long sender, long playerId)
        {
            var zdo = Zdo;
            // The sender argument is unused and the payload's playerId is taken as the rater. A
            // rater equal to the stored author is rejected.
            if (zdo == null || !_nview.IsOwner() || playerId == zdo.GetLong("einherjar_owner", 0L)) return;

            string raters = zdo.GetString(RatersKey, "");
            // When TryAppraise returns false, nothing is written and no reward is announced.
            if (!GroundMessages.TryAppraise(ref raters, playerId)) return;

            zdo.Set(RatersKey, raters);
            // The count is raised only on the owner's ZDO, after the rater has been recorded, and
            // the author ID and text are then broadcast for payment.
            zdo.Set(RatingKey, zdo.GetInt(RatingKey, 0) + 1);
            MessagePrefab.AnnounceAppraisal(zdo.GetLong("einherjar_owner", 0L), zdo.GetString(TextKey, ""));
        }

        // A message is not something you carry.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
