// The start: does what BepInEx and the game would. It builds the stand-in scene, adds the plugin
// to a GameObject as BepInEx's loader does, then runs the commands read from standard input.
using System.Globalization;
using HarmonyLib;
using ScopedBlowguns;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

/// <summary>
/// Commands only set input or game state; nothing advances until frames runs that many frames and
/// reports the result.
/// </summary>
public sealed class Host
{
    private readonly Plugin _plugin;
    /// <summary>
    /// Totals over the last frames command; only frames resets them, so disable, enable and destroy
    /// report the previous run's totals.
    /// </summary>
    private Vector2 _look;
    private float _wheel;

    public Host()
    {
        Scene.Build();
        // Scene.Build runs first so the scene exists when AddComponent sends the plugin Awake and
        // OnEnable.
        _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public static void Main()
    {
        var host = new Host();
        for (string? line; (line = Console.ReadLine()) != null;)
            if (host.Execute(line) is { } output)
                Console.WriteLine(output);
    }

    /// <summary>Runs one command and returns the line to print, if any.</summary>
    public string? Execute(string command)
    {
        // Extra spaces are dropped and the rest rejoined, e.g. "hold  Rescue   Claw" holds "Rescue
        // Claw".
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var argument = string.Join(' ', words.Skip(1));
        var data = Character.localCharacter!.data;
        switch (words.FirstOrDefault())
        {
            case null:
                return null;
            // A failed guard falls through to default, so "hold" alone reports an unknown command.
            case "hold" when argument != "":
                Scene.Hold(argument);
                return null;
            case "right" when argument is "down" or "up":
                // The pressed or released edge is computed when the next frame advances the
                // button.
                Mouse.current.rightButton.down = argument == "down";
                return null;
            case "left" when argument is "down" or "up":
                Mouse.current.leftButton.down = argument == "down";
                return null;
            case "scroll" when float.TryParse(argument, CultureInfo.InvariantCulture, out var steps):
                Mouse.current.scroll = steps;
                return null;
            // Needs exactly two numbers; a mouse delta is cleared after one frame, while the stick
            // stays until set again.
            case "look" or "stick" when words.Length == 3 && float.TryParse(words[1], CultureInfo.InvariantCulture, out var x) &&
                                        float.TryParse(words[2], CultureInfo.InvariantCulture, out var y):
                if (words[0] == "look")
                    Mouse.current.delta = new Vector2(x, y);
                else
                    Gamepad.current.rightStick = new Vector2(x, y);
                return null;
            case "pause" when argument is "on" or "off":
                GUIManager.InPauseMenu = argument == "on";
                return null;
            case "passout" when argument is "on" or "off":
                data.fullyPassedOut = argument == "on";
                data.fullyConscious = !data.fullyPassedOut;
                return null;
            // Negative or non-integer counts fall to default; zero runs no frame and reports zero
            // look and wheel.
            case "frames" when int.TryParse(argument, out var count) && count >= 0:
                _look = Vector2.zero;
                _wheel = 0f;
                for (var i = 0; i < count; i++)
                {
                    Behaviour.RunFrame(1f / 60f);
                    _look += Character.localCharacter.input.lookInput;
                    _wheel += Character.localCharacter.input.scrollInput;
                }
                return Status();
            case "disable" or "enable":
                _plugin.enabled = words[0] == "enable";
                return Status();
            case "destroy":
                Object.Destroy(_plugin);
                // Counts methods still patched under Plugin.Id; a count above zero means such
                // patches outlived the destroyed component.
                var patches = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.Id) == true);
                return Status() + $" patches={patches}";
            default:
                return $"unknown command or bad number: {command}";
        }
    }

    /// <summary>
    /// What the game shows: the overlay is the one drawn in the last frame, look and wheel are
    /// what the game got over the last frames command.
    /// </summary>
    private string Status()
    {
        var item = Character.localCharacter!.data.currentItem;
        // GUI.drawn is cleared before each OnGUI pass, so this is the latest frame's last texture
        // and its alpha, or none.
        var overlay = GUI.drawn.Select(draw => $"{draw.texture.name}:{draw.color.a:0.00}").LastOrDefault("none");
        // Hold gives every item it creates a MeshRenderer, which the ! relies on.
        var itemShown = item == null ? "none" : Shown(item.GetComponent<MeshRenderer>()!);
        // The rect is centred on its pivot, so as Scene.Build places it, 960,540 plus 10,-6 gives
        // ring=970.0,534.0.
        var ring = Scene.progress.empty.rectTransform;
        var center = ring.TransformPoint(ring.rect.center);
        return string.Create(CultureInfo.InvariantCulture,
            $"fov={Scene.camera.fieldOfView:0.0} overlay={overlay} look={_look.x:0.0},{_look.y:0.0} wheel={_wheel:0} " +
            $"item={itemShown} body={Shown(Scene.body)} reticle={GUIManager.instance!.reticleDefaultImage.color.a:0.00} " +
            $"ring={center.x:0.0},{center.y:0.0},{(Scene.progress.empty.enabled ? "shown" : "hidden")} casting={(item != null && item.isUsingPrimary ? "yes" : "no")}");
    }

    private static string Shown(Renderer renderer) => renderer.forceRenderingOff ? "hidden" : "shown";
}
