/*
 * Builds a thin stamina bar at runtime and, every frame, sizes, tints and fades it from the local
 * player's motor. Start creates its own overlay canvas with a dark frame and a white fill, and
 * Update only runs its logic once that frame's CanvasGroup exists. The player is looked up again
 * each frame, so the bar follows whichever player is currently local.
 */
using Nightfall.Networking;
using Nightfall.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Dezente Ausdauerleiste unten mittig. Sie blendet sich aus, wenn die
    /// Ausdauer voll ist oder der Spieler tot ist, und kippt bei Exhausted ins Rote.
    /// </summary>
    public class StaminaHud : MonoBehaviour
    {
        private const float Width = 240f;

        private CanvasGroup _group;
        private RectTransform _fill;
        private Image _fillImage;
        private PlayerMotor _motor;

        private void Start()
        {
            // Sorting order 8 decides how this overlay canvas stacks against other canvases made
            // by UiFactory.Canvas.
            Canvas canvas = UiFactory.Canvas("Stamina", transform, 8);
            Vector2 anchor = new Vector2(0.5f, 0f);
            Vector2 pos = new Vector2(0f, 34f);
            Image frame = UiFactory.Image("Back", canvas.transform, anchor, anchor, pos,
                new Vector2(Width, 4f), new Color(0f, 0f, 0f, 0.5f));
            // The CanvasGroup sits on the frame, so its alpha fades the frame and the fill child
            // together. Starting at 0 keeps the bar hidden until Update asks for it.
            _group = frame.gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            // With centre anchor and centre pivot, shrinking sizeDelta narrows the fill evenly
            // from both sides toward the middle. At stamina 0.5 it is 120 wide, 60 on each side of
            // centre.
            _fillImage = UiFactory.Image("Fill", frame.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(Width, 4f), Color.white);
            _fill = _fillImage.rectTransform;
        }

        private void Update()
        {
            if (_group == null)
            {
                return;
            }

            PlayerNetwork local = PlayerNetwork.Local;
            _motor = local != null ? local.GetComponent<PlayerMotor>() : null;
            // Not alive means no motor, no Health, or dead. Stamina then counts as 1, so the bar
            // is full width and its target alpha is 0.
            bool alive = _motor != null && local.Health != null && !local.Health.IsDead;
            float stamina = alive ? _motor.Stamina : 1f;
            _fill.sizeDelta = new Vector2(Width * stamina, 4f);
            _fillImage.color = _motor != null && _motor.Exhausted
                ? new Color(1f, 0.35f, 0.3f)
                : new Color(1f, 1f, 1f, 0.9f);
            // The 0.995 threshold treats nearly full stamina as full, so the bar fades out.
            float alpha = alive && stamina < 0.995f ? 1f : 0f;
            // It fades in at 6 per second (about 0.17 s to full) and out at 1.5 per second (about
            // 0.67 s).
            _group.alpha = Mathf.MoveTowards(_group.alpha, alpha, Time.deltaTime * (alpha > _group.alpha ? 6f : 1.5f));
        }
    }
}
