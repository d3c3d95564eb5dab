/*
 * Drives the plugin through a scripted host: each test sends text commands (hold an item, press or
 * release mouse buttons, advance frames, scroll, look) and checks the status line that the last
 * command returns, along with messages caught from console output. Each test instance gets its own
 * temporary config folder and creates the host lazily on its first Run, so tests that write
 * settings do so before that first Run. Dispose destroys any host and puts console output back.
 * Parallel runs are turned off because Paths.ConfigPath and Console.Out are process-wide static
 * state.
 */
using BepInEx;
using ScopedBlowguns;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One test a job of shared/JOBS.md, then the rules they rest on, all through the example's host.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Expected status once the default zoom level and the first preset are fully blended in;
    /// Unscoped is the plain view with no overlay.
    /// </summary>
    private const string Scoped = "fov=40.0 overlay=scope-1:1.00";
    private const string Unscoped = "fov=70.0 overlay=none";
    private readonly TextWriter _console = Console.Out;
    /// <summary>
    /// Collects all console output for the whole test, so log checks search every message rather
    /// than only the last status line.
    /// </summary>
    private readonly StringWriter _log = new();
    private Host? _host;

    public JobTests()
    {
        // A fresh, empty folder, so a test runs on default settings unless Config writes a file
        // into it.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        // Only sent when a host was created, so a test that never called Run does not build one
        // just to tear it down.
        _host?.Execute("destroy");
        Console.SetOut(_console);
    }

    /// <summary>
    /// Builds the host on the first call, runs the commands in order and returns only the last
    /// command's status line.
    /// </summary>
    private string Run(params string[] commands)
    {
        _host ??= new Host();
        string? line = null;
        foreach (var command in commands)
            line = _host.Execute(command);
        return line!;
    }

    /// <summary>
    /// Replaces the whole settings file, named after Plugin.Id, with a [Settings] section holding
    /// the given lines.
    /// </summary>
    private static void Config(string lines) =>
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), "[Settings]\n# chosen by the test\n" + lines);

    [Fact]
    public void Load()
    {
        // A single frame is enough for all three load messages to appear.
        Run("frames 1");
        Assert.Contains("[Message: ScopedBlowguns] Plugin ScopedBlowguns 1.3.0 is loaded!", _log.ToString());
        Assert.Contains("Selected blowgun preset: 1 - scope-1", _log.ToString());
        Assert.Contains("Loaded 10/10 scope textures.", _log.ToString());
    }

    [Theory]
    [InlineData(2, "Loaded 8/10", "fov=40.0 overlay=scope-3:1.00")]
    [InlineData(10, "Loaded 0/10", Unscoped)]
    public void MissingOrBrokenTexturesAreSkipped(int moved, string loaded, string view)
    {
        // The textures beside the plugin's DLL are moved aside; scope-1 is then written broken.
        var folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
        var aside = Directory.CreateTempSubdirectory().FullName;
        // Names follow the order of ScopePreset.All. With moved = 2, scope-1 and scope-2 are taken
        // away and scope-1 comes back broken, so 8 of 10 load and the blowgun view falls to
        // scope-3. With moved = 10, nothing loads and the view stays unscoped.
        var names = ScopePreset.All.Select(preset => preset.DisplayName + ".png").ToArray();
        foreach (var name in names.Take(moved))
            File.Move(Path.Combine(folder, name), Path.Combine(aside, name));
        File.WriteAllText(Path.Combine(folder, names[0]), "not a png");
        try
        {
            Assert.Contains(view, Run("hold Blowgun", "right down", "frames 60"));
            Assert.Contains("[Warning: ScopedBlowguns] Could not load scope texture", _log.ToString());
            Assert.Contains(loaded, _log.ToString());
        }
        finally
        {
            // Deletes the broken file and moves the originals back, so later tests find all ten
            // textures.
            File.Delete(Path.Combine(folder, names[0]));
            foreach (var file in Directory.GetFiles(aside))
                File.Move(file, Path.Combine(folder, Path.GetFileName(file)));
        }
    }

    [Fact]
    public void SettingsChooseTheOverlayAndSortedZoomLevels()
    {
        // Out of the list falls back to the default 1; out of the range is clamped to 60.
        Config("Blowguns Preset = 3\nRescue Claws Preset = 9\nZoomLevel One FOV = 20\nZoomLevel Two FOV = 100\nZoomLevel Three FOV = 30\n");
        // The zoom levels 20, 100 and 30 become 20, 60 and 30 after clamping. They are then
        // ordered widest first, so the view opens at 60 and one scroll step goes to 30.
        Assert.Contains("fov=60.0 overlay=scope-3:1.00", Run("hold Blowgun", "right down", "frames 60"));
        Assert.Contains("Selected blowgun preset: 3 - scope-3", _log.ToString());
        Assert.Contains("fov=30.0 ", Run("scroll 1", "frames 30"));
        // The zoom level carries over when the held item changes to the rescue claw, and the
        // out-of-list claw preset 9 shows preset 1.
        Assert.Contains("fov=30.0 overlay=scope-rescueclaw-1:1.00", Run("hold Rescue Claw", "frames 60"));
    }

    [Theory]
    [InlineData("Blowgun")]
    [InlineData("ARROW_BLOWGUN")]
    public void BlowgunScopeFadesInAndOut(string item)
    {
        // Three frames into the blend, the field of view is between 40 and 70 and the overlay is
        // only partly opaque.
        Assert.Matches(@"fov=[4-6]\d\.\d overlay=scope-1:0\.[1-9]", Run($"hold {item}", "right down", "frames 3"));
        Assert.Contains(Scoped, Run("frames 60"));
        Assert.Matches(@"overlay=scope-1:0\.[1-9]", Run("right up", "frames 3"));
        Assert.Contains(Unscoped, Run("frames 60"));
    }

    [Theory]
    [InlineData("hold Rope")]
    [InlineData("hold none")]
    [InlineData("pause on")]
    [InlineData("passout on")]
    [InlineData("window")]
    [InlineData("unfocused")]
    [InlineData("camera")]
    public void NoScopeForOtherItemsOrBlockedViews(string setup)
    {
        Run("hold Blowgun", "right down", "frames 60");
        if (setup == "window")
            GUIManager.instance!.windowBlockingInput = true;
        else if (setup == "unfocused")
            Application.isFocused = false;
        else if (setup == "camera")
            Character.localCharacter!.data.fullyPassedOut = true;
        else
            Run(setup);
        // Two frames are too few for a fade, so these cases must drop the scope view at once.
        Assert.Contains(Unscoped, Run("frames 2"));
    }

    [Fact]
    public void RescueClawScopeUsesItsOwnPreset()
    {
        Config("Rescue Claws Preset = 4\n");
        Assert.Contains("fov=40.0 overlay=scope-rescueclaw-4:1.00", Run("hold Rescue Claw", "right down", "frames 60"));
    }

    [Fact]
    public void WheelStepsThroughZoomLevelsOneStepAFrame()
    {
        Run("hold Blowgun", "right down", "frames 60");
        // One scroll of 3 moves just one level, from 40 to 25. The wheel reads 0 while scoped, so
        // the game does not get it.
        Assert.Contains("fov=25.0 overlay=scope-1:1.00 look=0.0,0.0 wheel=0 ", Run("scroll 3", "frames 30"));
        Assert.Contains("fov=15.0 ", Run("scroll 1", "frames 30"));
        // Scrolling past the narrowest level keeps it at 15.
        Assert.Contains("fov=15.0 ", Run("scroll 1", "frames 30"));
        Assert.Contains("fov=25.0 ", Run("scroll -1", "frames 30"));
        // A second sample in the same frame takes no second step.
        Mouse.current.scroll = -1f;
        // Two samples in one frame move only one level, from 25 back to 40.
        Character.localCharacter!.input.Sample(true);
        Character.localCharacter.input.Sample(true);
        Assert.Contains(Scoped, Run("frames 30"));
        // Once the scope has faded out, the wheel reaches the game again.
        Assert.Contains("wheel=1 ", Run("right up", "frames 60", "scroll 1", "frames 1"));
    }

    [Fact]
    public void MouseLookSlowsWithTheZoomOnly()
    {
        Run("hold Blowgun", "right down", "frames 60", "scroll 1", "frames 30");
        // At fov 25, mouse look is scaled from 100 to 31.7. Stick input is not scaled, and neither
        // is unzoomed mouse look.
        Assert.Contains("look=31.7,0.0 ", Run("look 100 0", "frames 1"));
        Assert.Contains("look=100.0,0.0 ", Run("stick 100 0", "frames 1"));
        Assert.Contains("look=100.0,0.0 ", Run("stick 0 0", "right up", "frames 60", "look 100 0", "frames 1"));
    }

    [Theory]
    [InlineData(false, "casting=yes")]
    [InlineData(true, "casting=no")]
    public void RightReleaseKeepsTheChargeOfAPlainScopeItem(bool secondInteract, string casting)
    {
        Run("hold Blowgun", "right down", "frames 60", "left down", "frames 10");
        // This flag decides whether releasing the right button cancels a charge that is in
        // progress.
        Character.localCharacter!.data.currentItem!.UIData.hasSecondInteract = secondInteract;
        Assert.Contains(casting, Run("right up", "frames 1"));
        Assert.Contains("casting=no", Run("left up", "frames 1"));
    }

    [Fact]
    public void ScopeStaysAfterTheShotUntilReleasedAndFaded()
    {
        // The scope stays up after the shot and with no item held, for as long as the right button
        // is down.
        Run("hold Blowgun", "right down", "frames 60", "left down", "frames 70", "left up", "hold none");
        Assert.Contains("overlay=scope-1:1.00", Run("frames 10"));
        // Pressing right again during the fade does not bring the scope back without a held item.
        Assert.Matches(@"overlay=scope-1:0\.[1-9]", Run("right up", "frames 5", "right down", "frames 1"));
        Assert.Contains(Unscoped, Run("frames 60"));
    }

    [Fact]
    public void HeldItemIsHiddenButNotANestedItem()
    {
        Run("hold Blowgun");
        var parts = new[] { new GameObject("Part"), new GameObject("Nested") };
        foreach (var part in parts)
            part.transform.SetParent(Character.localCharacter!.data.currentItem!.transform);
        // The Item component marks Nested as an item of its own, so its renderer is left alone.
        parts[1].AddComponent<Item>();
        var partRenderer = parts[0].AddComponent<MeshRenderer>();
        var nestedRenderer = parts[1].AddComponent<MeshRenderer>();
        partRenderer.forceRenderingOff = true;
        Assert.Contains("item=hidden", Run("right down", "frames 60"));
        Assert.False(nestedRenderer.forceRenderingOff);
        Assert.Contains("item=shown", Run("right up", "frames 60"));
        // The part's forced-off state from before scoping is restored, rather than switched on.
        Assert.True(partRenderer.forceRenderingOff);
    }

    [Fact]
    public void BodyIsHiddenWhileTheScopeViewIsUp()
    {
        Assert.Contains("body=hidden", Run("hold Blowgun", "right down", "frames 60"));
        Assert.Contains("body=shown", Run("right up", "frames 60"));
        UnityEngine.Object.Destroy(Scene.body);
        Run("right down", "frames 60");
        // With the body gone, the missing renderer is reported once and not on every frame.
        Assert.Single(_log.ToString().Split('\n'), line => line.Contains("The local character has no renderer to hide."));
    }

    [Fact]
    public void ReticleFadesWithTheBlend()
    {
        Assert.Contains("reticle=0.00", Run("hold Blowgun", "right down", "frames 60"));
        Assert.Contains("reticle=1.00", Run("right up", "frames 60"));
    }

    [Fact]
    public void ChargeRingMovesBesideTheCentreWhileAiming()
    {
        Assert.Contains("ring=806.1,386.1,hidden", Run("hold Blowgun", "right down", "frames 60"));
        Assert.Contains("ring=806.1,386.1,shown casting=yes", Run("left down", "frames 10"));
        Assert.Contains("ring=970.0,534.0,hidden", Run("left up", "frames 1", "right up", "frames 60"));
    }

    [Fact]
    public void DisableRestoresAtOnceAndDestroyUnloads()
    {
        Run("hold Blowgun", "right down", "frames 60");
        // Disable puts the field of view back within the same command, with no frames run.
        Assert.Contains("fov=70.0 overlay=scope-1:1.00 look=0.0,0.0 wheel=0 item=shown body=shown reticle=1.00 ring=970.0,534.0", Run("disable"));
        Assert.Contains(Scoped, Run("enable", "frames 60"));
        var texture = GUI.drawn.Single().texture;
        Assert.Contains("fov=70.0 overlay=scope-1:1.00 look=0.0,0.0 wheel=0 item=shown body=shown reticle=1.00 ring=970.0,534.0,hidden casting=no patches=0", Run("destroy"));
        // Unity's overloaded == shows that destroy released the scope texture.
        Assert.True(texture == null);
    }
}
