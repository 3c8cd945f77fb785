/*
 * Runs a line-based JSON bridge to a COM-style accounting gateway. Main reads one JSON object per
 * stdin line, Handle dispatches on its "cmd" value, and one JSON response goes back per line with
 * the request's id copied in. Gateway objects come from the COM registration or from the gateway
 * DLL found on disk, and they sit in an integer handle table so clients can name them in later
 * requests; Wrap and Resolve translate values in both directions. Get, Set, Call, CallCoerced and
 * CallCapturingByRef reach members by name, ignoring case and converting arguments. The session
 * object, customer cursor, loaded assembly and handle table are shared static state that only
 * CloseQuietly tears down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Raldelor.SnelstartGatewayHelper
{
    // Leest JSON-commando's regel voor regel uit stdin en voert ze uit op de SnelStart-gateway (SnelStartGatewayNET).
    internal static class Program
    {
        /// <summary>
        /// Used both as the COM ProgID prefix (New) and as the namespace of the classes looked up
        /// in the loaded DLL (GetGatewayTypeFromFile), so the two activation paths agree on class
        /// names.
        /// </summary>
        private const string ProgIdPrefix = "SnelStartGatewayNET";

        /// <summary>
        /// DeserializeObject yields Dictionary&lt;string, object&gt; for JSON objects and object[]
        /// for arrays, which is why requests, "fields" and "args" are cast to those types
        /// throughout.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Handle table shared by every command. Keys come from a pre-incremented counter, so the
        /// first handle is 1 and numbers are never reused; -1 stands for a null object.
        /// </summary>
        private static readonly Dictionary<int, object> _objects = new Dictionary<int, object>();
        private static int _nextHandle = 0;
        /// <summary>
        /// Created once by EnsureSs and registered under _ssHandle. ReleaseHandle refuses to free
        /// it, so only CloseQuietly ends it.
        /// </summary>
        private static object _ss;          // clsGWaySnelStart
        private static int _ssHandle = -1;
        /// <summary>
        /// Cursor object for the klant.* commands. It is kept outside the handle table, so generic
        /// get/set/call cannot reach it.
        /// </summary>
        private static object _klant;       // clsGWKlant

        /// <summary>
        /// IgnoreCase lets clients send member names in any casing; Static also lets static members
        /// be found through the same lookups.
        /// </summary>
        private const BindingFlags LookupFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase;

        private const string GatewayDllName = "SnelStartGatewayNET.dll";

        // De gateway zelf, geladen uit het bestand als de COM-registratie ontbreekt of faalt.
        private static Assembly _gatewayAssembly;

        // Per naam (type + methode): heeft een overload by-ref parameters?
        private static readonly Dictionary<string, bool> _byRefCache = new Dictionary<string, bool>();

        /// <summary>
        /// Returns 0 both at end of input and after "shutdown"; a failing command never ends the
        /// loop.
        /// </summary>
        private static int Main()
        {
            // The encoding is created without a byte-order mark, so the first response line is
            // plain JSON. AutoFlush pushes each response out at once, because the client waits for
            // it line by line.
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));

            string line;
            // ReadLine returns null when the input stream closes, which ends the loop and runs the
            // cleanup below.
            while ((line = stdin.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;

                Dictionary<string, object> req;
                try
                {
                    // A line that is valid JSON but not an object (an array, a bare number or null)
                    // fails this cast or the null test and lands in the catch below as "bad-json",
                    // with a null id because none could be read.
                    req = (Dictionary<string, object>)Json.DeserializeObject(line);
                    if (req == null) throw new FormatException("Geen JSON-object: " + line);
                }
                catch (Exception ex)
                {
                    stdout.WriteLine(Json.Serialize(Err(null, "bad-json", ex.Message)));
                    continue;
                }

                // The id is echoed unchanged whatever its JSON type; without one, the response
                // carries a null id.
                object id = req.ContainsKey("id") ? req["id"] : null;
                // A missing cmd becomes the empty string, which Handle answers with "unknown-cmd".
                string cmd = req.ContainsKey("cmd") ? Convert.ToString(req["cmd"]) : "";

                try
                {
                    // The id written here also replaces the null id that Err puts in
                    // unknown-command responses.
                    var resp = Handle(cmd, req);
                    resp["id"] = id;
                    stdout.WriteLine(Json.Serialize(resp));

                    // The loop breaks only after the response has been written, so the client
                    // still sees ok. Handle has already run CloseQuietly, and the second call
                    // after the loop finds nothing left to release.
                    if (cmd == "shutdown") break;
                }
                catch (Exception ex)
                {
                    // Any exception from a command, not only COM errors, is reported in the "com"
                    // error shape rather than with an error code string.
                    var resp = ComErr(id, ex);
                    stdout.WriteLine(Json.Serialize(resp));
                }
            }

            CloseQuietly();
            return 0;
        }

        // ---------------- commandoregistratie ----------

        private static Dictionary<string, object> Handle(string cmd, Dictionary<string, object> req)
        {
            // Each case returns a dictionary that Ok or Err has marked. Exceptions are left to
            // propagate to Main, which turns them into ComErr responses.
            switch (cmd)
            {
                // ---- basis ----
                case "ping":
                    return Ok(new Dictionary<string, object> { { "pong", true } });

                // Diagnose: lokaliseert de gateway zonder hem te laden.
                case "locate":
                {
                    // FindGatewayDll appends every directory it tries, in order, up to and
                    // including the first one that holds the DLL.
                    var searched = new List<string>();
                    string dll = FindGatewayDll(searched);
                    // Only checks whether the class is registered; no instance is created, so the
                    // gateway stays unloaded.
                    bool progId = TypeFromProgId(ProgIdPrefix + ".clsGWaySnelStart") != null;
                    return Ok(new Dictionary<string, object>
                    {
                        { "progIdRegistered", progId },
                        { "dll", dll },
                        { "searched", searched }
                    });
                }

                case "version":
                    EnsureSs();
                    return Ok(new Dictionary<string, object> { { "version", Call(_ss, "prpGWayVersieSnelStartGet") } });

                case "login":
                {
                    EnsureSs();
                    // An existing session is reused as it is, and the credentials in the request
                    // are then ignored.
                    bool already = Convert.ToBoolean(Call(_ss, "IsLoggedOn"));
                    if (!already)
                    {
                        object loginResult;
                        try
                        {
                            // The three-argument form is tried first. When no overload fits,
                            // CallCoerced throws MissingMethodException, a MissingMemberException,
                            // which sends the request to the two-argument form below.
                            loginResult = Call(_ss, "LogIn",
                                Str(req, "username"), Str(req, "password"),
                                Bool(req, "logOutOtherUsers", true));
                        }
                        catch (MissingMemberException)
                        {
                            loginResult = Call(_ss, "Login", Str(req, "username"), Str(req, "password"));
                        }

                        bool succeeded = false;
                        string loginError = null;
                        try
                        {
                            // The result object is read by property name. Any failure here is
                            // swallowed, leaving succeeded false and no error message.
                            succeeded = Convert.ToBoolean(Get(loginResult, "Succeeded"));
                            if (!succeeded) loginError = Convert.ToString(Get(loginResult, "ErrorMessage"));
                        }
                        catch (Exception) { }

                        // IsLoggedOn is queried again after the attempt, and that value, not
                        // Succeeded, decides ok. For example, Succeeded false with IsLoggedOn true
                        // gives ok true and succeeded false.
                        already = Convert.ToBoolean(Call(_ss, "IsLoggedOn"));
                        var loginExtra = Ok(new Dictionary<string, object> { { "loggedOn", already }, { "succeeded", succeeded } });
                        if (!already)
                        {
                            loginExtra["ok"] = false;
                            if (loginError != null) loginExtra["errorMessage"] = loginError;
                        }
                        return loginExtra;
                    }
                    return Ok(new Dictionary<string, object> { { "loggedOn", already }, { "succeeded", true } });
                }

                case "openAdmin":
                {
                    EnsureSs();
                    // "settings" must be present and a JSON object; otherwise the cast or the
                    // lookup throws and the client gets a ComErr response.
                    var s = (Dictionary<string, object>)req["settings"];
                    object settings;
                    string adminType = Str(req, "adminType");

                    // Matched without regard to case; any other value, including a missing
                    // adminType, takes the local-database path.
                    if (string.Equals(adminType, "Online", StringComparison.OrdinalIgnoreCase))
                    {
                        settings = Call(_ss, "GetSettingsForOnlineAdministration",
                            Convert.ToString(s["administratieId"]));
                    }
                    else
                    {
                        settings = New("clsGWayLoginSettings");
                        Set(settings, "prpGWayDbAdministratieNaamSet", s["administratie"]);
                        Set(settings, "prpGWayDbSqlServerNameSet", s["server"]);
                        Set(settings, "prpGWayAdmiUserNameSet", s["admiUserName"]);
                        Set(settings, "prpGWayAdmiUserPasswordSet", s["admiUserPassword"]);
                        // dbTypeJet is optional and defaults to false.
                        Set(settings, "prpGWayDbTypeJetSet", s.ContainsKey("dbTypeJet") ? Convert.ToBoolean(s["dbTypeJet"]) : false);
                        // SQL credentials are set only when sqlUserName is present and not null;
                        // sqlPassword must then also be present, or the lookup throws.
                        if (s.ContainsKey("sqlUserName") && s["sqlUserName"] != null)
                        {
                            Set(settings, "prpGWayDbSqlUserNameSet", s["sqlUserName"]);
                            Set(settings, "prpGWayDbSqlPasswordSet", s["sqlPassword"]);
                        }
                    }

                    // The literal 0 is passed as the first argument; Call converts it if the
                    // member's parameter needs another type.
                    bool opened = Convert.ToBoolean(Call(_ss, "mtdGWayAdmiOpenenViaLoginSettings", 0, settings));
                    var openExtra = Ok(new Dictionary<string, object> { { "opened", opened } });
                    // A failed open sets ok to false but adds no error text; the client reads
                    // "opened".
                    if (!opened) openExtra["ok"] = false;
                    return openExtra;
                }

                // ---- klant (lezen + alle prpGWayKlant* -attributen) ----
                case "klant.read":
                    // Each read replaces _klant with a fresh object; the previous one is only
                    // dropped, not released here.
                    _klant = New("clsGWKlant");
                    bool found = Convert.ToBoolean(Call(_klant, "mtdGWayKlantRead", Str(req, "klantId")));
                    return Ok(new Dictionary<string, object> { { "found", found } });

                case "klant.readNext":
                    // Without a prior read, readNext runs on a freshly created customer object.
                    if (_klant == null)
                    {
                        _klant = New("clsGWKlant");
                    }
                    bool hasNext = Convert.ToBoolean(Call(_klant, "mtdGWayKlantReadNext"));
                    return Ok(new Dictionary<string, object> { { "hasNext", hasNext } });

                case "klant.getFields":
                {
                    // Values are returned as read, without Wrap, so gateway objects and dates go
                    // straight to the serializer.
                    if (_klant == null) throw new InvalidOperationException("Geen klant geopend (roep eerst klant.read/readNext).");
                    // "fields" must be a JSON array of names; if it is missing, the lookup throws.
                    object[] names = (object[])req["fields"];
                    var fields = new Dictionary<string, object>();
                    foreach (var n in names)
                    {
                        string name = Convert.ToString(n);
                        fields[name] = Get(_klant, name);
                    }
                    return Ok(new Dictionary<string, object> { { "values", fields } });
                }

                // ---- algemene gateway-aanroepen (gebruikt door de connector) ----
                case "gateway":
                    // Returns the same handle on every call until CloseQuietly resets the session.
                    EnsureSs();
                    return Ok(new Dictionary<string, object> { { "handle", _ssHandle } });

                case "new":
                    // Register gives -1 if creation returned null; a failed creation throws
                    // instead.
                    return Ok(new Dictionary<string, object> { { "handle", Register(New(Str(req, "className"))) } });

                case "get":
                {
                    object obj = HandleArg(req);
                    return Ok(new Dictionary<string, object> { { "value", Wrap(Get(obj, Str(req, "prop"))) } });
                }

                case "getFields":
                {
                    object obj = HandleArg(req);
                    // Unlike klant.getFields, a field that cannot be read becomes null here
                    // instead of failing the whole request.
                    object[] props = req.ContainsKey("fields") ? (object[])req["fields"] : new object[0];
                    var fields = new Dictionary<string, object>();
                    foreach (var p in props)
                    {
                        string name = Convert.ToString(p);
                        try { fields[name] = Wrap(Get(obj, name)); }
                        catch (Exception) { fields[name] = null; }
                    }
                    return Ok(new Dictionary<string, object> { { "values", fields } });
                }

                // Inventariseer alle leesbare attributen van een handle.
                case "dump":
                {
                    object obj = HandleArg(req);
                    var type = obj.GetType();
                    var fields = new Dictionary<string, object>();

                    // Indexed properties are skipped because they cannot be read without
                    // arguments; properties that throw are left out.
                    foreach (var pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (!pi.CanRead || pi.GetIndexParameters().Length > 0) continue;
                        try { fields[pi.Name] = Wrap(pi.GetValue(obj, null)); }
                        catch (Exception) { }
                    }

                    // Parameterless methods shaped like prp…Get are added next; a name already
                    // filled by a property is not read again.
                    foreach (var mi in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (mi.GetParameters().Length > 0) continue;
                        if (mi.ReturnType == typeof(void)) continue;
                        if (!mi.Name.StartsWith("prp", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!mi.Name.EndsWith("Get", StringComparison.OrdinalIgnoreCase)) continue;
                        if (fields.ContainsKey(mi.Name)) continue;
                        try { fields[mi.Name] = Wrap(mi.Invoke(obj, null)); }
                        catch (Exception) { }
                    }

                    return Ok(new Dictionary<string, object> { { "className", type.Name }, { "fields", fields } });
                }

                case "set":
                {
                    object obj = HandleArg(req);
                    // The value goes through Resolve, so handle and byte markers arrive as real
                    // objects; a missing value is set as null.
                    Set(obj, Str(req, "prop"), Resolve(req.ContainsKey("value") ? req["value"] : null));
                    return Ok(new Dictionary<string, object>());
                }

                case "call":
                {
                    object obj = HandleArg(req);
                    // Each argument is resolved separately; arrays nested inside an argument are
                    // passed on without resolving.
                    object[] args = req.ContainsKey("args") ? (object[])req["args"] : new object[0];
                    var resolved = new object[args.Length];
                    for (int i = 0; i < args.Length; i++) resolved[i] = Resolve(args[i]);
                    return Ok(new Dictionary<string, object>
                    {
                        // Bij een aanroep met by-ref parameters een lijst van retourwaarde + uitvoerparameters.
                        { "value", CallToWire(obj, Str(req, "method"), resolved) }
                    });
                }

                case "release":
                    // An unknown handle is ignored, so releasing twice is harmless.
                    ReleaseHandle(Convert.ToInt32(req["handle"]));
                    return Ok(new Dictionary<string, object>());

                // ---- lifecycle ----
                case "closeAdmin":
                    // Ends the whole session, not only the administration: every handle becomes
                    // invalid, and the next command that needs the gateway builds a new one
                    // through EnsureSs.
                    CloseQuietly();
                    return Ok(new Dictionary<string, object>());

                case "shutdown":
                    CloseQuietly();
                    return Ok(new Dictionary<string, object>());

                default:
                    // The null id is overwritten with the request id in Main.
                    return Err(null, "unknown-cmd", "Onbekend commando: " + cmd);
            }
        }

        // ---------------- COM helpers ----

        private static object New(string clsName)
        {
            string progId = ProgIdPrefix + "." + clsName;

            // With RALDELOR_SNELSTART_SKIP_PROGID=1 the COM registration is always skipped and the
            // gateway is loaded from the file.
            Type type = Environment.GetEnvironmentVariable("RALDELOR_SNELSTART_SKIP_PROGID") == "1"
                ? null
                : TypeFromProgId(progId);

            // Once the DLL has been loaded from file, the registration is never used again, so all
            // later objects come from that same assembly.
            if (type != null && _gatewayAssembly == null)
            {
                try
                {
                    // A registered class that cannot be created is logged to stderr, and the code
                    // falls through to loading from file.
                    return Activator.CreateInstance(type);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("SnelStart-gateway via de COM-registratie aanmaken mislukt (" + ex.GetType().Name + ": " + ex.Message + "); terugval op het bestand");
                }
            }

            // Throws a COMException when neither the DLL nor the class in it can be found.
            return Activator.CreateInstance(GetGatewayTypeFromFile(clsName));
        }

        // A runtime without COM activation (mono) throws instead of answering null: no COM registration.
        private static Type TypeFromProgId(string progId)
        {
            // Passing false makes an unregistered ProgID give null rather than throw.
            try { return Type.GetTypeFromProgID(progId, false); }
            catch (NotImplementedException) { return null; }
        }

        private static Type GetGatewayTypeFromFile(string clsName)
        {
            // The DLL is searched for and loaded only once; later calls reuse _gatewayAssembly.
            if (_gatewayAssembly == null)
            {
                var searched = new List<string>();
                string dll = FindGatewayDll(searched);
                if (dll == null)
                {
                    throw new COMException(
                        "SnelStart-gateway niet gevonden: geen COM-registratie van " +
                        ProgIdPrefix + " en geen " + GatewayDllName + " in: " + string.Join("; ", searched),
                        unchecked((int)0x80040154));
                }

                // Afhankelijke assemblies van de gateway worden in de map van de gateway zelf gezocht.
                string gatewayDir = Path.GetDirectoryName(dll);
                // The handler stays attached for the life of the process and serves every later
                // failed assembly lookup.
                AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => ResolveFromDirectory(gatewayDir, args);

                _gatewayAssembly = Assembly.LoadFrom(dll);
                Console.Error.WriteLine("SnelStart-gateway zonder COM-registratie geladen uit " + dll);
            }

            var type = _gatewayAssembly.GetType(ProgIdPrefix + "." + clsName, false, true);
            if (type == null)
            {
                throw new COMException("Klasse " + clsName + " niet gevonden in " + _gatewayAssembly.Location, unchecked((int)0x80040154));
            }
            return type;
        }

        private static Assembly ResolveFromDirectory(string directory, ResolveEventArgs args)
        {
            // A request named "Foo, Version=…, Culture=neutral" maps to "<gateway dir>\Foo.dll".
            // Returning null leaves the lookup unresolved by this handler.
            string path = Path.Combine(directory, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }

        // Zoekt SnelStartGatewayNET.dll via het register, de uninstall-gegevens, AppData/Local en Program Files (x86).
        private static string FindGatewayDll(List<string> searched)
        {
            // Candidates are tried in the order they are added, and the first directory holding
            // the DLL wins: install-directory values (current user, then machine), uninstall
            // entries, local application-data folders, then the fixed Program Files path.
            var candidates = new List<string>();

            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                AddRegistryValue(candidates, hive, @"SOFTWARE\SnelStart\v12", "InstallDir");
            }
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                AddUninstallLocations(candidates, hive);
            }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Each matching subfolder of local application data is added as it is;
            // FindGatewayDllIn then looks inside it and in its app-* subfolders.
            if (Directory.Exists(localAppData))
            {
                foreach (string dir in SafeGetDirectories(localAppData, "SnelStart*"))
                {
                    candidates.Add(dir);
                }
            }

            // Added whether or not it exists; FindGatewayDllIn skips missing directories.
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SnelStart", "V1200"));

            foreach (string dir in candidates)
            {
                // Every examined directory is recorded, even empty or missing ones, so the
                // not-found message lists the whole search.
                searched.Add(dir);
                string dll = FindGatewayDllIn(dir);
                if (dll != null) return dll;
            }
            return null;
        }

        // Het bestand in de map zelf, of in een app-<versie>-submap; daarvan de nieuwste versie.
        private static string FindGatewayDllIn(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return null;

            string direct = Path.Combine(directory, GatewayDllName);
            // bestVersion stays null here, so any app-* subfolder that holds the DLL replaces the
            // file found directly in the folder.
            string best = File.Exists(direct) ? direct : null;
            Version bestVersion = null;

            foreach (string sub in SafeGetDirectories(directory, "app-*"))
            {
                string dll = Path.Combine(sub, GatewayDllName);
                if (!File.Exists(dll)) continue;

                Version v;
                // Versions compare numerically: app-1.2.10 beats app-1.2.9. An unparsable suffix
                // counts as 0.0, and on a tie the first folder found is kept because the test is a
                // strict greater-than.
                if (!Version.TryParse(Path.GetFileName(sub).Substring("app-".Length), out v)) v = new Version(0, 0);
                if (bestVersion == null || v > bestVersion)
                {
                    bestVersion = v;
                    best = dll;
                }
            }
            return best;
        }

        private static void AddRegistryValue(List<string> directories, RegistryHive hive, string keyPath, string valueName)
        {
            try
            {
                // The 32-bit registry view is opened, so on 64-bit Windows the values are read
                // from the 32-bit view.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    // A missing key or a value that is not a string is ignored.
                    string value = key == null ? null : key.GetValue(valueName) as string;
                    if (!string.IsNullOrEmpty(value)) directories.Add(value);
                }
            }
            catch (Exception ex)
            {
                // A registry failure is only logged, so the search goes on with the other sources.
                Console.Error.WriteLine("Register " + hive + @"\" + keyPath + " niet leesbaar: " + ex.Message);
            }
        }

        // InstallLocation van elke geïnstalleerde toepassing waarvan de weergavenaam SnelStart bevat.
        private static void AddUninstallLocations(List<string> directories, RegistryHive hive)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
                using (RegistryKey uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstall == null) return;

                    foreach (string subName in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey key = uninstall.OpenSubKey(subName))
                        {
                            string displayName = key == null ? null : key.GetValue("DisplayName") as string;
                            string location = key == null ? null : key.GetValue("InstallLocation") as string;
                            // The display name must contain the vendor name without regard to
                            // case, and the entry must have a non-empty install location.
                            if (displayName != null && displayName.IndexOf("SnelStart", StringComparison.OrdinalIgnoreCase) >= 0 && !string.IsNullOrEmpty(location))
                            {
                                directories.Add(location);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Uninstall-gegevens in " + hive + " niet leesbaar: " + ex.Message);
            }
        }

        private static string[] SafeGetDirectories(string directory, string pattern)
        {
            try
            {
                return Directory.GetDirectories(directory, pattern);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Map " + directory + " niet leesbaar: " + ex.Message);
                // An unreadable folder yields no subfolders, so the search carries on.
                return new string[0];
            }
        }

        /// <summary>
        /// Creates the session object on first need and registers it, so the "gateway" command can
        /// hand out its handle.
        /// </summary>
        private static void EnsureSs()
        {
            if (_ss == null)
            {
                _ss = New("clsGWaySnelStart");
                _ssHandle = Register(_ss);
            }
        }

        /// <summary>
        /// Registering the same object again gives it a new handle, and Wrap registers every object
        /// it returns, so repeated reads give separate handles.
        /// </summary>
        private static int Register(object obj)
        {
            if (obj == null) return -1;
            int handle = ++_nextHandle;
            _objects[handle] = obj;
            return handle;
        }

        /// <summary>
        /// A missing "handle" key throws from the dictionary lookup; an unknown number throws
        /// InvalidOperationException.
        /// </summary>
        private static object HandleArg(Dictionary<string, object> req)
        {
            int handle = Convert.ToInt32(req["handle"]);
            object obj;
            if (!_objects.TryGetValue(handle, out obj)) throw new InvalidOperationException("Onbekend object-handle: " + handle);
            return obj;
        }

        /// <summary>
        /// Removes the handle, then frees the COM object only if it is not the session object and
        /// no other handle still points to it.
        /// </summary>
        private static void ReleaseHandle(int handle)
        {
            object obj;
            if (_objects.TryGetValue(handle, out obj))
            {
                _objects.Remove(handle);
                // The gateway and an object that another handle still holds share one COM wrapper
                // with their other users, so they stay alive until CloseQuietly.
                try { if (obj != null && obj != _ss && !_objects.ContainsValue(obj) && Marshal.IsComObject(obj)) Marshal.FinalReleaseComObject(obj); }
                catch { }
            }
        }

        /// <summary>
        /// The markers mirror Wrap's output, so clients can send back values exactly as they
        /// received them. An unknown handle inside a marker throws KeyNotFoundException.
        /// </summary>
        private static object Resolve(object arg)
        {
            var d = arg as Dictionary<string, object>;
            if (d != null && d.ContainsKey("__handle__")) return _objects[Convert.ToInt32(d["__handle__"])];
            if (d != null && d.ContainsKey("__bytes__")) return Convert.FromBase64String(Convert.ToString(d["__bytes__"]));
            return arg;
        }

        // Gateway-objecten als handle, datum/tijd als tekst, binaire gegevens in hun eigen markering,
        // scalairen (decimaal, geheel, tekst, logisch) zonder tussenkomst.
        private static object Wrap(object result)
        {
            // Checks run in this order: null, plain scalars, dates as invariant "yyyy-MM-dd
            // HH:mm:ss" text, bytes as base64, one-dimensional arrays element by element, enums,
            // other primitives, and a handle for anything else.
            if (result == null) return null;
            if (result is string || result is bool || result is decimal) return result;
            if (result is DateTime)
                return ((DateTime)result).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            if (result is byte[])
                return new Dictionary<string, object> { { "__bytes__", Convert.ToBase64String((byte[])result) } };

            Array arr = result as Array;
            // Arrays with more than one dimension skip this branch and end up as a handle.
            if (arr != null && arr.Rank == 1)
            {
                var list = new object[arr.Length];
                for (int i = 0; i < arr.Length; i++) list[i] = Wrap(arr.GetValue(i));
                return list;
            }

            Type type = result.GetType();
            // Enums are sent as their numeric value.
            if (type.IsEnum) return Convert.ToInt64(result);
            // Other primitives, such as int, long or double, pass unchanged to the serializer.
            if (type.IsPrimitive) return result;

            // A new handle every time, even for an object that is already registered.
            return new Dictionary<string, object> { { "__handle__", Register(result) } };
        }

        /// <summary>
        /// Tries a property first and then, if no member was found, a parameterless method of that
        /// name, so prp…Get methods can be read like properties.
        /// </summary>
        private static object Get(object com, string name)
        {
            try
            {
                return com.GetType().InvokeMember(name, LookupFlags | BindingFlags.GetProperty, null, com, null);
            }
            catch (MissingMemberException)
            {
                return com.GetType().InvokeMember(name, LookupFlags | BindingFlags.InvokeMethod, null, com, null);
            }
        }

        /// <summary>
        /// Four attempts in turn: a writable property set with a converted value, an InvokeMember
        /// property set, a one-argument method such as the prp…Set members used by openAdmin, and
        /// finally an overload search with conversion.
        /// </summary>
        private static void Set(object com, string name, object val)
        {
            // Eerst de waarde omzetten naar het daadwerkelijke type van de eigenschap,
            // daarna pas InvokeMember.
            PropertyInfo pi = FindWritableProperty(com.GetType(), name);
            // If the converted set throws for any reason, the raw value is tried through the later
            // paths.
            if (pi != null)
            {
                try
                {
                    pi.SetValue(com, CoerceValue(val, pi.PropertyType), null);
                    return;
                }
                catch (Exception) { }
            }

            try
            {
                com.GetType().InvokeMember(name, BindingFlags.SetProperty | LookupFlags, null, com, new object[] { val });
                return;
            }
            catch (MissingMemberException) { }

            try
            {
                com.GetType().InvokeMember(name, BindingFlags.InvokeMethod | LookupFlags, null, com, new object[] { val });
                return;
            }
            catch (MissingMemberException) { }

            // Throws MissingMethodException listing the available overloads when nothing fits.
            CallCoerced(com, name, new[] { val });
        }

        private static object Call(object com, string name, params object[] args)
        {
            try
            {
                // The default binder is tried first; only a member that cannot be found falls
                // through to the manual conversion below.
                return com.GetType().InvokeMember(name, LookupFlags | BindingFlags.InvokeMethod, null, com, args);
            }
            catch (MissingMemberException)
            {
                // Los het lid zelf op en zet de argumenten handmatig om.
                return CallCoerced(com, name, args);
            }
        }

        // Zoekt op naam een overload waarvan de parameters de gegeven argumenten kunnen opnemen
        // (overige parameters optioneel) en zet de argumenten om naar de parametertypes.
        private static object CallCoerced(object com, string name, object[] args)
        {
            // Walks every public instance method with a matching name, ignoring case, and collects
            // their signatures for the error message.
            var candidates = new List<string>();
            MethodInfo fallback = null;
            object[] fallbackArgs = null;

            foreach (MethodInfo m in com.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) continue;

                ParameterInfo[] ps = m.GetParameters();
                candidates.Add(DescribeSignature(m));
                // A method with fewer parameters than arguments cannot take them all and is
                // skipped.
                if (ps.Length < args.Length) continue;

                // Every parameter after the supplied arguments must be optional, or the overload
                // is skipped.
                bool tailOptional = true;
                for (int i = args.Length; i < ps.Length; i++)
                {
                    if (!ps[i].IsOptional) { tailOptional = false; break; }
                }
                if (!tailOptional) continue;

                object[] built = new object[ps.Length];
                try
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        // Null and already-compatible values pass through, enums use ToObject, and
                        // others use invariant ChangeType; for example, JSON 5 becomes a decimal
                        // and "12" becomes an Int32. A conversion that fails skips this overload.
                        built[i] = args[i] == null || ps[i].ParameterType.IsInstanceOfType(args[i])
                            ? args[i]
                            : ps[i].ParameterType.IsEnum
                                ? Enum.ToObject(ps[i].ParameterType, args[i])
                                : Convert.ChangeType(args[i], ps[i].ParameterType, CultureInfo.InvariantCulture);
                    }
                    for (int i = args.Length; i < ps.Length; i++)
                    {
                        // Unsupplied optional parameters get their declared default, or
                        // Type.Missing when none is declared.
                        built[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : Type.Missing;
                    }
                }
                catch (Exception) { continue; }

                // Gelijk in aantal ligt de keuze vast; anders de eerste die past bewaren.
                if (ps.Length == args.Length)
                {
                    // An overload whose parameter count equals the argument count is invoked at
                    // once; the first such match in GetMethods order wins.
                    return m.Invoke(com, BindingFlags.OptionalParamBinding, null, built, CultureInfo.InvariantCulture);
                }
                // Only the first overload that fits with extra optional parameters is kept. With
                // one argument and overloads (x, y = default) and (x, y = default, z = default),
                // the first is used.
                if (fallback == null)
                {
                    fallback = m;
                    fallbackArgs = built;
                }
            }

            if (fallback != null)
            {
                return fallback.Invoke(com, BindingFlags.OptionalParamBinding, null, fallbackArgs, CultureInfo.InvariantCulture);
            }

            // All same-named signatures are listed, including those rejected by count or
            // conversion.
            string detail = candidates.Count > 0
                ? "; beschikbare overloads: " + string.Join(" | ", candidates)
                : "; geen methode met die naam gevonden";
            throw new MissingMethodException(com.GetType().FullName + "." + name + " (geen overload gevonden die past bij de meegegeven argumenten" + detail + ")");
        }

        private static string DescribeSignature(MethodInfo method)
        {
            var parts = new List<string>();
            foreach (ParameterInfo p in method.GetParameters())
            {
                // Yields text such as "Name(String, Boolean (optioneel))".
                parts.Add(p.ParameterType.Name + (p.IsOptional ? " (optioneel)" : ""));
            }
            return method.Name + "(" + string.Join(", ", parts) + ")";
        }

        // Aanroepresultaat naar de draad: heeft de methode by-ref parameters, dan worden retourwaarde
        // en uitvoerparameters als lijst teruggegeven; anders alleen de retourwaarde.
        private static object CallToWire(object com, string name, object[] args)
        {
            // The check covers all overloads of that name, so if any one has a by-ref parameter,
            // every call of that name goes through CallCapturingByRef.
            if (MethodHasByRef(com.GetType(), name)) return CallCapturingByRef(com, name, args);
            return Wrap(Call(com, name, args));
        }

        private static bool MethodHasByRef(Type type, string name)
        {
            // The key uses the name as the client sent it, so spellings that differ only in case
            // are cached separately with the same answer.
            string cacheKey = type.FullName + "|" + name;
            bool cached;
            if (_byRefCache.TryGetValue(cacheKey, out cached)) return cached;

            bool any = false;
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (ParameterInfo p in m.GetParameters())
                {
                    if (!p.ParameterType.IsByRef) continue;
                    any = true;
                    break;
                }
                if (any) break;
            }

            _byRefCache[cacheKey] = any;
            return any;
        }

        // Roept de gekozen overload aan en geeft de retourwaarde (indien niet void) gevolgd door de by-ref-waarden terug.
        private static object CallCapturingByRef(object com, string name, object[] args)
        {
            MethodInfo method;
            object[] callArgs;
            if (!ResolveOverloadByRef(com.GetType(), name, args, out method, out callArgs))
            {
                // With no overload matching the non-out argument count, the call falls back to the
                // ordinary path and returns a plain value, not a list.
                return Wrap(Call(com, name, args));
            }

            // Reflection writes by-ref results back into callArgs, which the loop below reads.
            object result = method.Invoke(com, callArgs);
            ParameterInfo[] ps = method.GetParameters();
            var outputs = new List<object>();
            for (int i = 0; i < ps.Length; i++)
            {
                // Collects both ref and out parameters, in declaration order.
                if (ps[i].ParameterType.IsByRef) outputs.Add(Wrap(callArgs[i]));
            }
            // The by-ref overload chosen here may have no by-ref parameters of its own; then only
            // the return value is sent.
            if (outputs.Count == 0) return Wrap(result);

            var list = new List<object>();
            // For bool M(string s, out int n) called with ["x"], the reply is [returnValue, n]; a
            // void method gives just [n].
            if (method.ReturnType != typeof(void)) list.Add(Wrap(result));
            list.AddRange(outputs);
            return list.ToArray();
        }

        // Kiest de eerste overload waarvan het aantal niet-out-parameters gelijk is aan het aantal argumenten
        // en de argumenten om te zetten zijn; out-parameters van een waardetype krijgen een standaardwaarde.
        private static bool ResolveOverloadByRef(Type type, string name, object[] args, out MethodInfo chosen, out object[] callArgs)
        {
            chosen = null;
            callArgs = null;

            foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) continue;

                ParameterInfo[] ps = m.GetParameters();
                var inParamIndices = new List<int>();
                for (int i = 0; i < ps.Length; i++)
                {
                    // Ref parameters count as inputs and take an argument; only out parameters are
                    // left for the method to fill.
                    if (!ps[i].IsOut) inParamIndices.Add(i);
                }
                // For (string a, ref int b, out string c), exactly two arguments are needed.
                if (inParamIndices.Count != args.Length) continue;

                var built = new object[ps.Length];
                bool ok = true;
                for (int k = 0; k < inParamIndices.Count; k++)
                {
                    int idx = inParamIndices[k];
                    Type t = ps[idx].ParameterType.IsByRef ? ps[idx].ParameterType.GetElementType() : ps[idx].ParameterType;
                    try { built[idx] = CoerceValue(args[k], t); }
                    catch (Exception) { ok = false; break; }
                }
                if (!ok) continue;

                for (int i = 0; i < ps.Length; i++)
                {
                    if (built[i] != null || !ps[i].IsOut) continue;
                    Type t = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                    // Unfilled out parameters start as the type's default, for example 0 for an
                    // int and null for a string.
                    built[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
                }

                chosen = m;
                callArgs = built;
                return true;
            }

            return false;
        }

        private static object CoerceValue(object val, Type targetType)
        {
            // Null and values that already fit pass unchanged; otherwise enums come from their
            // underlying value and everything else uses invariant ChangeType, which throws when it
            // cannot convert.
            if (val == null || targetType.IsInstanceOfType(val)) return val;
            if (targetType.IsEnum) return Enum.ToObject(targetType, val);
            return Convert.ChangeType(val, targetType, CultureInfo.InvariantCulture);
        }

        // Een toekenningsbare exemplaareigenschap van exact de opgegeven naam, ongeacht hoofdlettergebruik.
        private static PropertyInfo FindWritableProperty(Type type, string name)
        {
            // The first writable, non-indexed property whose name matches, ignoring case, is
            // returned; null sends Set to its InvokeMember attempts.
            foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (pi.CanWrite && pi.GetIndexParameters().Length == 0 && string.Equals(pi.Name, name, StringComparison.OrdinalIgnoreCase))
                    return pi;
            }
            return null;
        }

        private static void CloseQuietly()
        {
            try
            {
                // Errors from closing the administration are ignored so that the release steps
                // below still run.
                if (_ss != null) Call(_ss, "mtdGWayAdmiSluiten");
            }
            catch { }
            // Every registered COM object is fully released, including the session object, which
            // is also in the table.
            foreach (var obj in _objects.Values)
            {
                try { if (obj != null && Marshal.IsComObject(obj)) Marshal.FinalReleaseComObject(obj); }
                catch { }
            }
            // Clearing the table leaves earlier handle numbers unknown, while the counter keeps
            // rising.
            _objects.Clear();
            _ssHandle = -1;
            // The customer cursor is not in the table, so it is released separately; both fields
            // end up null, so EnsureSs will create a fresh session.
            ReleaseQuietly(ref _klant);
            ReleaseQuietly(ref _ss);
        }

        private static void ReleaseQuietly(ref object com)
        {
            // Release failures are swallowed, and the field is nulled either way.
            try { if (com != null && Marshal.IsComObject(com)) Marshal.FinalReleaseComObject(com); }
            catch { }
            com = null;
        }

        // ---------------- protocol-helpers ----------

        private static Dictionary<string, object> Ok(Dictionary<string, object> extra)
        {
            // Marks and returns the same dictionary, so callers can still set ok to false
            // afterwards, as login and openAdmin do.
            extra["ok"] = true;
            return extra;
        }

        private static Dictionary<string, object> Err(object id, string code, string message)
        {
            // Carries a short code string ("bad-json", "unknown-cmd") in "error", unlike the "com"
            // shape of ComErr.
            return new Dictionary<string, object> { { "id", id }, { "ok", false }, { "error", code }, { "message", message } };
        }

        private static Dictionary<string, object> ComErr(object id, Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            // Reflection wraps exceptions thrown inside invoked members, so the loop above unwraps
            // them to report the real one. A COMException gives its own HRESULT here.
            int hr = Marshal.GetHRForException(ex);
            return new Dictionary<string, object>
            {
                { "id", id },
                { "ok", false },
                { "com", new Dictionary<string, object>
                    {
                        { "hresult", hr },
                        { "message", ex.Message },
                        { "source", ex.Source },
                        { "type", ex.GetType().Name }
                    }
                }
            };
        }

        /// <summary>
        /// Returns null when the key is missing; numbers become invariant text, so 1.5 becomes
        /// "1.5".
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k) { return d.ContainsKey(k) ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : null; }
        /// <summary>
        /// Convert.ToBoolean accepts JSON booleans and the strings "true" or "false"; other values
        /// throw.
        /// </summary>
        private static bool Bool(Dictionary<string, object> d, string k, bool def) { return d.ContainsKey(k) ? Convert.ToBoolean(d[k]) : def; }
    }
}
