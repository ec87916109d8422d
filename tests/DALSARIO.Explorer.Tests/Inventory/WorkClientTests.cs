/*
 * Runs the InventoryServer stub as a separate dotnet process on a loopback port and drives
 * WorkClient against it. The tests cover login, lookup by article and system id, attaching a PDF
 * and a JSON file, and the error codes for a wrong password or an unknown token. Through
 * IClassFixture, all tests of the class share one server and one store folder.
 */
using System.Text;
using DALSARIO.Explorer.Core.Inventory;
using DALSARIO.Explorer.Tests.Remote;

namespace DALSARIO.Explorer.Tests.Inventory;

/// <summary>The stand-in WORK server (stubs/InventoryServer) on a free loopback port, with a
/// catalogue and a store folder of its own.</summary>
public sealed class InventoryServerFixture : LoopbackServer
{
    public string Endpoint => $"http://127.0.0.1:{Port}";
    public string Store => Path.Combine(Folder.Path, "ablage");

    public InventoryServerFixture() : base(startSeconds: 30)
    {
        // Only user anna with password richtig exists, and of the two targets only AB23-CD45
        // allows attaching.
        var catalog = Folder.File("katalog.json", """
            {
              "mandant": "Werkstatt Test",
              "users": [ { "username": "anna", "password": "richtig", "displayName": "Anna Muster" } ],
              "targets": [
                { "number": "AB23-CD45", "kind": "goods", "id": "6a1f0c2e-3b7d-4c55-9a61-2f8e4d1b7c90", "title": "Notebook", "detail": "Wareneingang", "canAttach": true },
                { "number": "ZZ99-ZZ99", "kind": "itdoc", "id": "0d9b2e74-8c1a-4f3e-b6d2-5e7a9c3f1b28", "title": "Empfang", "detail": "IT-Doku", "canAttach": false }
              ]
            }
            """);
        // The folder above the test output folder names the build configuration, so the stub is
        // taken from the same configuration's build output.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(ProgramSources.Root, "stubs", "InventoryServer", "bin", configuration, "net10.0", "InventoryServer.dll");
        Start("dotnet", dll, "--port", Port.ToString(), "--catalog", catalog, "--store", Store);
    }
}

public class WorkClientTests(InventoryServerFixture server) : IClassFixture<InventoryServerFixture>
{
    /// <summary>
    /// One HttpClient serves every test of the class.
    /// </summary>
    private static readonly HttpClient Http = new();

    private Task<WorkLogin> Login(string password) =>
        WorkClient.LoginAsync(Http, server.Endpoint, "anna", password, "WS01", "1.0", CancellationToken.None);

    [Fact]
    public async Task LoginLookupAndAttachStoreBothFilesAtTheTarget()
    {
        var login = await Login("richtig");
        Assert.Equal(("Anna Muster", "Werkstatt Test"), (login.User, login.Mandant));
        var client = new WorkClient(Http, server.Endpoint + "/", login.AccessToken);

        // The article is given lower-case and without its dash, yet the single target AB23-CD45 is
        // expected back.
        var lookup = await client.LookupAsync("ab23cd45", "4C4C4544-0042", CancellationToken.None);
        var target = Assert.Single(lookup.Targets);
        Assert.Equal(("goods", "Notebook", true), (target.Kind, target.Title, target.CanAttach));

        var result = await client.AttachAsync("AB23-CD45", "4C4C4544-0042", "I26-A0001",
            [0x25, 0x50, 0x44, 0x46], "Inventur I26-A0001.pdf", """{"number":"I26-A0001"}""", "Inventur I26-A0001.json", CancellationToken.None);

        Assert.Equal(target.Id, Assert.Single(result.Attached).Id);
        Assert.Empty(result.Problems);
        // Files land in a folder named from the target's kind and id, each file named after the
        // inventory number.
        var folder = Path.Combine(server.Store, "goods-" + target.Id);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, "I26-A0001.pdf"))));
        Assert.Equal("""{"number":"I26-A0001"}""", File.ReadAllText(Path.Combine(folder, "I26-A0001.json")));
    }

    [Fact]
    public async Task AWrongPasswordIsRefused()
    {
        var refused = await Assert.ThrowsAsync<WorkException>(() => Login("falsch"));
        Assert.Equal("invalid_credentials", refused.Code);
    }

    [Fact]
    public async Task AnUnknownTokenAsksForANewLogin()
    {
        // Here the endpoint has no trailing slash, unlike the one passed in the lookup test.
        var client = new WorkClient(Http, server.Endpoint, "abgelaufen");

        var error = await Assert.ThrowsAsync<WorkException>(() => client.LookupAsync("AB23-CD45", null, CancellationToken.None));

        Assert.True(error.LoginRequired);
        Assert.Equal("invalid_token", error.Code);
    }
}
