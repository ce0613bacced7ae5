/*
 * Saves each store to its file in the user folders, loads it back through a fresh store and checks
 * the normalised result. The collection is shared with the card tests, which use the same files.
 */
using BririRo.PC.Dashboards;
using BririRo.PC.Lighting;
using BririRo.PC.Presets;

namespace BririRo.PC.Tests;

[Collection("user folders")]
public class StoreTests
{
    [Fact]
    public void LightingPlanIsSavedNormalisedAndLoadedBack()
    {
        // Chain's collection initializer adds the X group to the default chain instead of
        // replacing it; the loaded plan has no X group, keeps the four defaults and reverses the
        // second.
        var plan = new LightingConfig
        {
            BrightnessPercent = 150, Color = "00ff00",
            Chain = { new ChainItem { Zone = "X", Count = 5 } },
        };
        plan.Chain[1].Reversed = true;
        Assert.Null(new LightingStore().Save(plan));

        var store = new LightingStore();
        Assert.Null(store.Load());
        // 150 % comes back as br=255, and the colour in upper case.
        Assert.Equal("on=1,pin=13,br=255,ma=500,z=L7+T18+R7+B18,rv=0100,idle=breath,col=00FF00,spd=50," +
                     "rt=rpm,rr=blinkR,rb=status,rl=blinkL", store.Current.ToCardLine());
    }

    [Fact]
    public void LightingNormalizeClampsAndTrims()
    {
        var plan = new LightingConfig
        {
            Pin = 7, BrightnessPercent = -5, MaxCurrentMa = 50000, Speed = 0, IdleMode = "disco", Color = "12345",
            Chain = new() { new() { Zone = "T", Count = 99 }, new() { Zone = "T", Count = 1 }, new() { Zone = "R", Count = 60 },
                            new() { Zone = "B", Count = 60 }, new() { Zone = "L", Count = 60 } },
            Roles = new() { ["T"] = "rpm", ["R"] = "party" },
        };
        // Pin 7, idle mode disco and the five-digit colour fall back to accepted values; the
        // second T group is dropped, and the unknown role party and the missing roles become idle.
        plan.Normalize();
        // Four groups of 60 are 80 too many: the front group loses 60, the next one 20.
        Assert.Equal("on=1,pin=13,br=0,ma=10000,z=T0+R40+B60+L60,rv=0000,idle=breath,col=E10600,spd=1," +
                     "rt=rpm,rr=idle,rb=idle,rl=idle", plan.ToCardLine());
    }

    [Fact]
    public void LayoutsAreSavedNormalisedAndLoadedBack()
    {
        var layouts = new DashLayouts { Race = new() { Theme = "gt" }, Truck = new() { Theme = "gone" } };
        layouts.Race.Slots["analog"] = new() { "fuel", "bogus", "lap", "x" };
        layouts.Race.Slots["digital"] = new() { "pos" };
        Assert.Null(new LayoutStore().Save(layouts));

        var store = new LayoutStore();
        Assert.Null(store.Load());
        var race = store.Current.Race;
        Assert.Equal("gt", race.Theme);
        // Unknown slot ids become none and the analog list is cut to three; the digital list is
        // filled up to five from the defaults.
        Assert.Equal(new[] { "fuel", "none", "lap" }, race.Slots["analog"]);
        Assert.Equal(new[] { "pos", "rpm", "fuel", "lap", "best" }, race.Slots["digital"]);
        Assert.Equal("truck", store.Current.Truck.Theme);
        Assert.Equal(new[] { "spdlim", "cruise", "fuel", "range", "nav" }, store.Current.Truck.Slots["digital"]);
    }

    [Fact]
    public void PresetsAreSavedAndLoadedBackWithAStableVersion()
    {
        File.Delete(new PresetStore().FilePath);
        var empty = new PresetStore();
        Assert.Null(empty.Load());
        Assert.Empty(empty.Presets);

        var list = new List<Preset> { new() { Id = "gt3", Name = "GT3", FfbPercent = 80, RotationDeg = 540 } };
        var saved = new PresetStore();
        Assert.Null(saved.Save(list));
        // The change comes after Save, so the file still holds 80.
        list[0].FfbPercent = 10; // the store keeps its own copy

        var loaded = new PresetStore();
        Assert.Null(loaded.Load());
        Assert.Equal(80, loaded.Find("gt3")!.FfbPercent);
        Assert.Equal("FFB %80, 540°", loaded.Find("gt3")!.Describe());
        Assert.Equal(saved.Version, loaded.Version);
        Assert.NotEqual(empty.Version, loaded.Version);

        Assert.Null(loaded.Save(list));
        // Saving the edited list changes the version; saved still holds the old list's version.
        Assert.NotEqual(saved.Version, loaded.Version);
    }
}
