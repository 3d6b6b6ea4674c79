using Nightfall.Menu;
using Nightfall.Networking;
using Nightfall.Operators;
using Nightfall.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace Nightfall.Start.Scenes
{
    /// <summary>
    /// The first scene: network bootstrap, lobby state, camera and event system, the menu
    /// background with the operator figure, and the main menu.
    /// </summary>
    public static class MainMenuScene
    {
        [Scene(SceneNames.MainMenu)]
        public static void Build()
        {
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener));
            camera.transform.SetPositionAndRotation(new Vector3(0f, 1.35f, 3.2f), Quaternion.Euler(4f, 180f, 0f));

            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));

            Serialized.Set(new GameObject("NetworkBootstrap").AddComponent<NetworkBootstrap>(),
                "networkManagerPrefab", NetworkManagerPrefab.Get());

            // In-scene network object: spawned when the host starts.
            var lobby = new GameObject("LobbyState", typeof(NetworkObject));
            Serialized.Set(lobby.AddComponent<LobbyState>(), "maps", MenuContent.Maps);

            var background = new GameObject("MenuBackground");
            Serialized.Set(background.AddComponent<MenuBackground>(), "season", MenuContent.Season);
            BuildFigure(background.transform);

            new GameObject("MainMenu").AddComponent<MainMenuController>()
                .Configure(MenuContent.Season, MenuContent.Maps);
        }

        /// <summary>The showcase figure right of the menu panels, turned a little towards them.</summary>
        static void BuildFigure(Transform parent)
        {
            var root = new GameObject("MenuOperator");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = new Vector3(-0.6f, 0f, 0f);
            root.transform.localRotation = Quaternion.Euler(0f, 15f, 0f);

            OperatorRig rig = OperatorFigure.Build(root.transform, OperatorCatalog.Load()?.Get(0, 0));
            OperatorAnimator animator = rig.gameObject.AddComponent<OperatorAnimator>();
            Serialized.Set(root.AddComponent<MenuOperatorIdle>(), "poseDriver", animator);
        }
    }
}
