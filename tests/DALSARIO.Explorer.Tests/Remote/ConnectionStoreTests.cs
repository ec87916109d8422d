/*
 * Checks that ConnectionStore keeps remote connections in a JSON file across Save, Load and
 * Remove. Saving a record whose Id is already stored replaces that entry in place. Save and Remove
 * each return the whole list as it stands after the change.
 */
using DALSARIO.Explorer.Core.Remote;

namespace DALSARIO.Explorer.Tests.Remote;

public class ConnectionStoreTests
{
    [Fact]
    public void SaveLoadReplaceRemoveRoundTrip()
    {
        using var temp = new TempFolder();
        // The DALSARIO folder under the temp path is not created here, so Load must give an empty
        // list for a missing file and Save must write into a path that does not exist yet.
        var store = new ConnectionStore(Path.Combine(temp.Path, "DALSARIO", "verbindungen.json"));
        var web = new RemoteConnection(RemoteConnection.NewId(), "Web", RemoteProtocol.Sftp, "web.example", 2222,
            "admin", RemoteAuth.Key, @"C:\Users\a\.ssh\id_ed25519", "/var/www");
        var nas = new RemoteConnection(RemoteConnection.NewId(), "NAS", RemoteProtocol.FtpsImplicit, "nas", 990,
            "backup", RemoteAuth.Password, null, "");

        Assert.Empty(store.Load());
        store.Save(web);
        store.Save(nas);
        Assert.Equal([web, nas], store.Load());

        var renamed = web with { Name = "Webserver" };
        // The renamed record keeps web's Id, so it takes web's first slot instead of being
        // appended, and the order stays web, then nas.
        Assert.Equal([renamed, nas], store.Save(renamed));
        Assert.Equal([nas], store.Remove(web.Id));
        Assert.Equal([nas], store.Load());
    }
}
