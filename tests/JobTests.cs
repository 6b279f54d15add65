/*
 * Checks each endpoint of the module end to end: field reads and writes, adding and removing
 * versions, the language list, search and API key checks, asserting on status codes, the JSON
 * returned and lines in the site log. Because the host and its content live for the whole
 * collection, a write made by one test stays visible to the tests that run after it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xunit;
using static Sitecore.BlackbirdIntegration.Tests.Host;

namespace Sitecore.BlackbirdIntegration.Tests
{
    /// <summary>
    /// One test a job, over HTTP through the started stand-in host. Home and About are never
    /// changed; each writing test has an item or language of its own.
    /// </summary>
    [Collection("host")]
    public class JobTests
    {
        /// <summary>
        /// The ids are in the braced upper-case form that ID.ToString gives, so they compare equal
        /// to the ids in the returned JSON.
        /// </summary>
        private const string Home = "{20000000-0000-0000-0000-000000000001}";
        private const string News = "{20000000-0000-0000-0000-000000000003}";
        private const string Events = "{20000000-0000-0000-0000-000000000004}";
        private const string Title = "{41000000-0000-0000-0000-000000000001}";

        [Fact]
        public void Content_GetReturnsTheVersionsFieldsWithoutStandardFields()
        {
            var fields = (JObject)Get($"Content?itemId={Home}");
            // Two entries only: the __Created and __Updated values, which the stub lists with
            // every item's fields, must not be returned.
            Assert.Equal(2, fields.Count);
            Assert.Equal("Welcome home", fields[Title]);
            Assert.Equal("Welcome", Get($"Content?itemId={Home}&version=1")[Title]);
            Assert.Equal("Velkommen", Get($"Content?itemId={Home}&locale=da")[Title]);
            Assert.Empty(Get("Content?itemId={20000000-0000-0000-0000-000000000099}"));
        }

        [Fact]
        public void Content_PutWritesDecodedValuesAsTheImpersonationUser()
        {
            var form = new Dictionary<string, string>
            {
                ["itemId"] = Events,
                ["version"] = "1",
                [$"fields[{Title}]"] = Uri.EscapeDataString(Uri.EscapeDataString("Fêtes & more")),
                ["fields[Title]"] = "skipped"
            };
            Assert.Equal(200, Send(HttpMethod.Put, "Content", form).Status);

            Assert.Equal("Fêtes & more", Get($"Content?itemId={Events}&version=1")[Title]);
            // A field key that is not an id is logged and skipped, while the rest of the form is
            // still written.
            Assert.Contains("'Title' is not valid ID", Log);
            // The save is made as sitecore\translator, not as the anonymous context user.
            Assert.Contains(@"AUDIT (sitecore\translator): Save item /sitecore/content/Events, language: en, version: 1", Log);
            var updated = Get("Search?version=1").Single(hit => (string)hit["Name"] == "Events")["UpdatedAt"];
            // The search document's updated time has to be recent, which shows that the save
            // stamped __Updated.
            Assert.True(DateTime.Parse((string)updated).ToUniversalTime() > DateTime.UtcNow.AddMinutes(-5));

            form["version"] = "9";
            form[$"fields[{Title}]"] = "not written";
            // Version 9 does not exist, so the write is refused and version 1 keeps its value.
            Assert.Equal(400, Send(HttpMethod.Put, "Content", form).Status);
            Assert.Equal("Fêtes & more", Get($"Content?itemId={Events}&version=1")[Title]);
        }

        [Fact]
        public void Content_PostCreatesAVersionOnlyWhenTheNumberIsNew()
        {
            int Create(string version) => (int)Send(HttpMethod.Post, $"Content?itemId={News}&locale=fr-FR{version}").Json["CreatedVersion"];

            // No fr-FR version exists at first, so 1 is created; naming a number that exists
            // returns it without adding one; the next call without a number adds 2.
            Assert.Equal(1, Create(""));
            Assert.Equal(1, Create("&version=1"));
            Assert.Equal(2, Create(""));
            Assert.Equal(400, Send(HttpMethod.Post, "Content?itemId={20000000-0000-0000-0000-000000000099}").Status);
        }

        [Fact]
        public void Content_DeleteRemovesThatVersionOnly()
        {
            Assert.Equal(200, Send(HttpMethod.Delete, $"Content?itemId={News}&locale=de&version=1").Status);

            // Only the de version goes; the en version of the same item is still found.
            Assert.DoesNotContain(Get("Search?locale=de"), hit => (string)hit["Name"] == "News");
            Assert.Contains(Get("Search?locale=en"), hit => (string)hit["Name"] == "News");
            Assert.Equal(400, Send(HttpMethod.Delete, "Content?itemId={20000000-0000-0000-0000-000000000099}").Status);
        }

        [Fact]
        public void Locales_ListsTheDatabasesLanguagesWithTheDefaultPrimary()
        {
            var languages = Get("Locales");
            Assert.Equal(new[] { "en", "da", "de", "fr-FR" }, languages.Select(language => (string)language["Language"]));
            // The display name comes from the runtime's culture data, and the default language,
            // en, is the only one marked primary.
            Assert.Equal("French (France)", languages[3]["DisplayName"]);
            Assert.Equal("en", languages.Single(language => (bool)language["IsPrimary"])["Language"]);
        }

        [Fact]
        public void Search_ListsEveryVersionUnderTheDefaultPath()
        {
            var hits = Get("Search");
            Assert.All(hits, hit => Assert.StartsWith("/sitecore/content/", (string)hit["FullPath"]));
            var home = hits.Single(hit => (string)hit["Name"] == "Home" && (string)hit["Language"] == "en" && (string)hit["Version"] == "2");
            Assert.Equal(Home, home["Id"]);
            Assert.Equal("2024-02-15T09:00:00.0000000Z", home["UpdatedAt"]);
            // Home has three documents, one for each of its versions across languages.
            Assert.Equal(3, hits.Count(hit => (string)hit["Name"] == "Home"));
        }

        [Fact]
        public void Keys_AreCheckedBeforeAnyAction()
        {
            var (status, json) = Send(HttpMethod.Get, "Locales", key: null);
            Assert.Equal(400, status);
            Assert.Equal("apikey key is not defined.", json["message"]);
            Assert.Equal(400, Send(HttpMethod.Get, "Locales", key: "{30000000-0000-0000-0000-000000000009}").Status);
            // This entry names the controller in lower case.
            Assert.Equal(400, Send(HttpMethod.Get, "Locales", key: "30000000-0000-0000-0000-000000000002").Status);
        }

        [Fact]
        public void KeyEntries_AreReadAgainAfterAnEntryIsSaved()
        {
            const string pending = "{30000000-0000-0000-0000-000000000003}";
            // The entry is refused at first; saving a field on the entry's own item through the
            // API, with the sample key, makes the same key accepted on the next call without a
            // restart.
            Assert.Equal(400, Send(HttpMethod.Get, "Locales", key: pending).Status);

            var form = new Dictionary<string, string> { ["itemId"] = pending, ["fields[{99BA91EC-F0D3-4372-B638-67C2402A2484}]"] = "*" };
            Assert.Equal(200, Send(HttpMethod.Put, "Content", form).Status);

            Assert.Equal(200, Send(HttpMethod.Get, "Locales", key: pending).Status);
        }

        [Fact]
        public void Module_IsStartedFromItsIncludeConfig()
        {
            // The route, both configurators' registrations and the key parameter's name.
            Assert.Equal(200, Send(HttpMethod.Get, "Locales").Status);
        }
    }
}
