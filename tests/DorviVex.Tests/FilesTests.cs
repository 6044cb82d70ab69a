/*
 * Tests for the Core file layer. Most tests build a throwaway TestRig folder, disposed by `using`,
 * write or edit files in it, then read them back through JsonStore, QlcFixtureDef, the rig's patch
 * or ProjectArchive and check the result. The prompter and licence tests work on strings and keys
 * only. No state is shared between tests: each rig has its own folder.
 */
using System.Security.Cryptography;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Qlc;

namespace DorviVex.Tests;

/// <summary>Show and venue files, fixture definitions, the project archive, the prompter script, the licence.</summary>
public class FilesTests
{
    /// <summary>
    /// Two round trips: the venue the rig wrote is read back, then a one-step show is saved twice
    /// and loaded. Finding exactly one file in autosave/ after both saves is what ties the backup
    /// to the second save.
    /// </summary>
    [Fact]
    public void VenueAndShowRoundTripThroughJsonStore()
    {
        using var rig = new TestRig();
        var v = JsonStore.Load<Venue>(rig.VenuePath);
        Assert.Equal(2, v.Fixtures.Count);
        Assert.Equal("Test/Spot", v.Fixtures[1].Definition);
        Assert.Equal(11, v.Fixtures[1].Address);
        // Assert.Equal on arrays compares element by element, so all three coordinates must come
        // back in the same order.
        Assert.Equal(new double[] { 8, 2, 5 }, v.Fixtures[1].Position);
        Assert.Contains("\"fixtureLibraries\"", File.ReadAllText(rig.VenuePath));   // camelCase like the other files

        var show = new Show { Name = "Essai", Venue = "test" };
        show.Steps.Add(new ShowStep { Name = "Ouverture", FadeSeconds = 2, Final = new SceneState { Groups = [new GroupState { Group = "pars", Dimmer = 0.5, Rgb = [255, 0, 0] }] } });
        var path = Path.Combine(rig.Dir, "essai.show.json");
        JsonStore.Save(path, show);
        JsonStore.Save(path, show);   // the second save keeps the first in autosave/
        var back = JsonStore.Load<Show>(path);
        Assert.Equal("Ouverture", back.Steps[0].Name);
        Assert.Equal(0.5, back.Steps[0].Final.Groups[0].Dimmer);
        Assert.Single(Directory.GetFiles(Path.Combine(rig.Dir, "autosave")));
    }

    /// <summary>
    /// A key the Venue type has no member for must survive a load and save cycle rather than being
    /// dropped.
    /// </summary>
    [Fact]
    public void UnknownKeysSurviveASave()
    {
        using var rig = new TestRig();
        // Strips trailing whitespace and closing braces, then closes the object again with the
        // extra key appended, so the new key sits at the top level of the venue object.
        var json = File.ReadAllText(rig.VenuePath).TrimEnd().TrimEnd('}') + ",\"futureKey\": 7}";
        File.WriteAllText(rig.VenuePath, json);
        var v = JsonStore.Load<Venue>(rig.VenuePath);
        // With autosave off no backup is made, and the check reads the very file that was saved
        // over.
        JsonStore.Save(rig.VenuePath, v, autosave: false);
        Assert.Contains("futureKey", File.ReadAllText(rig.VenuePath));
    }

    /// <summary>
    /// The key is built from manufacturer and model, as "Test/Spot" here and "Eurolite/LED PAR64
    /// White" in the next test show.
    /// </summary>
    [Fact]
    public void QxfDefinitionLoadsModesAndFinePairs()
    {
        using var rig = new TestRig();
        var def = QlcFixtureDef.Load(Path.Combine(rig.Dir, "fixtures", "Test", "Test-Spot.qxf"));
        Assert.Equal("Test/Spot", def.Key);
        Assert.Equal(540, def.PanMaxDeg);
        var mode = def.FindMode("16bit")!;
        Assert.Equal(6, mode.Channels.Count);
        Assert.Equal("Tilt", mode.Channels[2].Channel.Name);
        // Assert.Same requires the identical mode object, not an equal copy.
        Assert.Same(mode, def.FindMode("nope"));   // unknown mode name: the first mode
        var shutter = mode.Channels[5].Channel.Capabilities;
        Assert.Equal("ShutterOpen", shutter[1].Preset);

        // Each head's fine channel pairs with the coarse channel of its own head.
        var bar = Path.Combine(rig.Dir, "bar.qxf");
        // Two heads, each with a coarse and a fine tilt carrying the same presets. A lookup by
        // preset alone would pair both fine channels with the first Tilt; the Head blocks must
        // confine the search to the fine channel's own head.
        File.WriteAllText(bar, """
            <FixtureDefinition xmlns="http://www.qlcplus.org/FixtureDefinition">
             <Manufacturer>Test</Manufacturer><Model>Bar</Model><Type>Moving Head</Type>
             <Channel Name="Tilt 1" Preset="PositionTilt"/><Channel Name="Tilt 1 fine" Preset="PositionTiltFine"/>
             <Channel Name="Tilt 2" Preset="PositionTilt"/><Channel Name="Tilt 2 fine" Preset="PositionTiltFine"/>
             <Mode Name="2 heads">
              <Channel Number="0">Tilt 1</Channel><Channel Number="1">Tilt 1 fine</Channel>
              <Channel Number="2">Tilt 2</Channel><Channel Number="3">Tilt 2 fine</Channel>
              <Head><Channel>0</Channel><Channel>1</Channel></Head><Head><Channel>2</Channel><Channel>3</Channel></Head>
             </Mode>
            </FixtureDefinition>
            """);
        var heads = QlcFixtureDef.Load(bar).Modes[0].Channels;
        // FineFor holds the index of the coarse channel within the mode: channel 1 pairs with 0,
        // channel 3 with 2, not 0.
        Assert.Equal([0, 2], new[] { heads[1].FineFor, heads[3].FineFor });
    }

    [Fact]
    public void TheVenuesOwnDefinitionWinsOverTheShippedLibrary()
    {
        using var rig = new TestRig();
        // A copy of the rig's par definition, renamed, is written into the venue's own fixtures
        // folder; it declares only the rig par's modes.
        File.WriteAllText(Path.Combine(rig.Dir, "fixtures", "Test", "Own-Par64.qxf"), TestRig.ParQxf
            .Replace("<Manufacturer>Test</Manufacturer><Model>Par</Model>", "<Manufacturer>Eurolite</Manufacturer><Model>LED PAR64 White</Model>"));
        rig.Venue.Fixtures.Add(new PatchedFixture { Id = "par64", Definition = "Eurolite/LED PAR64 White", Mode = "4ch", Address = 30 });
        rig.Venue.Fixtures.Add(new PatchedFixture { Id = "lost", Definition = "Nobody/Nothing", Mode = "1ch", Address = 40 });   // sends the load to the shipped library
        JsonStore.Save(rig.VenuePath, rig.Venue);
        // Getting a single mode named "4ch" shows the key resolved to the venue folder's file.
        Assert.Equal("4ch", rig.Patch().Definitions["Eurolite/LED PAR64 White"].Modes.Single().Name);
    }

    /// <summary>
    /// Entries returns (rel, file) pairs: the archive path and the disk file it comes from. The
    /// test checks order, de-duplication, exclusions and which trajectories are packed.
    /// </summary>
    [Fact]
    public void ProjectArchivePacksShowMediaUsedTrajectoriesAndVenue()
    {
        using var rig = new TestRig();
        var showDir = Directory.CreateDirectory(Path.Combine(rig.Dir, "spectacle")).FullName;
        var media = Directory.CreateDirectory(Path.Combine(showDir, "Media")).FullName;
        File.WriteAllText(Path.Combine(media, "son.wav"), "x");
        File.WriteAllText(Path.Combine(media, ".cache"), "x");
        File.WriteAllText(Path.Combine(showDir, "palettes.json"), "show");
        File.WriteAllText(Path.Combine(rig.Dir, "palettes.json"), "venue");
        var traj = Directory.CreateDirectory(Path.Combine(showDir, "traj")).FullName;
        File.WriteAllText(Trajectory.PathFor(traj, "vague"), "{}");
        File.WriteAllText(Trajectory.PathFor(traj, "inutile"), "{}");
        var show = new Show();
        show.Steps.Add(new ShowStep { Tracks = [new Track { Items = [
            new TimelineItem { Type = "trajectory", Ref = " vague " }, new TimelineItem { Type = "Trajectory", Ref = "vague" }] }] });
        var showPath = Path.Combine(showDir, "a.show.json");
        JsonStore.Save(showPath, show);
        var zip = Path.Combine(showDir, "a.zip");
        File.WriteAllText(zip, "");

        var entries = ProjectArchive.Entries(showPath, rig.VenuePath, rig.Venue, media, traj, show, zip);
        var rels = entries.Select(e => e.rel).ToList();
        Assert.Equal("a.show.json", rels[0]);
        // Paths are compared ignoring case, so two entries differing only in case would fail.
        Assert.Equal(rels.Count, rels.Distinct(StringComparer.OrdinalIgnoreCase).Count());      // each path once
        Assert.Equal(Path.Combine(showDir, "palettes.json"), entries.Single(e => e.rel == "palettes.json").file);   // the show's own first
        Assert.DoesNotContain(entries, e => e.file == zip);
        Assert.Contains("medias/Media/son.wav", rels);
        Assert.DoesNotContain(rels, r => r.EndsWith(".cache"));
        Assert.Single(rels, "trajectoires/vague.traj.json");
        Assert.DoesNotContain("trajectoires/inutile.traj.json", rels);
        Assert.Contains("test.venue.json", rels);
        Assert.Contains("fixtures/Test/Test-Spot.qxf", rels);   // the venue lives outside the show folder: its library comes along

        // No trajectory folder: the show's trajectories are simply not packed.
        var noTraj = ProjectArchive.Entries(showPath, rig.VenuePath, rig.Venue, null, null, show);
        Assert.DoesNotContain(noTraj, e => e.rel.StartsWith("trajectoires/"));
    }

    [Fact]
    public void PrompterScriptSplitsSpeakersAndScenes()
    {
        var lines = Prompter.Parse("""
            # Acte 1
            ROMÉO : Est-ce le jour ?
            JULIETTE : Non, c'est la nuit.
            @JULIETTE Reste encore.
            # Acte 2
            ROMÉO : Adieu.
            """);
        Assert.Equal(3, lines.Count);
        Assert.Equal("ROMÉO", lines[0].Who);
        Assert.Equal("Acte 1", lines[0].Scene);
        Assert.Equal("Non, c'est la nuit. Reste encore.", lines[1].Text);   // same speaker, same scene: joined
        Assert.Equal("Acte 2", lines[2].Scene);
    }

    /// <summary>
    /// A licence signed with a freshly made P-256 key must be refused. On refusal, data comes back
    /// null and the error text is filled.
    /// </summary>
    [Fact]
    public void LicenceSignedWithAnotherKeyIsRefused()
    {
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = Licensing.Sign(new LicenseData { Id = "x", Edition = "pro", Holder = "Moi", UpdatesUntil = DateTime.UtcNow.AddYears(5) }, forger);
        Assert.False(Licensing.TryParse(forged, out var data, out var error));
        Assert.Null(data);
        Assert.NotEmpty(error);
        Assert.False(Licensing.TryParse("bonjour", out _, out _));
        // Keeps only the first two dot-separated parts of the signed string.
        Assert.False(Licensing.TryParse(forged.Split('.')[0] + "." + forged.Split('.')[1], out _, out _));   // cut short
    }
}
