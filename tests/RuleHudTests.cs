/*
 * Checks GameHud, which cuts the characters' bars and labels out of the flat HUD texture, and
 * WorldBars, which draws them in the world. A Cut holds four corners, Q0 to Q3, and their bounding
 * box, Min and Max. Each bar owns a contiguous range of the shared Cuts list, given by FirstCut
 * and CutCount. Most tests load the harness world of three characters and read the rig's live
 * GameHud by reflection. The atlas tests parse the texture copies recorded in the last frame. The
 * final test builds a single bar by hand and measures the quads WorldBars prepares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using V2 = System.Numerics.Vector2;

namespace VRisingVR.Tests;

public class RuleHudTests
{
    /// <summary>
    /// The eight floats are four (x, y) corners in order. The bounds are the per-axis minimum and
    /// maximum of those corners, as Intersects and the tests expect them.
    /// </summary>
    private static GameHud.Cut Cut(float[] q)
    {
        var cut = new GameHud.Cut { Q0 = new(q[0], q[1]), Q1 = new(q[2], q[3]), Q2 = new(q[4], q[5]), Q3 = new(q[6], q[7]) };
        cut.Min = V2.Min(V2.Min(cut.Q0, cut.Q1), V2.Min(cut.Q2, cut.Q3));
        cut.Max = V2.Max(V2.Max(cut.Q0, cut.Q1), V2.Max(cut.Q2, cut.Q3));
        return cut;
    }

    /// <summary>
    /// Box spans 0 to 10 on both axes. Diamond is centred on the origin with its corners 5 out
    /// along each axis.
    /// </summary>
    private static readonly float[] Box = { 0, 0, 0, 10, 10, 10, 10, 0 };
    private static readonly float[] Diamond = { 0, -5, -5, 0, 0, 5, 5, 0 };   // a square turned 45 degrees

    /// <summary>
    /// Shapes that share an edge are not counted as overlapping. In the third row, the second
    /// shape's edge from (5,0) to (0,5) lies on the diamond's edge where x+y=5. In the last row the
    /// bounding boxes overlap, but along the diagonal x+y the box reaches only 20 while the turned
    /// square starts at 20.5. Both argument orders must agree.
    /// </summary>
    [Theory]
    [InlineData(0, new float[] { 10, 0, 10, 10, 20, 10, 20, 0 }, false)]       // bounds touching
    [InlineData(1, new float[] { 3, -2, -2, 3, 3, 8, 8, 3 }, true)]            // turned, overlapping
    [InlineData(1, new float[] { 5, 0, 0, 5, 5, 10, 10, 5 }, false)]           // turned, touching along the first's edge
    [InlineData(0, new float[] { 13, 7.5f, 7.5f, 13, 13, 18.5f, 18.5f, 13 }, false)] // apart only along the second's edge
    public void Intersects(int first, float[] second, bool expected)
    {
        var a = Cut(first == 0 ? Box : Diamond);
        var b = Cut(second);
        Assert.Equal(expected, GameHud.Intersects(a, b));
        Assert.Equal(expected, GameHud.Intersects(b, a));
    }

    // The world's HUD once the plug-in reads all three entries (after a recent world it retries only once a second).
    private static GameHud Hud()
    {
        var hud = Harness.Field<GameHud>(Harness.Rig, "_gameHud");
        // The wait is capped at 200 frames; the assertion then fails if fewer than three bars were
        // read.
        for (int i = 0; i < 200 && hud.Bars.Count < 3; i++) Harness.Frames(1);
        Assert.Equal(3, hud.Bars.Count);
        return hud;
    }

    private static List<GameHud.Cut> CutsOf(GameHud hud, int owner)
    {
        // Bars are indexed by owner, and each bar's cuts are read from its range of the shared
        // list.
        var bar = hud.Bars[owner];
        return hud.Cuts.GetRange(bar.FirstCut, bar.CutCount);
    }

    /// <summary>
    /// Moves the character's entity by setting its ECS Translation on the ground plane, where y is
    /// 0.
    /// </summary>
    private static void Place(int character, float x, float z) =>
        Game.Client.EntityManager.SetComponentData(Game.Characters[character].Entity, new Translation { Value = new Vector3(x, 0f, z) });

    [Fact]
    public void CutLayoutInTheWorld()
    {
        Harness.Fresh();
        Game.LoadWorld();
        var alucard = Game.Characters[0].Entry;
        var content = alucard.RootCanvasGroup.transform;
        // A glow around Alucard's bar, his level label moved onto his name, the bandit's cast bar 3 px under its frame.
        var glow = new GameObject("Glow").AddComponent<RectTransform>();
        glow.SetParent(alucard.Health.transform, false);
        glow.sizeDelta = new Vector2(320f, 40f);
        glow.gameObject.AddComponent<Image>();
        ((RectTransform)content.Find("Level")).anchoredPosition = new Vector2(30f, 28f);
        Game.Characters[2].Entry.CastBar.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -19f);
        // Sixty frames give the changed layout time to be read into cuts.
        Harness.Frames(60);

        var hud = Hud();
        for (int owner = 0; owner < 3; owner++)
        {
            var cuts = CutsOf(hud, owner);
            Assert.All(cuts, c => Assert.Equal(owner, c.Owner));
            int cores = cuts.Count(c => c.IsCore);
            // The cores must form a run at the start of each owner's range.
            Assert.True(cores > 0 && cuts.Take(cores).All(c => c.IsCore), "the cores come first");
            for (int i = 0; i < cuts.Count; i++)
                for (int j = i + 1; j < cuts.Count; j++)
                    if (cuts[i].IsBar || cuts[j].IsBar)   // labels may overlap each other, nothing else may
                        Assert.False(GameHud.Intersects(cuts[i], cuts[j]), $"owner {owner}: cuts {i} and {j}");
        }

        // For Alucard: a single core, a single label made from the merged name and level, and glow
        // pieces both above and below the core.
        var mine = CutsOf(hud, 0);
        var core = Assert.Single(mine, c => c.IsCore);
        Assert.Single(mine, c => !c.IsBar);                       // name and level merged into one label
        var glows = mine.Where(c => c.IsBar && !c.IsCore).ToList();
        Assert.Contains(glows, c => c.Min.Y >= core.Max.Y - 1e-3f);
        Assert.Contains(glows, c => c.Max.Y <= core.Min.Y + 1e-3f);
        RuleUtil.Near(core.Min.X - 10f, glows.Min(c => c.Min.X), 0.01f);   // the glow reaches 10 px past the frame

        // The bandit has two cores, ordered by their Min.Y. The 2, 10 and 1.5 in the check below
        // are the padding, the cast bar height and half the 3 px gap.
        var bandit = CutsOf(hud, 2).Where(c => c.IsCore).OrderBy(c => c.Min.Y).ToList();
        Assert.Equal(2, bandit.Count);
        // The paddings meet halfway across the 3 px gap above the 10 px cast bar (its core is padded by 2).
        RuleUtil.Near(bandit[0].Max.Y, bandit[1].Min.Y, 1e-3f);
        RuleUtil.Near(bandit[0].Min.Y + 2f + 10f + 1.5f, bandit[0].Max.Y, 1e-3f);
    }

    /// <summary>
    /// Each matching copy event's detail has six numbers: the size, the source corner and the
    /// destination corner.
    /// </summary>
    private static List<(int W, int H, int X0, int Y0, int X, int Y)> Copies(string source, string target) =>
        Engine.LastFrame.Where(e => e.Kind == "copy" && e.Texture == source && e.Target == target)
            .Select(e => Regex.Matches(e.Detail, @"\d+").Select(m => int.Parse(m.Value)).ToArray())   // "WxH (x0,y0) -> (x,y)"
            .Select(n => (n[0], n[1], n[2], n[3], n[4], n[5])).ToList();

    /// <summary>
    /// The floored Min is the integer source corner a copy uses, so copies and cuts can be matched
    /// on it.
    /// </summary>
    private static (int, int) Corner(GameHud.Cut c) => ((int)MathF.Floor(c.Min.X), (int)MathF.Floor(c.Min.Y));

    /// <summary>
    /// Each atlas copy must match exactly one InAtlas cut, and heights may never increase. The
    /// copy's size runs from the floored corner to the ceiling of Max: a cut from (100.4, 50.7) to
    /// (260.2, 72.1) copies 161 by 23 from (100, 50).
    /// </summary>
    [Fact]
    public void AtlasShelvesTallestFirst()
    {
        Harness.Fresh();
        Harness.World();
        var cuts = Hud().Cuts;
        var copies = Copies("VRisingVR_HUD", "VRisingVR_BarAtlas");
        Assert.Equal(cuts.Count(c => c.InAtlas), copies.Count);
        float lastHeight = float.MaxValue;
        int rowY = 0, rowHeight = 0;
        for (int i = 0; i < copies.Count; i++)
        {
            var copy = copies[i];
            var cut = Assert.Single(cuts, c => c.InAtlas && Corner(c) == (copy.X0, copy.Y0));
            Assert.True(cut.Max.Y - cut.Min.Y <= lastHeight, "tallest first");
            lastHeight = cut.Max.Y - cut.Min.Y;
            Assert.Equal(((int)MathF.Ceiling(cut.Max.X) - copy.X0, (int)MathF.Ceiling(cut.Max.Y) - copy.Y0), (copy.W, copy.H));
            // Within a shelf, each copy starts 2 px after the previous one's right edge. A new
            // shelf starts at x 0, 2 px above the previous shelf's top, whose height is its
            // tallest copy.
            if (i > 0 && copy.Y == rowY) Assert.Equal(copies[i - 1].X + copies[i - 1].W + 2, copy.X);
            else
            {
                Assert.Equal((0, i == 0 ? 0 : rowY + rowHeight + 2), (copy.X, copy.Y));
                (rowY, rowHeight) = (copy.Y, 0);
            }
            rowHeight = Math.Max(rowHeight, copy.H);
            var offset = new V2(copy.X - copy.X0, copy.Y - copy.Y0);
            // The UVs are the corners moved by the copy offset and divided by 1024, the atlas size
            // in pixels.
            Assert.True(V2.Distance((cut.Q0 + offset) / 1024f, cut.UV0) < 1e-5f && V2.Distance((cut.Q2 + offset) / 1024f, cut.UV2) < 1e-5f);
        }
        Assert.True(copies.Select(c => c.Y).Distinct().Count() > 1, "the copies fill more than one shelf");
        // Every bar and every atlas entry is cleared from the flat HUD.
        var cleared = Copies("VRisingVR_HudBlank", "VRisingVR_HUD").Select(c => (c.X, c.Y)).ToList();
        Assert.Equal(cuts.Where(c => c.IsBar || c.InAtlas).Select(Corner).OrderBy(p => p), cleared.OrderBy(p => p));
    }

    /// <summary>
    /// Mina is moved onto Alucard so their cores overlap, and the bandit is moved toward the right
    /// edge of the screen. None of the three cores may go into the atlas, yet each is still cut
    /// from the flat HUD. The labels of the first two owners stay in the atlas.
    /// </summary>
    [Fact]
    public void OverlappingOrOffTargetBarsStayOutOfTheAtlas()
    {
        Harness.Fresh();
        Harness.World();
        Hud();
        Place(1, -0.5f, 0.5f);            // Mina's bar over Alucard's
        Place(2, 5.8f, -5.8f);            // the bandit's bar past the right edge
        Harness.Frames(2);
        var bandit = Game.Characters[2];
        // The bandit's bar point is on screen but less than 150 px from the right edge.
        Assert.True(bandit.Visible && bandit.BarPixel.x < Screen.width && bandit.BarPixel.x + 150f > Screen.width);
        var hud = Hud();
        var cores = Enumerable.Range(0, 3).Select(o => CutsOf(hud, o).First(c => c.IsCore)).ToList();
        Assert.True(GameHud.Intersects(cores[0], cores[1]));
        Assert.All(cores, c => Assert.False(c.InAtlas));
        Assert.All(CutsOf(hud, 0).Concat(CutsOf(hud, 1)).Where(c => !c.IsBar), c => Assert.True(c.InAtlas));
        var atlas = Copies("VRisingVR_HUD", "VRisingVR_BarAtlas").Select(c => (c.X0, c.Y0)).ToList();
        var cleared = Copies("VRisingVR_HudBlank", "VRisingVR_HUD");
        foreach (var core in cores)
        {
            Assert.DoesNotContain(Corner(core), atlas);
            Assert.Contains(cleared, c => (c.X, c.Y) == Corner(core));     // still cut from the flat HUD
        }
        // The bandit's clearing copy ends exactly at the screen's width.
        var clipped = cleared.Single(c => (c.X, c.Y) == Corner(cores[2]));
        Assert.Equal(Screen.width, clipped.X + clipped.W);
    }

    /// <summary>
    /// The widths follow the trailing comments. At 40 m the minimum angle of 3.5 degrees gives
    /// 2·40·tan 1.75° = 2.4442, and widthScale 0.5 halves that to 1.2221. At 2 m the maximum of 12
    /// degrees gives 4·tan 6° = 0.4204, doubled to 0.8408. With the minimum at 10 above a maximum
    /// of 5, the width at 10 m is 20·tan 5° = 1.7498.
    /// </summary>
    [Theory]
    [InlineData(10f, 1f, 3.5f, 12f, true, 1.124f)]       // within the angles: WidthMeters x WorldScale
    [InlineData(40f, 0.5f, 3.5f, 12f, true, 1.22211f)]   // far: the minimum angle, times WidthScale
    [InlineData(2f, 2f, 3.5f, 12f, true, 0.84083f)]      // near: the maximum angle
    [InlineData(10f, 1f, 10f, 5f, true, 1.74977f)]       // minimum above maximum: the minimum wins
    [InlineData(10f, 1f, 3.5f, 12f, false, 1.124f)]      // no atlas: plain quads, a 2-unit border each side
    public void BarsSizedWithinTheAngles(float distance, float widthScale, float minAngle, float maxAngle, bool atlas, float width)
    {
        Harness.Fresh();
        Settings.BarMinAngle.Value = minAngle;
        Settings.BarMaxAngle.Value = maxAngle;
        var hud = new GameHud();
        hud.Bars.Add(new GameHud.Bar
        {
            Anchor = new System.Numerics.Vector3(0f, 0f, -distance), WidthScale = widthScale, Health = 1f, Damage = 0.5f, Alpha = 1f,
            ShowHealth = true, Cast = -1f, FrameCentre = new(150f, 11f), FrameX = V2.UnitX, FrameY = V2.UnitY,
            FrameWidth = 300f, FrameHeight = 22f, FirstCut = 0, CutCount = 1,
        });
        // One 300 by 22 cut marked as bar, core and atlas entry, matching the bar's frame.
        var cut = Cut(new float[] { 0, 0, 0, 22, 300, 22, 300, 0 });
        cut.IsBar = cut.IsCore = cut.InAtlas = true;
        hud.Cuts.Add(cut);
        var texture = new RenderTexture(4, 4, 0);
        // The atlas is stamped with the current frame number.
        if (atlas) (hud.Atlas, hud.AtlasFrame) = (texture, Time.frameCount);
        var bars = new WorldBars();
        try
        {
            Assert.True(bars.Prepare(hud, Vector3.zero, new Vector3(0.032f, 0f, 0f)));
            (int Count, Vector3[] Vertices) Quads(string name)
            {
                // The quad collections are private fields, so their Count and Mesh are read by
                // reflection.
                var quads = typeof(WorldBars).GetField(name, RuleUtil.Any).GetValue(bars);
                var mesh = (Mesh)quads.GetType().GetProperty("Mesh").GetValue(quads);
                return ((int)quads.GetType().GetProperty("Count").GetValue(quads), mesh?.vertices);
            }
            var textured = Quads("_textured");
            var plain = Quads("_plain");
            Assert.Equal(atlas ? (1, 0) : (0, 4), (textured.Count, plain.Count));
            var first = atlas ? textured.Vertices : plain.Vertices;
            // Vertices 0 and 3 span the quad's width. The plain quads lose 2 units at each side of
            // the 300-unit frame, so their width is 296/300 of the expected value.
            RuleUtil.Near(atlas ? width : width * 296f / 300f, (first[3] - first[0]).magnitude, 1e-4f);
        }
        finally
        {
            bars.Destroy();
            UnityEngine.Object.Destroy(texture);
        }
    }
}
