/*
 * Sets up a game folder mounted as LOCAL with a MISSION: alias into it, then swaps
 * VirtualFileSystem.Pins between maps of mission paths to fetched cache files. The test checks
 * that a pin overrides the game's file and that lookup ignores the case of the requested name. It
 * also checks that a pin can supply a file the folder lacks, and that null Pins restores the
 * game's own file.
 */
using System.Text;
using FentaTec.Engine.Vfs;

namespace FentaTec.Tests.Host;

/// <summary>A session's fetched files pinned over the game's own, as the host's file sync pins them.</summary>
public sealed class SessionPinsTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("fentatec-pins-");

    public void Dispose() => _root.Delete(recursive: true);

    private string Write(string relativePath, string text)
    {
        string path = Path.Combine(_root.FullName, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void APinnedFileIsServedInPlaceOfTheGamesOwnUntilThePinsAreCleared()
    {
        Write("game/Missions/Location0/Level1/objects.qvm", "own");
        string fetched = Write("cache/0123abcd", "session");
        VirtualFileSystem files = new();
        files.RegisterDevice(new LocalFileDevice(Path.Combine(_root.FullName, "game"), "LOCAL"));
        files.SetAlias("MISSION:", "LOCAL:missions/location0/level1/");

        // Pin keys are the path after the alias is resolved, in lower case; the capitalised
        // Objects.qvm below still finds this one.
        files.Pins = new Dictionary<string, string> { ["missions/location0/level1/objects.qvm"] = fetched };
        Assert.Equal("session", Encoding.ASCII.GetString(files.ReadAllBytes("MISSION:Objects.qvm")));

        // A pinned file the game does not have is found all the same.
        string extra = Write("cache/4567ef01", "extra");
        files.Pins = new Dictionary<string, string> { ["missions/location0/level1/extra.qvm"] = extra };
        Assert.True(files.Exists("MISSION:extra.qvm"));

        files.Pins = null;
        Assert.Equal("own", Encoding.ASCII.GetString(files.ReadAllBytes("MISSION:objects.qvm")));
        Assert.False(files.Exists("MISSION:extra.qvm"));
    }
}
