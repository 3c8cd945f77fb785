/*
 * Runs the gateway helper under mono once per script, writing JSON commands to its standard input
 * one per line and parsing each line of its standard output as one JSON reply. XDG_DATA_HOME is
 * pointed at a stub directory, so the helper loads a stub gateway DLL with fixed administrations,
 * customers and credentials. Each test reads replies by index, so they must come back in request
 * order. The Login and Open constants often open a script; their replies then take r[0] and r[1].
 */
using System.Text.Json;
using Xunit;

namespace Suite.Tests;

public class SnelstartGatewayHelperTests
{
    /// <summary>
    /// Stub gateway directory. The locate test expects the DLL at
    /// StubData/SnelStart/SnelStartGatewayNET.dll and that folder in the searched list.
    /// </summary>
    private static readonly string StubData = Path.Combine(Repo.Root, "stubs", "SnelStartGatewayNET", "bin");

    /// <summary>
    /// Joins the lines with '\n' and adds a final newline, so the last command is also a complete
    /// line. Clone keeps each element usable after its JsonDocument goes out of scope.
    /// </summary>
    private static List<JsonElement> Talk(params string[] lines)
    {
        var exe = Path.Combine(Repo.Root, "003_RaldelorSnelstartGatewayHelper", "bin", Repo.Configuration, "net48",
            "Raldelor.SnelstartGatewayHelper.exe");
        // The dictionary maps XDG_DATA_HOME to the stub directory for the child process.
        var (code, output) = Repo.Run("mono", $"\"{exe}\"", string.Join("\n", lines) + "\n",
            new Dictionary<string, string> { ["XDG_DATA_HOME"] = StubData });
        // Exit code 0 is required even for scripts full of bad JSON or failing commands, so every
        // failure must come back as a reply line.
        Assert.Equal(0, code);
        // RemoveEmptyEntries drops the empty piece after the final newline.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();
    }

    /// <summary>
    /// Credentials the stub accepts; the same user with password "fout" is rejected. The id is a
    /// string, so ids are echoed whatever their JSON type.
    /// </summary>
    private const string Login = """{"id":"l","cmd":"login","username":"boekhouder","password":"geheim"}""";
    /// <summary>
    /// Opens online administration 1001, which the stub knows; "9999" is refused.
    /// </summary>
    private const string Open = """{"id":"o","cmd":"openAdmin","adminType":"Online","settings":{"administratieId":"1001"}}""";

    [Fact]
    public void PingAndLocate()
    {
        var r = Talk("""{"id":1,"cmd":"ping"}""", """{"id":2,"cmd":"locate"}""");
        Assert.True(r[0].GetProperty("pong").GetBoolean());
        Assert.Equal(1, r[0].GetProperty("id").GetInt32());
        // No COM ProgId is registered in the stub setup, yet the DLL is still found by searching
        // directories.
        Assert.False(r[1].GetProperty("progIdRegistered").GetBoolean());
        Assert.Equal(Path.Combine(StubData, "SnelStart", "SnelStartGatewayNET.dll"), r[1].GetProperty("dll").GetString());
        Assert.Contains(Path.Combine(StubData, "SnelStart"), r[1].GetProperty("searched").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void VersionLoginAndOpenAdmin()
    {
        // Reply r[k] answers the (k+1)-th line here. openAdmin before any login (id 3) fails; id 5
        // and id 6 differ only in the admin password and dbTypeJet.
        var r = Talk("""{"id":1,"cmd":"version"}""",
            """{"id":2,"cmd":"login","username":"boekhouder","password":"fout"}""",
            """{"id":3,"cmd":"openAdmin","adminType":"Online","settings":{"administratieId":"1001"}}""",
            Login,
            """{"id":5,"cmd":"openAdmin","settings":{"administratie":"Demo BV","server":"s","admiUserName":"admin","admiUserPassword":"fout"}}""",
            """{"id":6,"cmd":"openAdmin","settings":{"administratie":"Demo BV","server":"s","admiUserName":"admin","admiUserPassword":"admin123","dbTypeJet":false}}""",
            """{"id":7,"cmd":"openAdmin","adminType":"Online","settings":{"administratieId":"9999"}}""",
            """{"id":8,"cmd":"openAdmin"}""");
        Assert.Equal("12.48.0.0", r[0].GetProperty("version").GetString());
        Assert.False(r[1].GetProperty("ok").GetBoolean());
        Assert.Equal("Gebruikersnaam of wachtwoord onjuist.", r[1].GetProperty("errorMessage").GetString());
        Assert.False(r[2].GetProperty("opened").GetBoolean());
        Assert.True(r[3].GetProperty("loggedOn").GetBoolean());
        Assert.False(r[4].GetProperty("opened").GetBoolean());
        Assert.True(r[5].GetProperty("opened").GetBoolean());
        // An unknown administratieId gives ok false, a different shape from the opened false of
        // the earlier failures.
        Assert.False(r[6].GetProperty("ok").GetBoolean());
        // Without settings the helper does not answer with opened false. It returns a "com" error
        // object whose type is KeyNotFoundException.
        Assert.Equal("KeyNotFoundException", r[7].GetProperty("com").GetProperty("type").GetString());
    }

    [Fact]
    public void KlantReadReadNextAndGetFields()
    {
        // After Login and Open, the reply to id n sits at r[n+1]. readNext moves to the first
        // customer (id 1). read "5" moves to that customer, and the readNext after it finds no
        // further record. read "3" is not found.
        var r = Talk(Login, Open,
            """{"id":1,"cmd":"klant.readNext"}""",
            """{"id":2,"cmd":"klant.getFields","fields":["prpGWayKlantIdGet","prpGWayKlantNaamGet"]}""",
            """{"id":3,"cmd":"klant.read","klantId":"5"}""",
            """{"id":4,"cmd":"klant.getFields","fields":["prpGWayKlantPlaatsGet"]}""",
            """{"id":5,"cmd":"klant.readNext"}""",
            """{"id":6,"cmd":"klant.read","klantId":"3"}""",
            """{"id":7,"cmd":"klant.getFields","fields":["prpGWayKlantNaamGet","bestaatNiet"]}""");
        Assert.True(r[2].GetProperty("hasNext").GetBoolean());
        Assert.Equal(1, r[3].GetProperty("values").GetProperty("prpGWayKlantIdGet").GetInt32());
        Assert.Equal("Bakkerij de Vries", r[3].GetProperty("values").GetProperty("prpGWayKlantNaamGet").GetString());
        Assert.True(r[4].GetProperty("found").GetBoolean());
        Assert.Equal("Zeist", r[5].GetProperty("values").GetProperty("prpGWayKlantPlaatsGet").GetString());
        Assert.False(r[6].GetProperty("hasNext").GetBoolean());
        Assert.False(r[7].GetProperty("found").GetBoolean());
        // r[8] is the reply to id 7. One unknown field name fails the whole klant.getFields
        // request with a com error; the handle-based getFields at 108 instead returns null for
        // that field.
        Assert.Equal(7, r[8].GetProperty("id").GetInt32());
        Assert.True(r[8].TryGetProperty("com", out _));
    }

    [Fact]
    public void GenericCallsThroughHandles()
    {
        // Only Login comes first, so r[n] answers id n. Handles are numbered 1, 2, 3 … in creation
        // order. "gateway" gets 1, the settings object 2 and the customer 3. Arguments can refer
        // to objects as {"__handle__":n}, and string values such as "true" are converted to the
        // property type.
        var r = Talk(Login,
            """{"id":1,"cmd":"gateway"}""",
            """{"id":2,"cmd":"new","className":"clsgwayloginsettings"}""",
            """{"id":3,"cmd":"set","handle":2,"prop":"prpGWayDbAdministratieNaamSet","value":"Oefenadministratie"}""",
            """{"id":4,"cmd":"set","handle":2,"prop":"prpGWayAdmiUserNameSet","value":"oefen"}""",
            """{"id":5,"cmd":"set","handle":2,"prop":"prpGWayAdmiUserPasswordSet","value":"oefen"}""",
            """{"id":6,"cmd":"set","handle":2,"prop":"prpGWayDbTypeJetSet","value":"true"}""",
            """{"id":7,"cmd":"call","handle":1,"method":"mtdGWayAdmiOpenenViaLoginSettings","args":["0",{"__handle__":2}]}""",
            """{"id":8,"cmd":"new","className":"clsGWKlant"}""",
            """{"id":9,"cmd":"call","handle":3,"method":"mtdGWayKlantRead","args":["10"]}""",
            """{"id":10,"cmd":"get","handle":3,"prop":"prpGWayKlantNaamGet"}""",
            """{"id":11,"cmd":"getFields","handle":3,"fields":["prpGWayKlantEmailGet","bestaatNiet"]}""",
            """{"id":12,"cmd":"dump","handle":3}""",
            """{"id":13,"cmd":"call","handle":1,"method":"GetSettingsForOnlineAdministration","args":[1001]}""",
            """{"id":14,"cmd":"release","handle":3}""",
            """{"id":15,"cmd":"get","handle":3,"prop":"prpGWayKlantNaamGet"}""",
            """{"id":16,"cmd":"release","handle":99}""",
            """{"id":17,"cmd":"call","handle":1,"method":"mtdGWayAdmiOpenenViaLoginSettings","args":[0,{"__handle__":99}]}""");
        Assert.Equal(1, r[1].GetProperty("handle").GetInt32());
        Assert.Equal(2, r[2].GetProperty("handle").GetInt32());
        // r[3] to r[6] are the four set replies.
        Assert.All(r.Skip(3).Take(4), e => Assert.True(e.GetProperty("ok").GetBoolean()));
        // Opening the administration through the login-settings object held in handle 2 succeeds.
        Assert.True(r[7].GetProperty("value").GetBoolean());
        Assert.True(r[9].GetProperty("value").GetBoolean());
        Assert.Equal("Testklant", r[10].GetProperty("value").GetString());
        Assert.Equal("test@klant.example", r[11].GetProperty("values").GetProperty("prpGWayKlantEmailGet").GetString());
        // Here an unknown field gives null and does not fail the request.
        Assert.Equal(JsonValueKind.Null, r[11].GetProperty("values").GetProperty("bestaatNiet").ValueKind);
        Assert.Equal("clsGWKlant", r[12].GetProperty("className").GetString());
        Assert.Equal("Houten", r[12].GetProperty("fields").GetProperty("prpGWayKlantPlaatsGet").GetString());
        // A call that returns an object answers with a new handle; 4 is the next number after 3.
        // The numeric argument 1001 is accepted as well as strings.
        Assert.Equal(4, r[13].GetProperty("value").GetProperty("__handle__").GetInt32());
        Assert.True(r[14].GetProperty("ok").GetBoolean());
        // After release, handle 3 no longer resolves, and the error message names it.
        Assert.Contains("handle: 3", r[15].GetProperty("com").GetProperty("message").GetString());
        // Releasing an unknown handle is not an error.
        Assert.True(r[16].GetProperty("ok").GetBoolean());
        // An unknown handle inside call arguments fails with KeyNotFoundException.
        Assert.Equal("KeyNotFoundException", r[17].GetProperty("com").GetProperty("type").GetString());
    }

    [Fact]
    public void CloseAdminNeedsANewLoginAndShutdownEndsTheLoop()
    {
        // closeAdmin drops the earlier login as well. klant.read then fails with "Geen
        // administratie geopend." and openAdmin (id 3) returns opened false. shutdown is still
        // answered (r[5], id 4), but the ping after it gets no reply, which gives 6 replies in
        // all.
        var r = Talk(Login, Open,
            """{"id":1,"cmd":"closeAdmin"}""",
            """{"id":2,"cmd":"klant.read","klantId":"1"}""",
            """{"id":3,"cmd":"openAdmin","adminType":"Online","settings":{"administratieId":"1001"}}""",
            """{"id":4,"cmd":"shutdown"}""",
            """{"id":5,"cmd":"ping"}""");
        Assert.True(r[2].GetProperty("ok").GetBoolean());
        Assert.Equal("Geen administratie geopend.", r[3].GetProperty("com").GetProperty("message").GetString());
        Assert.False(r[4].GetProperty("opened").GetBoolean());
        Assert.Equal(4, r[5].GetProperty("id").GetInt32());
        Assert.Equal(6, r.Count);
        // A new process that gets only Login and then end of input answers once and exits with
        // code 0, so shutdown is not needed to stop.
        Assert.Single(Talk(Login));
    }

    [Fact]
    public void BadLinesAndUnknownCommands()
    {
        // "{bad" does not parse. "[1,2]" parses but is not an object, so it is also bad-json with
        // a null id. "fly" is unknown-cmd with its id echoed. handle "no" fails number conversion
        // with FormatException. The final ping shows processing goes on after every error.
        var r = Talk("{bad", "[1,2]", """{"id":"x","cmd":"fly"}""", """{"id":4,"cmd":"get","handle":"no"}""", """{"id":5,"cmd":"ping"}""");
        Assert.Equal("bad-json", r[0].GetProperty("error").GetString());
        Assert.Equal(JsonValueKind.Null, r[1].GetProperty("id").ValueKind);
        Assert.Equal("bad-json", r[1].GetProperty("error").GetString());
        Assert.Equal("unknown-cmd", r[2].GetProperty("error").GetString());
        Assert.Equal("x", r[2].GetProperty("id").GetString());
        Assert.Equal("FormatException", r[3].GetProperty("com").GetProperty("type").GetString());
        Assert.True(r[4].GetProperty("pong").GetBoolean());
    }
}
