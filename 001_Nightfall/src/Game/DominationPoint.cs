/*
 * Drives one capture flag in Domination matches. Each frame it reads the flag's shared
 * CaptureState by index from TeamDeathmatch.Instance, tints the flag mesh and refreshes a floating
 * marker that is built the first time it is needed. In any other mode, or while the game object is
 * not spawned, the flag visuals and the marker are hidden and nothing else runs. Marker colours
 * depend on the local player's team, so each client sees the same state coloured from its own
 * side.
 */
using Nightfall.Content;
using Nightfall.Networking;
using Nightfall.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.Game
{
    /// Geteilte Funkmarkierung einer Eroberungsfahne.
    public class DominationPoint : MonoBehaviour
    {
        public int index;
        public Renderer flag;
        public GameObject visuals;
        public float radius = 4f;

        MaterialPropertyBlock _block;
        World2D _marker;
        Image _disc, _ring, _progress;
        Text _letter, _distance;

        /// <summary>
        /// Letter shown on the marker: index 0 gives "A" and index 2 gives "C".
        /// </summary>
        public string Label => ((char)('A' + index)).ToString();
        /// <summary>
        /// The capture zone is a vertical band 2.5 units above and below the flag combined with a
        /// horizontal circle of the given radius. With radius 4, an offset of (3, 0, 3) gives 18,
        /// which is more than 16, so that point lies outside.
        /// </summary>
        public bool Contains(Vector3 position)
        {
            var delta = position - transform.position;
            return Mathf.Abs(delta.y) < 2.5f && delta.x * delta.x + delta.z * delta.z <= radius * radius;
        }

        void Update()
        {
            var game = TeamDeathmatch.Instance;
            bool domination = game != null && game.IsSpawned && game.Mode.Value == GameMode.Domination;
            if (visuals != null) visuals.SetActive(domination);
            if (_marker != null) _marker.gameObject.SetActive(domination);

            // An index beyond the end of the replicated list leaves the flag and the marker
            // untouched for this frame.
            if (!domination || index >= game.CapturePoints.Count) return;
            var state = game.CapturePoints[index];
            if (flag != null)
            {
                // A property block recolours this renderer without creating a material instance,
                // and it is created once and reused.
                if (_block == null) _block = new MaterialPropertyBlock();
                _block.SetColor("_BaseColor", state.Contested ? Color.yellow : Teams.Color(state.Owner));
                flag.SetPropertyBlock(_block);
            }
            UpdateMarker(state);
        }

        void BuildMarker()
        {
            _marker = World2D.Create(transform, new Vector3(0f, 3.2f, 0f),
                new Vector2(128f, 160f), 100f, World2DMode.FaceCamera, throughWalls: true);
            _marker.constantScreenHeight = 70f;
            var c = _marker.Content;
            _disc = UiFactory.Image("Disc", c, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(0f, 16f), new Vector2(96f, 96f), new Color(.03f, .05f, .09f, .7f));
            _disc.sprite = NfSprites.Circle(128);
            _ring = UiFactory.Image("Ring", c, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(0f, 16f), new Vector2(104f, 104f), Color.white);
            _ring.sprite = NfSprites.Ring(128, .12f);
            // Eigener Fortschrittsbogen über dem Ring.
            _progress = UiFactory.Image("Progress", c, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(0f, 16f), new Vector2(104f, 104f), Color.white);
            _progress.sprite = NfSprites.Ring(128, .12f);
            _progress.type = Image.Type.Filled;
            _progress.fillMethod = Image.FillMethod.Radial360;
            _progress.fillOrigin = (int)Image.Origin360.Top;
            _progress.fillClockwise = true;
            _letter = UiFactory.Text("Letter", c, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(0f, 16f), new Vector2(96f, 96f), 58, TextAnchor.MiddleCenter, FontStyle.Bold, true);
            _letter.text = Label;
            _distance = UiFactory.Text("Distance", c, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(0f, -56f), new Vector2(128f, 30f), 22, TextAnchor.MiddleCenter, FontStyle.Bold, true);
        }

        void UpdateMarker(CaptureState state)
        {
            // The marker is built lazily, so it only exists once the flag has been updated in
            // Domination mode. Until then, the SetActive call in Update is skipped.
            if (_marker == null) BuildMarker();
            var local = PlayerNetwork.Local;
            int myTeam = local != null ? local.Team.Value : Teams.None;
            Color Rel(int team) => team == Teams.None ? new Color(.9f, .92f, .96f)
                : team == myTeam ? new Color(.30f, .65f, 1f) : new Color(1f, .28f, .24f);

            var sideColor = Rel(state.Owner);
            // While the flag is contested, pulse swings between 0.2 and 1.0 at 10 radians per
            // second, which is roughly 1.6 cycles a second. Otherwise it stays at 1.
            float pulse = state.Contested ? .6f + .4f * Mathf.Sin(Time.time * 10f) : 1f;
            // The owner ring drops to 0.35 alpha whenever any progress is running and is almost
            // opaque otherwise.
            _ring.color = sideColor.WithAlpha(state.Progress > 0f ? 0.35f : 0.95f);
            _letter.color = state.Contested ? new Color(1f, .85f, .3f, pulse) : sideColor;
            // The arc shows the attacking team relative to the viewer, or amber while the flag is
            // contested, and it blinks with pulse.
            _progress.color = (state.Contested ? new Color(1f, .85f, .3f) : Rel(state.Attacker)).WithAlpha(pulse);
            _progress.fillAmount = Mathf.Clamp01(state.Progress);
            _progress.enabled = state.Progress > 0f;
            bool inside = local != null && Contains(local.transform.position);
            // Inside the zone the distance readout is blanked. Outside, it shows the marker
            // distance rounded to whole metres.
            _distance.text = inside ? "" : $"{Mathf.RoundToInt(_marker.Distance)} m";
        }
    }
}
