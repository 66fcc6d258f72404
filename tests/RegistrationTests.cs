/*
 * Tests the RegistrationExtension against a local LicenseServer that refuses every request with a
 * known code. A class fixture owns that server, so one server is shared by all the tests in this
 * class. The constructor gives each test a new organisation with an app module, two users and an
 * organisation record. Refused sends an action, expects the refusal message, and reads back the
 * single request the server received to check the organisation and version details. The remaining
 * tests cover status checks and the messages for missing configuration.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using PowerMarketingAutomation.Host;
using TelriNia.Xrm.Common;
using Xunit;

namespace PowerMarketingAutomation.Tests
{
    /// <summary>
    /// xUnit creates the Server fixture once for the class and disposes it after the last test,
    /// while this class is built anew for every test.
    /// </summary>
    public class RegistrationTests : IClassFixture<RegistrationTests.Server>
    {
        public class Server : IDisposable
        {
            public LicenseServer Licence { get; } = new LicenseServer();

            public void Dispose() => Licence.Dispose();
        }

        /// <summary>
        /// The server is shared, so its Received list keeps growing across tests. Each check counts
        /// it before calling and looks only at the new entries.
        /// </summary>
        private readonly LicenseServer _server;
        private readonly FakeOrganization _organization;
        private readonly string _config;

        public RegistrationTests(Server server)
        {
            _server = server.Licence;
            // One enabled and one disabled user are seeded, which gives the encrypted user count a
            // mix of users to count.
            _organization = new FakeOrganization(
                new Entity("appmodule", Guid.NewGuid()) { ["uniquename"] = "poma_app", ["version"] = "2.1.0.0" },
                new Entity("systemuser", Guid.NewGuid()) { ["isdisabled"] = false },
                new Entity("systemuser", Guid.NewGuid()) { ["isdisabled"] = true });
            // The organisation record must have the plugin context's OrganizationId, because the
            // registration code reads the friendly name from it.
            _organization.Service.Create(new Entity("organization", _organization.PluginContext.OrganizationId) { ["friendlyname"] = "Contoso Ltd" });
            // The endpoint points at the shared server's address. The app name must match the
            // seeded app module's uniquename, because the component version is read from that
            // module.
            _config = "<config><FeatureCode>pma</FeatureCode><ConfigEntity>yas_configuration</ConfigEntity><ConfigNameField>yas_name</ConfigNameField>"
                + "<ConfigValueField>yas_value</ConfigValueField><ConfigNameFieldValue>Registration</ConfigNameFieldValue>"
                + "<UriEndpoint>" + _server.Address + "/PowerMarketingAutomation.svc</UriEndpoint><AppName>poma_app</AppName></config>";
        }

        private string Run(string parameters, string config = null)
        {
            // A null config falls back to the class configuration, so only the config-error tests
            // need to pass their own.
            return ExtensionPluginTests.Run(_organization, "RegistrationExtension", parameters, config ?? _config);
        }

        /// <summary>
        /// Sends an action that must reach the server and fail with the refusal code, then returns
        /// the one request it caused, typed as T.
        /// </summary>
        private T Refused<T>(string parameters)
        {
            int before = _server.Received.Count;
            var ex = Assert.Throws<POExtensionException>(() => Run(parameters));
            Assert.Equal("Cloud returned error: " + LicenseServer.RefusalCode, ex.Message);
            // Single fails if the action sent no request or more than one.
            var request = Assert.IsType<T>(_server.Received.Skip(before).Single());
            // T is not tied to a shared base type, so the public ofinfo and verinfo fields are
            // read by reflection.
            var ofinfo = (TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo)request.GetType().GetField("ofinfo").GetValue(request);
            var verinfo = (TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo)request.GetType().GetField("verinfo").GetValue(request);
            Assert.Equal("pma", ofinfo.FeatureCode);
            Assert.Equal(_organization.PluginContext.OrganizationId, ofinfo.OrgId);
            Assert.Equal("contoso", ofinfo.UniqueOrgName);
            // The component version comes from the seeded app module's version column.
            Assert.Equal("2.1.0.0", verinfo.ComponentVersion);
            Assert.False(string.IsNullOrEmpty(verinfo.CRMVersion));
            return (T)request;
        }

        [Fact]
        public void RetrieveReachesTheServerAndEndsWithItsRefusal()
        {
            Refused<RetrieveRequest>("action=retrieve");
        }

        [Fact]
        public void UnsubscribeReachesTheServerAndEndsWithItsRefusal()
        {
            Refused<UnsubscribeRequest>("action=unsubscribe");
        }

        [Fact]
        public void SubmitSendsTheFormAndAnEncryptedUserCount()
        {
            // The inner address is already percent-encoded, and EscapeDataString encodes it a
            // second time. The test expects "@" in the request, so the handler must decode the
            // form value once more after reading the query.
            var form = Uri.EscapeDataString("{\"Registrant\":{\"FirstName\":\"Ada\",\"LastName\":\"Byron\",\"EmailAddress\":\"ada%40contoso.com\"},\"PayInfo\":{\"City\":\"London\"}}");

            var request = Refused<SubmitRequest>("action=submit&regformvals=" + form + "&overwrite=true&adminemail=admin%40contoso.com");

            Assert.Equal("Ada", request.regdata.Registrant.FirstName);
            Assert.Equal("ada@contoso.com", request.regdata.Registrant.EmailAddress);
            Assert.Equal("London", request.regdata.PayInfo.City);
            // The query values are pinned to the request fields they land in, so a change to that
            // mapping breaks these checks.
            Assert.Equal("admin@contoso.com", request.strEula);
            Assert.Equal("true", request.strServerUrl);
            Assert.Equal("Contoso Ltd", request.strOrgFriendlyName);
            // The user count is base64. Decoded as UTF-16 text, it must not show the
            // organisation's name in readable form.
            Assert.DoesNotContain("contoso", System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(request.strUserCountEncrypted)));
        }

        [Fact]
        public void GetLicenseKeyFromCloudSendsAnEncryptedUserCountAndSavesNothing()
        {
            var request = Refused<GetLicenseKeyRequest>("action=getlicensekeyfromcloud");

            Assert.NotEmpty(Convert.FromBase64String(request.strUserCount));
            // Even with a key request sent, nothing is written to the configuration entity when
            // the cloud refuses.
            Assert.Empty(_organization.Context.CreateQuery("yas_configuration"));
        }

        [Fact]
        public void GetStatusWithNoKeyAsksTheCloudAndSaysWhyItIsNotConfirmed()
        {
            int before = _server.Received.Count;

            // With no stored key, getstatus asks the cloud for one. The refusal does not throw
            // here: it returns unconfirmed JSON whose reason holds both messages.
            var json = Run("action=getstatus");

            Assert.Contains("\"CurrentRegistrationConfirmed\":false", json);
            Assert.Contains("No license key is stored. Cloud returned error: " + LicenseServer.RefusalCode, json);
            Assert.IsType<GetLicenseKeyRequest>(_server.Received.Skip(before).Single());
        }

        [Fact]
        public void GetStatusWithAStoredKeyThatDoesNotVerifyIsNotConfirmed()
        {
            // A stored OrgLicenseKey that fails verification counts as unconfirmed, with its own
            // reason.
            _organization.Service.Create(new Entity("yas_configuration") { ["yas_name"] = "OrgLicenseKey", ["yas_value"] = Convert.ToBase64String(new byte[256]) });

            var json = Run("action=getstatus");

            Assert.Contains("\"CurrentRegistrationConfirmed\":false", json);
            Assert.Contains("The license key could not be verified.", json);
        }

        [Theory]
        [InlineData("action=getstatus", "<config/>", "Missing Config Params")]
        [InlineData("action=retrieve", "<config><UriEndpoint>https://127.0.0.1:1/</UriEndpoint></config>", "Missing Params")]
        [InlineData("action=nosuchaction", "<config/>", "InvalidOperation")]
        public void MissingConfigAndUnknownActionsEndWithTheirMessages(string parameters, string config, string message)
        {
            // ThrowsAny is used because these failures do not all throw the same exception type,
            // and only the message text is compared.
            var ex = Assert.ThrowsAny<Exception>(() => Run(parameters, config));
            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void NoConfigAtAllEndsWithItsMessage()
        {
            // A null unsecure config is a separate case from an empty <config/>, and it gives a
            // different message.
            var ex = Assert.Throws<POExtensionException>(() => ExtensionPluginTests.Run(_organization, "RegistrationExtension", "action=getstatus", null));
            Assert.Equal("Missing Config Parameters", ex.Message);
        }
    }
}
