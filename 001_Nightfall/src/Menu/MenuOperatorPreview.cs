/*
 * Pushes the current operator selection onto the menu figure. Hook subscribes to scene loads and
 * to selection changes, and each of them triggers ShowSelected.
 */
using Nightfall.Operators;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Nightfall.Menu
{
    /// Übergibt Auswahländerungen der persistenten Showcase-Figur, ohne deren
    /// Laufzeitstate neu aufzubauen.
    public static class MenuOperatorPreview
    {
        static OperatorAppearance _figure;
        /// <summary>
        /// The lookup is cached. Unity's null check also treats a destroyed figure as missing, and
        /// each scene load clears the cache.
        /// </summary>
        static OperatorAppearance Figure => _figure != null
            ? _figure
            : _figure = Object.FindFirstObjectByType<MenuOperatorIdle>()?
                .GetComponentInChildren<OperatorAppearance>(true);

        public static void Show(OperatorDefinition def)
        {
            var figure = Figure;
            // Applying the same definition again is skipped.
            if (figure == null || def == null || figure.Definition == def) return;
            figure.Apply(def);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            // Removing the handler before adding it keeps a single subscription even if Hook runs
            // more than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            OperatorSelection.Changed -= ShowSelected;
            OperatorSelection.Changed += ShowSelected;
            ShowSelected();
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _figure = null;
            ShowSelected();
        }

        static void ShowSelected() => Show(OperatorSelection.Resolve(0));
    }
}
