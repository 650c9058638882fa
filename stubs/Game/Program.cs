// Stand-in for the battle game itself: sets up the game, loads the plug-ins as BepInEx does, and runs the user's typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    public static bool Running { get; private set; }

    public static int Main(string[] args)
    {
        string config = null, plugins = null, script = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
            else if (args[i] == "--plugins" && i + 1 < args.Length) plugins = args[++i];
            else script = args[i];
        }
        Start(config, plugins);
        TextReader input = script != null ? new StreamReader(script) : Console.In;
        string line;
        while (Running && (line = input.ReadLine()) != null) Run(line);
        Quit();
        return 0;
    }

    /// <summary>Sets up the game in the MainMenu scene and loads the plug-ins (by default the plug-in's build output).</summary>
    public static void Start(string configFolder, string pluginFolder)
    {
        Engine.Reset();
        Paths.ConfigPath = configFolder;
        GameContent.Create();
        SceneManager.sceneBuilder = GameContent.BuildScene;
        SceneManager.LoadScene("MainMenu");
        Chainloader.LoadPlugins(pluginFolder ?? DefaultPluginFolder());
        Running = true;
        Engine.Frame();
    }

    /// <summary>src/bin/CONFIGURATION/net10.0 of the checkout this program was built in.</summary>
    public static string DefaultPluginFolder()
    {
        string baseDir = AppContext.BaseDirectory;
        string configuration = baseDir.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
        for (DirectoryInfo dir = new DirectoryInfo(baseDir); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "WeaponEditor.sln")))
                return Path.Combine(dir.FullName, "src", "bin", configuration, "net10.0");
        return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }

    /// <summary>At the end of input: OnApplicationQuit, then every object is destroyed (OnDestroy).</summary>
    public static void Quit()
    {
        if (!Running) return;
        Running = false;
        Engine.Quit();
    }

    private static void Frames(int count) { for (int i = 0; i < count; i++) Engine.Frame(); }
    private static void Settle() { Frames(3); }

    /// <summary>Runs one command line as the user types it.</summary>
    public static void Run(string line)
    {
        line = (line ?? string.Empty).Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        string[] words = line.Split(new[] { ' ' }, 2);
        string verb = words[0], rest = words.Length > 1 ? words[1].Trim() : string.Empty;
        string[] parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        switch (verb)
        {
            case "key":
                KeyCode key;
                if (!Enum.TryParse(rest, true, out key)) { Console.WriteLine("no key " + rest); return; }
                Input.PressKey(key);
                Settle();
                break;
            case "click": Click(rest); break;
            case "type": TypeInto(parts.Length > 0 ? parts[0] : string.Empty, rest.Length > 0 && parts.Length > 1 ? rest.Substring(parts[0].Length).Trim() : string.Empty); break;
            case "slide": Slide(parts[0], float.Parse(parts[1], CultureInfo.InvariantCulture)); break;
            case "drag": Drag(parts[0], float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), parts.Length > 3 && parts[3] == "right"); break;
            case "wait": Frames(Mathf.Max(1, (int)Math.Ceiling(float.Parse(rest, CultureInfo.InvariantCulture) / Engine.FrameSeconds))); break;
            case "frames": Frames(int.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "screen": Console.Write(Screen()); break;
            case "scene": SceneManager.LoadScene(rest); Settle(); break;
            case "battle": Console.Write(Battle.Fight(rest)); break;
            case "quit": Quit(); break;
            default: Console.WriteLine("unknown command: " + verb); break;
        }
    }

    private static T FindActive<T>(string name) where T : Component
    {
        T found = null;
        foreach (T c in Resources.FindObjectsOfTypeAll<T>())
            if (c.name == name && c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()) found = c;
        return found;
    }

    private static void Click(string name)
    {
        Button found = null;
        foreach (Button b in HierarchyOrder<Button>())
            if (b.name == name && b.interactable && b.enabled) found = b;
        if (found == null) { Console.WriteLine("no button " + name); return; }
        found.onClick.Invoke();
        Settle();
    }

    private static void TypeInto(string name, string text)
    {
        InputField field = FindActive<InputField>(name);
        if (field == null) { Console.WriteLine("no input field " + name); return; }
        field.text = text;
        field.onEndEdit.Invoke(field.text);
        Settle();
    }

    private static void Slide(string name, float value)
    {
        Slider slider = FindActive<Slider>(name);
        if (slider == null) { Console.WriteLine("no slider " + name); return; }
        slider.value = value;
        Settle();
    }

    /// <summary>Presses the mouse over NAME, moves it by dx,dy over a few frames and releases it.</summary>
    private static void Drag(string name, float dx, float dy, bool right)
    {
        Vector2? start = ScreenPointOf(name);
        if (start == null) { Console.WriteLine("no object " + name + " on screen"); return; }
        int button = right ? 1 : 0;
        Input.mousePosition = start.Value;
        Input.SetMouseButton(button, true);
        Engine.Frame();
        const int steps = 4;
        for (int i = 1; i <= steps; i++)
        {
            Input.mousePosition = new Vector3(start.Value.x + dx * i / steps, start.Value.y + dy * i / steps, 0f);
            Engine.Frame();
        }
        Input.SetMouseButton(button, false);
        Settle();
    }

    private static Vector2? ScreenPointOf(string name)
    {
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            if (go.name != name || !go.activeInHierarchy) continue;
            RectTransform rect = go.transform as RectTransform;
            if (rect != null) return rect.ScreenRect().center;
            foreach (KeyValuePair<Camera, RawImage> view in CameraViews())
                if ((view.Key.cullingMask & (1 << go.layer)) != 0) return ViewPoint(view.Key, view.Value, go.transform.position);
        }
        return null;
    }

    private static IEnumerable<KeyValuePair<Camera, RawImage>> CameraViews()
    {
        foreach (RawImage image in HierarchyOrder<RawImage>())
            foreach (Camera camera in Resources.FindObjectsOfTypeAll<Camera>())
                if (camera.isActiveAndEnabled && image.texture != null && camera.targetTexture == image.texture)
                    yield return new KeyValuePair<Camera, RawImage>(camera, image);
    }

    private static Vector2 ViewPoint(Camera camera, RawImage image, Vector3 world)
    {
        Vector3 viewport = camera.WorldToViewportPoint(world);
        Rect r = image.rectTransform.ScreenRect();
        return new Vector2(r.xMin + viewport.x * r.width, r.yMin + viewport.y * r.height);
    }

    /// <summary>Active components of T under the active canvases, in hierarchy order.</summary>
    private static List<T> HierarchyOrder<T>() where T : Component
    {
        List<T> list = new List<T>();
        foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>())
            if (canvas.isActiveAndEnabled && canvas.transform.parent == null)
                list.AddRange(canvas.GetComponentsInChildren<T>(false));
        return list;
    }

    /// <summary>What the screen shows: texts, input fields and what each camera view draws.</summary>
    public static string Screen()
    {
        StringBuilder sb = new StringBuilder("-- screen --\n");
        foreach (Canvas canvas in Resources.FindObjectsOfTypeAll<Canvas>())
            if (canvas.isActiveAndEnabled && canvas.transform.parent == null) Describe(canvas.transform, sb);
        sb.Append("-- end --\n");
        return sb.ToString();
    }

    private static void Describe(Transform t, StringBuilder sb)
    {
        if (!t.gameObject.activeInHierarchy) return;
        InputField field = t.GetComponent<InputField>();
        if (field != null) { sb.Append(t.name).Append(" = ").Append(field.text).Append('\n'); return; }
        Text text = t.GetComponent<Text>();
        if (text != null && text.enabled)
        {
            string owner = t.parent != null && t.parent.GetComponent<Button>() != null ? t.parent.name : t.name;
            sb.Append(owner).Append(": ").Append(text.text.Replace("\n", " | ")).Append('\n');
        }
        RawImage image = t.GetComponent<RawImage>();
        if (image != null)
        {
            foreach (KeyValuePair<Camera, RawImage> view in CameraViews())
            {
                if (view.Value != image) continue;
                foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>())
                {
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy || (view.Key.cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
                    Vector2 p = ViewPoint(view.Key, image, renderer.bounds.center);
                    sb.Append("view ").Append(image.name).Append(": ").Append(renderer.name).Append(" @ ").Append(Mathf.RoundToInt(p.x)).Append(',').Append(Mathf.RoundToInt(p.y)).Append('\n');
                }
            }
        }
        foreach (Transform child in t) Describe(child, sb);
    }
}
