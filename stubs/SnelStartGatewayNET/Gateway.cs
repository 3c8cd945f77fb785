// Stand-in for SnelStartGatewayNET.dll, the accounting program's gateway, which these machines lack.
// It holds only the members the gateway helper (part 003) calls, working on SnelStartGatewayData.xml beside it.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SnelStartGatewayNET
{
    internal static class GatewayData
    {
        private static XElement _root;

        public static XElement Root
        {
            get
            {
                if (_root == null)
                {
                    string dir = Path.GetDirectoryName(typeof(GatewayData).Assembly.Location);
                    _root = XElement.Load(Path.Combine(dir, "SnelStartGatewayData.xml"));
                }
                return _root;
            }
        }

        // The administration that is open for this process; customers are read from it.
        public static XElement OpenAdministratie;
    }

    public class clsGWayLoginResult
    {
        public bool Succeeded { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public class clsGWayLoginSettings
    {
        internal string AdministratieNaam, SqlServerName, AdmiUserName, AdmiUserPassword, SqlUserName, SqlPassword;
        internal bool DbTypeJet;

        public void prpGWayDbAdministratieNaamSet(string value) { AdministratieNaam = value; }
        public void prpGWayDbSqlServerNameSet(string value) { SqlServerName = value; }
        public void prpGWayAdmiUserNameSet(string value) { AdmiUserName = value; }
        public void prpGWayAdmiUserPasswordSet(string value) { AdmiUserPassword = value; }
        public void prpGWayDbTypeJetSet(bool value) { DbTypeJet = value; }
        public void prpGWayDbSqlUserNameSet(string value) { SqlUserName = value; }
        public void prpGWayDbSqlPasswordSet(string value) { SqlPassword = value; }
    }

    public class clsGWaySnelStart
    {
        private bool _loggedOn;

        public string prpGWayVersieSnelStartGet() { return (string)GatewayData.Root.Attribute("version"); }

        public bool IsLoggedOn() { return _loggedOn; }

        public clsGWayLoginResult LogIn(string username, string password, bool logOutOtherUsers)
        {
            _loggedOn = GatewayData.Root.Elements("user")
                .Any(u => (string)u.Attribute("name") == username && (string)u.Attribute("password") == password);
            return new clsGWayLoginResult
            {
                Succeeded = _loggedOn,
                ErrorMessage = _loggedOn ? null : "Gebruikersnaam of wachtwoord onjuist."
            };
        }

        public clsGWayLoginSettings GetSettingsForOnlineAdministration(string administratieId)
        {
            var admin = Find(a => (string)a.Attribute("id") == administratieId);
            var settings = new clsGWayLoginSettings();
            if (admin != null)
            {
                settings.AdministratieNaam = (string)admin.Attribute("naam");
                settings.SqlServerName = (string)admin.Attribute("server");
                settings.AdmiUserName = (string)admin.Attribute("admiUser");
                settings.AdmiUserPassword = (string)admin.Attribute("admiPassword");
            }
            return settings;
        }

        public bool mtdGWayAdmiOpenenViaLoginSettings(int windowHandle, clsGWayLoginSettings settings)
        {
            var admin = Find(a => (string)a.Attribute("naam") == settings.AdministratieNaam
                && (string)a.Attribute("admiUser") == settings.AdmiUserName
                && (string)a.Attribute("admiPassword") == settings.AdmiUserPassword);
            if (!_loggedOn || admin == null) return false;
            GatewayData.OpenAdministratie = admin;
            return true;
        }

        public void mtdGWayAdmiSluiten() { GatewayData.OpenAdministratie = null; }

        private static XElement Find(Func<XElement, bool> match)
        {
            return GatewayData.Root.Elements("administratie").FirstOrDefault(match);
        }
    }

    public class clsGWKlant
    {
        private XElement _current;

        // Reads the customer with this id; false when the open administration has none.
        public bool mtdGWayKlantRead(int klantId)
        {
            _current = Klanten().FirstOrDefault(k => (int)k.Attribute("id") == klantId);
            return _current != null;
        }

        // Moves to the customer after the current one in id order, or to the first when none was read.
        public bool mtdGWayKlantReadNext()
        {
            int after = _current == null ? int.MinValue : (int)_current.Attribute("id");
            var next = Klanten().Where(k => (int)k.Attribute("id") > after).OrderBy(k => (int)k.Attribute("id")).FirstOrDefault();
            if (next == null) return false;
            _current = next;
            return true;
        }

        public int prpGWayKlantIdGet() { return (int)Current.Attribute("id"); }
        public string prpGWayKlantNaamGet() { return (string)Current.Attribute("naam"); }
        public string prpGWayKlantPlaatsGet() { return (string)Current.Attribute("plaats"); }
        public string prpGWayKlantEmailGet() { return (string)Current.Attribute("email"); }

        private XElement Current
        {
            get
            {
                if (_current == null) throw new InvalidOperationException("Geen klant gelezen.");
                return _current;
            }
        }

        private static System.Collections.Generic.IEnumerable<XElement> Klanten()
        {
            if (GatewayData.OpenAdministratie == null) throw new InvalidOperationException("Geen administratie geopend.");
            return GatewayData.OpenAdministratie.Elements("klant");
        }
    }
}
