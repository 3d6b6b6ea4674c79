/*
 * Shows a kill card at the bottom of the screen when the local player is killed by another player,
 * and turns the local camera toward that killer. Start builds the hidden card, then binds to the
 * local player's Health through the static spawn and despawn events of PlayerNetwork. OnDied fills
 * the card, stores the killer and the camera's current local rotation, and activates the card.
 * LateUpdate then fades it in, refreshes the killer's remaining health and turns the camera each
 * frame. Hide, reached on revive, unbind or destroy, puts the camera back and deactivates the
 * card.
 */
using Nightfall.Combat;
using Nightfall.Game;
using Nightfall.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Nach dem eigenen Tod durch einen anderen Spieler: die Kamera dreht sich zum Schützen,
    /// unten steht, wer es war, womit, aus welcher Entfernung und wie viel Leben ihm blieb.
    /// </summary>
    public class KillCam : MonoBehaviour
    {
        /// <summary>
        /// Canvas object; its active state is the only "card is showing" flag that LateUpdate
        /// checks.
        /// </summary>
        private GameObject _root;
        private CanvasGroup _group;
        private Text _name;
        private Text _detail;
        private Text _health;
        private Image _icon;

        private PlayerNetwork _local;
        private Health _localHealth;
        /// <summary>
        /// Set in OnDied and cleared in Hide; if the killer's object is destroyed meanwhile,
        /// Unity's null check turns true and LateUpdate shows the "left the game" text.
        /// </summary>
        private PlayerNetwork _killer;
        private Camera _cam;
        /// <summary>
        /// Local rotation of the camera at the moment of death, written back by Hide.
        /// </summary>
        private Quaternion _camRest;
        /// <summary>
        /// Time.time of the death, the start of the fade-in.
        /// </summary>
        private float _shownAt;

        private void Start()
        {
            // Build must come first: Bind calls Unbind, which calls Hide, and OnDied writes into
            // the texts created here.
            Build();
            PlayerNetwork.LocalSpawned += Bind;
            PlayerNetwork.LocalDespawned += Unbind;
            // A local player that spawned before this Start ran raised LocalSpawned too early to
            // be heard, so it is bound directly.
            if (PlayerNetwork.Local != null) Bind(PlayerNetwork.Local);
        }

        private void OnDestroy()
        {
            PlayerNetwork.LocalSpawned -= Bind;
            PlayerNetwork.LocalDespawned -= Unbind;
            Unbind(null);
        }

        private void Bind(PlayerNetwork local)
        {
            // Detaches from any previous Health first, so a second Bind never leaves handlers on
            // the old player and never leaves an old card showing.
            Unbind(null);
            _local = local;
            _localHealth = local.Health;
            // Without a Health there are no death events to listen to, but _local is still kept.
            if (_localHealth == null) return;
            _localHealth.Died += OnDied;
            _localHealth.Revived += OnRevived;
        }

        private void Unbind(PlayerNetwork local)
        {
            if (_localHealth != null)
            {
                _localHealth.Died -= OnDied;
                _localHealth.Revived -= OnRevived;
            }
            Hide();
            _local = null;
            _localHealth = null;
        }

        private void OnDied(DamageInfo info)
        {
            // Only a kill by another player has someone to show; a fall or one's own grenade
            // stays with the death notice of the player HUD.
            if (info.Instigator == null || !info.Instigator.TryGetComponent(out PlayerNetwork killer)
                || killer == _local) return;
            _killer = killer;
            // Looks through inactive children too, since the camera may be switched off at death.
            _cam = _local != null ? _local.GetComponentInChildren<Camera>(true) : null;
            // Captured before LateUpdate starts turning the camera, so Hide can undo the turn
            // exactly.
            if (_cam != null) _camRest = _cam.transform.localRotation;
            _shownAt = Time.time;

            int team = killer.Team.Value;
            _name.text = killer.DisplayName.ToUpperInvariant();
            _name.color = Teams.Color(team);
            // Distance at the moment of death, shown rounded to whole metres; 0 when there is no
            // local player.
            float distance = _local != null ? Vector3.Distance(_local.transform.position, killer.transform.position) : 0f;
            string source = string.IsNullOrEmpty(info.Source) ? "Unbekannt" : info.Source;
            string head = info.Zone == HitZone.Head ? "  ·  <color=#FFD84A>KOPFSCHUSS</color>" : "";
            _detail.text = $"LEVEL {killer.Level.Value}  ·  {source.ToUpperInvariant()}  ·  {distance:0} m{head}";
            _icon.sprite = Icons.ForSource(info.Source);
            // Sources without a sprite leave the icon switched off instead of drawing an empty
            // image.
            _icon.enabled = _icon.sprite != null;
            // Starts from transparent so the LateUpdate fade begins at zero.
            _group.alpha = 0f;
            _root.SetActive(true);
        }

        private void OnRevived() => Hide();

        private void Hide()
        {
            // The camera goes back to where the look controller left it.
            if (_cam != null) _cam.transform.localRotation = _camRest;
            _killer = null;
            _cam = null;
            if (_root) _root.SetActive(false);
        }

        private void LateUpdate()
        {
            // Nothing to update while the card is hidden.
            if (_root == null || !_root.activeSelf) return;
            float dt = Time.deltaTime;
            // The card fades in over a third of a second.
            _group.alpha = Mathf.Clamp01((Time.time - _shownAt) / 0.35f);
            // A killer who left the session has nothing more to follow.
            if (_killer == null)
            {
                _health.text = "HAT DAS SPIEL VERLASSEN";
                return;
            }

            // A killer who has despawned, has no Health or is dead shows as knocked out; Current
            // is only read when he is alive.
            bool killerAlive = _killer.IsSpawned && _killer.Health != null && !_killer.Health.IsDead;
            // Rounded up, so 0.4 health left reads 1 rather than 0.
            _health.text = killerAlive
                ? $"RESTLEBEN  <color=#FFFFFF>{Mathf.CeilToInt(_killer.Health.Current)}</color>"
                : "<color=#FF5245>AUSGESCHALTET</color>";

            // The camera turns to the killer's chest and follows him while he moves.
            if (_cam != null)
            {
                Transform t = _cam.transform;
                // Aims 1.3 units above the killer's position.
                Vector3 to = _killer.transform.position + Vector3.up * 1.3f - t.position;
                // Skips when the target is within 0.1 units (squared 0.01), where LookRotation
                // would get a near-zero vector.
                if (to.sqrMagnitude > 0.01f)
                    t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(to), NfMath.Damp(5f, dt));
            }
        }

        private void Build()
        {
            var canvas = UiFactory.Canvas("KillCam", transform, 11);
            _root = canvas.gameObject;
            var bottom = new Vector2(0.5f, 0f);
            var card = UiFactory.Image("Card", canvas.transform, bottom, bottom, new Vector2(0f, 110f), new Vector2(560f, 116f),
                new Color(0.04f, 0.06f, 0.1f, 0.8f));
            // The CanvasGroup on the card carries the fade; blocksRaycasts is off so the card
            // never catches clicks.
            _group = card.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            var topLeft = new Vector2(0f, 1f);
            UiFactory.Image("Edge", card.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero,
                new Vector2(5f, 116f), UiFactory.Accent);

            var title = UiFactory.Text("Title", card.transform, topLeft, topLeft, new Vector2(22f, -10f), new Vector2(300f, 18f),
                14, TextAnchor.UpperLeft, FontStyle.Bold);
            title.text = "GETÖTET VON";
            title.color = UiFactory.Muted;
            _name = UiFactory.Text("Killer", card.transform, topLeft, topLeft, new Vector2(22f, -30f), new Vector2(380f, 36f),
                30, TextAnchor.UpperLeft, FontStyle.Bold);
            _detail = UiFactory.Text("Detail", card.transform, topLeft, topLeft, new Vector2(22f, -70f), new Vector2(400f, 18f),
                14, TextAnchor.UpperLeft, FontStyle.Bold);
            _detail.color = new Color(0.78f, 0.81f, 0.85f);
            _health = UiFactory.Text("KillerHealth", card.transform, topLeft, topLeft, new Vector2(22f, -92f), new Vector2(300f, 18f),
                13, TextAnchor.UpperLeft, FontStyle.Bold);
            _health.color = UiFactory.Muted;

            var right = new Vector2(1f, 0.5f);
            _icon = UiFactory.Image("WeaponIcon", card.transform, right, right, new Vector2(-18f, 0f), new Vector2(120f, 48f),
                new Color(1f, 1f, 1f, 0.85f));
            _icon.preserveAspect = true;
            // Stays hidden until the first kill by another player.
            _root.SetActive(false);
        }
    }
}
