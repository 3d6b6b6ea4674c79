/*
 * Stores player options in PlayerPrefs under a shared key prefix, clamping values on write and
 * pushing volume, quality, fullscreen and vsync into the engine as they are set. Reads fall back
 * to a default, or to the current engine state for quality and fullscreen, when no key exists or
 * storage throws, because every PlayerPrefs call runs through Safe, which logs and swallows
 * exceptions. Every setter ends in SetFloat or SetInt and so raises Changed. ApplyAll re-applies
 * the stored values after the first scene loads and after ResetToDefaults.
 */
using System;
using UnityEngine;

namespace Nightfall
{
    /// Persistente Grundeinstellungen. Datenschutzfreundlich lokal – keine
    /// Gerätekennung, kein Tracking. Ein nicht verfügbarer Speicher darf das Spiel nicht blockieren.
    public static class GameSettings
    {
        public const float MinSensitivity = 0.02f;
        public const float MaxSensitivity = 0.3f;
        public const float MinAdsSensitivity = 0.3f;
        public const float MaxAdsSensitivity = 1.5f;
        public const float MinFov = 60f;
        public const float MaxFov = 100f;
        private const string Prefix = "nightfall.settings.";

        public static event Action Changed;

        public static float MouseSensitivity
        {
            get => GetFloat("mouseSensitivity", 0.08f);
            // The value is clamped before it is stored, so setting 0.5 stores 0.3.
            set => SetFloat("mouseSensitivity", Mathf.Clamp(value, MinSensitivity, MaxSensitivity));
        }

        public static float AdsSensitivity
        {
            get => GetFloat("adsSensitivity", 0.65f);
            set => SetFloat("adsSensitivity", Mathf.Clamp(value, MinAdsSensitivity, MaxAdsSensitivity));
        }

        public static float FieldOfView
        {
            get => GetFloat("fov", 75f);
            set => SetFloat("fov", Mathf.Clamp(value, MinFov, MaxFov));
        }

        public static float MasterVolume
        {
            get => GetFloat("masterVolume", 0.8f);
            set
            {
                SetFloat("masterVolume", Mathf.Clamp01(value));
                // The listener gets the getter's value, which is the clamped stored value, or the
                // old or default value if the write failed.
                AudioListener.volume = MasterVolume;
            }
        }

        /// Grafikstufe 0..(QualitySettings.names.Length-1).
        public static int QualityLevel
        {
            // Also clamped on read, so a stored index beyond the current quality list is pulled
            // into range: with four names, a stored 7 yields 3.
            get => Mathf.Clamp(GetInt("quality", QualitySettings.GetQualityLevel()),
                               0, QualitySettings.names.Length - 1);
            set
            {
                SetInt("quality", Mathf.Clamp(value, 0, QualitySettings.names.Length - 1));
                QualitySettings.SetQualityLevel(QualityLevel, true);
            }
        }

        public static bool Fullscreen
        {
            // The fallback mirrors the current window mode, so an unsaved setting reports what is
            // on screen.
            get => GetInt("fullscreen", Screen.fullScreen ? 1 : 0) == 1;
            set
            {
                SetInt("fullscreen", value ? 1 : 0);
                Screen.fullScreen = value;   // im Editor wirkungslos
            }
        }

        public static bool VSync
        {
            get => GetInt("vsync", 1) == 1;
            set { SetInt("vsync", value ? 1 : 0); QualitySettings.vSyncCount = value ? 1 : 0; }
        }

        /// Flugbahn-Anzeige ein-/ausblendbar.
        public static bool ShowTrajectory
        {
            get => GetInt("trajectory", 1) == 1;
            set => SetInt("trajectory", value ? 1 : 0);
        }

        /// Gespeicherte Einstellungen nach dem Laden der ersten Szene anwenden.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void ApplyAll()
        {
            AudioListener.volume = MasterVolume;
            QualitySettings.SetQualityLevel(QualityLevel, true);
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            if (!Application.isEditor) Screen.fullScreen = Fullscreen;
        }

        public static void ResetToDefaults()
        {
            // These keys must match the ones the properties use; a property key missing from this
            // list would survive a reset.
            foreach (var key in new[]
            {
                "mouseSensitivity", "adsSensitivity", "fov", "masterVolume",
                "quality", "fullscreen", "vsync", "trajectory"
            })
            {
                Safe(() => PlayerPrefs.DeleteKey(Prefix + key));
            }

            // With the keys deleted, every getter returns its default, so ApplyAll pushes defaults
            // into the engine; Changed is raised here directly because no setter ran.
            ApplyAll();
            Changed?.Invoke();
        }

        private static float GetFloat(string key, float fallback)
        {
            var value = fallback;
            // value starts at the fallback, so it stays there if the lambda throws.
            Safe(() => value = PlayerPrefs.GetFloat(Prefix + key, fallback));
            return value;
        }

        private static int GetInt(string key, int fallback)
        {
            var value = fallback;
            Safe(() => value = PlayerPrefs.GetInt(Prefix + key, fallback));
            return value;
        }

        private static void SetFloat(string key, float value)
        {
            Safe(() => PlayerPrefs.SetFloat(Prefix + key, value));
            // Changed is raised even when Safe swallowed a failed write.
            Changed?.Invoke();
        }

        private static void SetInt(string key, int value)
        {
            Safe(() => PlayerPrefs.SetInt(Prefix + key, value));
            Changed?.Invoke();
        }

        private static void Safe(Action action)
        {
            // Any exception only produces a warning, so options keep working in memory-less form
            // rather than stopping the game.
            try { action(); }
            catch (Exception e) { Debug.LogWarning($"[Nightfall] Einstellungen nicht verfügbar: {e.Message}"); }
        }
    }
}
