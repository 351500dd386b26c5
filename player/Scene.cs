// The start program's scene: the objects the game's Unity scene would hold, built in code.
using System.Reflection;
using Assets.Scripts.Scenes.ArCon;
using Prefabs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// Builds the camera, the cell prefab and the dispatcher tree in code; the dispatcher script is
    /// added only after every child and sibling script exists.
    /// </summary>
    public static class Scene
    {
        /// <summary>Registers the cell prefab and builds the scene; the dispatcher wakes up last.</summary>
        public static DispatcherScript Build()
        {
            var cameraGo = new GameObject("Main Camera");
            cameraGo.transform.position = new Vector3(0, 0, -10);
            // Set directly so Camera.main is available when Program projects cell positions for
            // clicks.
            Camera.main = cameraGo.AddComponent<Camera>();

            // The cell prefab has two background sprites, a text child and HexaScript, and is
            // registered under "Prefabs/Square" so resource lookups by that path find it.
            GameObject square = GameObject.CreatePrefab("Square");
            foreach (string part in new[] { "Background1", "Background2" })
                Child(square, part).AddComponent<SpriteRenderer>();
            Child(square, "Text").AddComponent<TextMeshPro>();
            square.AddComponent<HexaScript>();
            Resources.Prefabs["Prefabs/Square"] = square;

            var root = new GameObject("Dispatcher");

            GameObject upper = Child(root, "UpperMenuController", typeof(RectTransform));
            GameObject canvas = Child(upper, "Canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            GameObject panel = Child(canvas, "UpperPanel", typeof(RectTransform));
            var panelRt = panel.GetComponent<RectTransform>();
            // Anchors place the panel across the full width and the top 8 percent of the screen.
            panelRt.anchorMin = new Vector2(0f, 0.92f);
            panelRt.anchorMax = new Vector2(1f, 1f);
            foreach (string name in new[] { "SettingsButton", "LoginProfileButton", "MenuButton" })
                Child(panel, name, typeof(RectTransform)).AddComponent<Image>();
            Child(panel, "LevelInfo", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            var upperScript = upper.AddComponent<UpperMenuControllerScript>();
            // Reflection reaches fields that may not be public; the sprite names then appear as
            // "icon online" or "icon offline" in screen text.
            SetField(upperScript, "onlineStatusOnlineSprite", new Sprite { name = "online" });
            SetField(upperScript, "onlineStatusOfflineSprite", new Sprite { name = "offline" });
            // Only MenuButton gets a Button and a click listener; the other two panel objects
            // carry just an Image.
            panel.transform.Find("MenuButton").gameObject.AddComponent<Button>().onClick.AddListener(upperScript.MenuButtonClick);

            GameObject game = Child(root, "GameController");
            foreach (string name in new[] { "PlayField", "ChoiceField" })
            {
                GameObject field = Child(game, name);
                GameObject background = Child(field, "Background");
                background.AddComponent<SpriteRenderer>();
                // Each field gets a Background sprite child assigned to BackgroundGO.
                field.AddComponent<FieldScript>().BackgroundGO = background;
            }
            Child(game, "FocusLens").AddComponent<SpriteRenderer>();
            Child(game, "EndOfGamePositivEffect").AddComponent<SpriteRenderer>();
            game.AddComponent<GameControllerScript>();

            // These controllers start inactive, so Describe leaves them out until something
            // activates them.
            Inactive(root, "MenuController").AddComponent<MenuControllerScript>();
            Inactive(root, "SettingsController").AddComponent<SettingsControllerScript>();
            Inactive(root, "LoginProfileController").AddComponent<LoginProfileControllerScript>();
            // Added last, after everything it may look up already exists.
            return root.AddComponent<DispatcherScript>();
        }

        private static GameObject Child(GameObject parent, string name, params System.Type[] types)
        {
            var go = new GameObject(name, types);
            // False keeps the new object's local position and scale instead of adjusting them to
            // hold its world placement.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static GameObject Inactive(GameObject parent, string name)
        {
            GameObject go = Child(parent, name);
            go.SetActive(false);
            return go;
        }

        /// <summary>A field the scene file sets on a script.</summary>
        private static void SetField(object target, string name, object value)
        {
            // A name with no matching field makes GetField return null, and SetValue then throws.
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }
    }
}
