using System;
using System.Linq;
using System.Text;
using CommonLibraries;
using Xunit;

/// <summary>Against the SmugMug stand-in on the port that App.config gives the client, one album a page.</summary>
public class SmugMugApiV2Tests : IDisposable
{
    private readonly SmugMugServer.SmugMugServer _server = new SmugMugServer.SmugMugServer(18734, "key", "secret", "token", "token-secret", 1);
    private readonly SmugMugApiV2 _api = new SmugMugApiV2("key", "secret", "token", "token-secret");

    public SmugMugApiV2Tests()
    {
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
    }

    [Fact]
    public void AlbumsAreMadeInFoldersAndListedPageByPage()
    {
        SmugMugAlbum party = _api.CreateAlbumUrlWithFolder("events/2026", "Summer Party!", "Hidden");
        Assert.Equal("Summer Party!", party.Name);
        // Folder segments get a capital first letter, and the space and '!' in the album name
        // become hyphens.
        Assert.Equal("http://127.0.0.1:18734/Events/2026/Summer-Party-", party.WebUrl);
        // the folders exist now: the stand-in answers Conflict and the album is still made
        SmugMugAlbum second = _api.CreateAlbumUrlWithFolder("/events/2026/", "Second", "Private");
        // Leading and trailing slashes give the same folder. A null folder puts the album at the
        // root.
        SmugMugAlbum atRoot = _api.CreateAlbumUrlWithFolder(null, "Loose", "Unlisted");

        var names = _api.GetAlbumNames();
        Assert.Equal(3, names.Count);
        // GetAlbumNames maps each album URI to "URL path;name". GetAlbumWithFolderNames maps it to
        // "name::folder path", in creation order.
        Assert.Equal("/Events/2026/Summer-Party-;Summer Party!", names[party.Uri]);
        Assert.Equal("/Events/2026/Second;Second", names[second.Uri]);

        var withFolders = _api.GetAlbumWithFolderNames();
        Assert.Equal(new[] { party.Uri, second.Uri, atRoot.Uri }, withFolders.Keys.ToArray());
        Assert.Equal("Summer Party!::/Events/2026", withFolders[party.Uri]);
        Assert.Equal("Loose::/", withFolders[atRoot.Uri]);

        // a folder name with spaces and punctuation gets a URL name, as an album name does
        Assert.Equal("http://127.0.0.1:18734/Party-photos-/2026/Third", _api.CreateAlbumUrlWithFolder("party photos!/2026", "Third", "Public").WebUrl);
    }

    [Fact]
    public void UploadReturnsTheImageUrl()
    {
        SmugMugAlbum album = _api.CreateAlbumUrlWithFolder("uploads", "Cuts", "Public");
        string url = _api.UploadRequest("cut.png", Encoding.ASCII.GetBytes("image bytes"), album.Uri, "image/png");
        Assert.StartsWith("http://127.0.0.1:18734/Uploads/Cuts/i-", url);

        // An unknown album URI raises a plain Exception whose message carries the HTTP status.
        var missing = Assert.Throws<Exception>(() => _api.UploadRequest("cut.png", new byte[] { 1 }, "/api/v2/album/none"));
        Assert.Contains("Status Code: 404", missing.Message);
    }

    [Fact]
    public void WrongSecretGetsTheServersAnswer()
    {
        var api = new SmugMugApiV2("key", "wrong", "token", "token-secret");
        // A wrong consumer secret breaks the request signature, and the server's 401 reason text
        // reaches the message.
        var refused = Assert.Throws<Exception>(() => api.GetAlbumNames());
        Assert.Contains("Status Code: 401", refused.Message);
        Assert.Contains("signature_invalid", refused.Message);
    }
}
