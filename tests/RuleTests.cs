/*
 * Tests the integration's rules in two groups. HostRuleTests call a shared host over HTTP through
 * Get, Send, Key and Log from Host, checking search filters, API key checks and error statuses
 * against the host's items. RuleTests call the providers and the key manager directly, with
 * subclasses that open protected members and stub key storages.
 */
using Sitecore.Abstractions;
using Sitecore.BlackbirdIntegration.Abstractions;
using Sitecore.BlackbirdIntegration.Enums;
using Sitecore.BlackbirdIntegration.Models;
using Sitecore.BlackbirdIntegration.WebApi.Abstractions;
using Sitecore.BlackbirdIntegration.WebApi.Models;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Services.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xunit;
using static Sitecore.BlackbirdIntegration.Tests.Host;

namespace Sitecore.BlackbirdIntegration.Tests
{
    /// <summary>
    /// The rules the jobs rest on, over HTTP where they need the host's data.
    /// </summary>
    [Collection("host")]
    public class HostRuleTests
    {
        /// <summary>
        /// Flattens each hit into "Name Language Version", so whole result lists can be compared as
        /// strings, including their order.
        /// </summary>
        private static string[] Names(string query) => Get(query).Select(hit => $"{hit["Name"]} {hit["Language"]} {hit["Version"]}").ToArray();

        [Fact]
        public void Search_RootPathIsAPathOrAnIdAndFallsBackToTheDefault()
        {
            // A path root returns both languages and every version under it, an ID root narrows to
            // that item, and an unresolved root falls back to a default that yields News and logs
            // the failure.
            Assert.Equal(new[] { "Home en 1", "Home en 2", "Home da 1", "About en 1" }, Names("Search?rootPath=/sitecore/content/Home"));
            Assert.Equal(new[] { "About en 1" }, Names("Search?rootPath={20000000-0000-0000-0000-000000000002}"));
            Assert.Contains("News en 1", Names("Search?rootPath=/sitecore/content/Missing"));
            Assert.Contains("Cannot resolve item by '/sitecore/content/Missing' datasource.", Log);
        }

        [Fact]
        public void Search_PublishedMeansTheWebCopyHasTheSameUpdatedDate()
        {
            // The two flags split the four hits under Home between them, with no hit in both
            // lists.
            Assert.Equal(new[] { "Home en 2", "About en 1" }, Names("Search?rootPath=/sitecore/content/Home&isPublished=true"));
            Assert.Equal(new[] { "Home en 1", "Home da 1" }, Names("Search?rootPath=/sitecore/content/Home&isPublished=false"));
        }

        [Fact]
        public void Search_FiltersLocaleInAnyCaseAndVersion()
        {
            // Lowercase da matches the uppercase DA filter, and the version filter keeps only
            // version 2.
            Assert.Equal(new[] { "Home da 1" }, Names("Search?rootPath=/sitecore/content/Home&locale=DA"));
            Assert.Equal(new[] { "Home en 2" }, Names("Search?rootPath=/sitecore/content/Home&version=2"));
        }

        [Fact]
        public void Keys_ComeFromQueryOrHeaderAndMustAgree()
        {
            // Query and header carry different keys, so the request is refused with 400.
            var request = new HttpRequestMessage(HttpMethod.Get, "Locales?apikey={30000000-0000-0000-0000-000000000002}");
            request.Headers.Add("apikey", Key);
            Assert.Equal(400, Send(request).Status);

            // The header alone is enough, and the lowercased key is still accepted.
            request = new HttpRequestMessage(HttpMethod.Get, "Locales");
            request.Headers.Add("apikey", Key.ToLowerInvariant());
            Assert.Equal(200, Send(request).Status);
        }

        [Fact]
        public void Errors_AreJsonWith400ForTheCallersFaultsAnd500Otherwise()
        {
            // A key that is no GUID is a caller fault and gets 400.
            Assert.Equal(400, Send(HttpMethod.Get, "Locales", key: "no-guid").Status);
            // The item ID decodes to markup, which is refused with a 500 and a JSON message.
            var (status, json) = Send(HttpMethod.Get, "Content?itemId=%3Cb%3E");
            Assert.Equal(500, status);
            Assert.Contains("potentially dangerous", (string)json["message"]);
        }
    }

    public class RuleTests
    {
        [Fact]
        public void ParseItemParameters_ReportsTheFirstBadValueAndTakesBlankAsNone()
        {
            var provider = new ContentItemsProvider(new BaseLog());
            // The ID is checked before the version and the version before the language, so in the
            // second call only the version is reported.
            Assert.Equal("Item ID 'x' is not valid.", provider.ParseItemParameters("x", "en", "1").Error);
            Assert.Equal("Version 'v' is not valid.", provider.ParseItemParameters("{20000000-0000-0000-0000-000000000001}", "xx-bad", "v").Error);
            Assert.Equal("Language 'xx-bad' is not valid.", provider.ParseItemParameters("{20000000-0000-0000-0000-000000000001}", "xx-bad", "2").Error);

            // An ID without braces is accepted, and whitespace or empty version and language
            // become null rather than errors.
            var (id, version, language, error) = provider.ParseItemParameters("20000000-0000-0000-0000-000000000001", " ", "");
            Assert.Equal("{20000000-0000-0000-0000-000000000001}", id.ToString());
            Assert.Null(version);
            Assert.Null(language);
            Assert.Null(error);
        }

        [Fact]
        public void IsDateValid_ComparesByTheOperationAndPassesMissingDates()
        {
            var search = new SearchProvider();
            var day = new DateTime(2024, 4, 1);
            // The operation compares match against original, so a match a day earlier fails
            // GreaterOrEqual and a day later fails LessOrEqual.
            Assert.True(search.IsDateValid(day, day, null));
            Assert.False(search.IsDateValid(day, day.AddDays(-1), DateOperations.GreaterOrEqual));
            Assert.True(search.IsDateValid(day, day, DateOperations.LessOrEqual));
            Assert.False(search.IsDateValid(day, day.AddDays(1), DateOperations.LessOrEqual));
            Assert.True(search.IsDateValid(day, day, DateOperations.Equal));
            // Equal is exact, so one tick apart fails.
            Assert.False(search.IsDateValid(day, day.AddTicks(1), DateOperations.Equal));
            // A missing date on either side passes.
            Assert.True(search.IsDateValid(null, day, DateOperations.Equal));
            Assert.True(search.IsDateValid(day, null, DateOperations.Equal));
        }

        [Fact]
        public void GetPagingResult_CountsPagesFromOneAndNeedsBothValues()
        {
            var search = new SearchProvider();
            var items = Enumerable.Range(1, 5).Select(number => new SearchItemModel { Version = number.ToString() }).ToList();
            // With versions 1 to 5, page 2 of size 2 skips two items and takes "3" and "4", so
            // pages count from one and page 0 is empty.
            Assert.Equal(new[] { "3", "4" }, search.GetPagingResult(items, 2, 2).Select(item => item.Version));
            Assert.Empty(search.GetPagingResult(items, 0, 2));
            // Without either value no paging happens and all five items come back.
            Assert.Equal(5, search.GetPagingResult(items, 2, null).Count());
            Assert.Equal(5, search.GetPagingResult(items, null, 2).Count());
        }

        [Fact]
        public void ApiKeyManager_TrimsEntriesAllowsStarAndMatchesCase()
        {
            // Builds a manager over a stub storage listing the given controllers and asks about
            // "A.Controller".
            bool Allows(string controllers) => new ApiKeyManager(new Storage(controllers)).ValidateApiKey("k", "A.Controller");
            // The trailing space in " A.Controller " must be trimmed for this to pass, because the
            // stub does not trim.
            Assert.True(Allows("B.Controller; A.Controller "));
            Assert.True(Allows(" * "));
            Assert.False(Allows("a.controller"));
            Assert.False(new ApiKeyManager(new Storage(null)).ValidateApiKey("k", "A.Controller"));
        }

        [Fact]
        public void ApiKeyStorage_IgnoresKeysThatAreNoGuidAndCachesNothingWithoutItsRoot()
        {
            var storage = new RootlessStorage();
            // A key that is no GUID is refused before any item read.
            Assert.Null(storage.GetApiKey("no-guid"));
            Assert.Equal(0, storage.Reads);
            // Each lookup reads again, so a missed key is not cached.
            Assert.Null(storage.GetApiKey("30000000-0000-0000-0000-000000000001"));
            Assert.Null(storage.GetApiKey("30000000-0000-0000-0000-000000000001"));
            Assert.Equal(2, storage.Reads);
        }

        [Fact]
        public void UrlDecode_DecodesTwice()
        {
            // %2520 decodes to %20 and then to a space, and %2525 to %25 and then to %.
            Assert.Equal("a b%", Helpers.UrlDecode("a%2520b%2525"));
        }

        /// <summary>
        /// Opens the two protected members through public wrappers that call the base.
        /// </summary>
        private class SearchProvider : ContentItemsSearchProvider
        {
            public SearchProvider() : base(new BaseLog())
            {
            }

            public new bool IsDateValid(DateTime? original, DateTime? match, DateOperations? operation) => base.IsDateValid(original, match, operation);

            public new IEnumerable<SearchItemModel> GetPagingResult(IEnumerable<SearchItemModel> collection, int? page, int? pageSize) => base.GetPagingResult(collection, page, pageSize);
        }

        private class Storage : IApiKeyStorage
        {
            private readonly string _controllers;

            public Storage(string controllers)
            {
                _controllers = controllers;
            }

            /// <summary>
            /// A null list means no key model, and entries are split on ';' and left untrimmed.
            /// </summary>
            public ApiKeyModel GetApiKey(string key) => _controllers == null ? null : new ApiKeyModel { AllowedControllers = _controllers.Split(';').ToList() };

            public void Reset()
            {
            }
        }

        /// <summary>
        /// Every item read returns null and is counted, as if the key root were missing.
        /// </summary>
        private class RootlessStorage : ApiKeyStorage
        {
            public int Reads;

            public RootlessStorage() : base(new ConfigurationDatabaseResolver(), new BaseLog())
            {
            }

            protected override Item GetItem(ID itemId)
            {
                Reads++;
                return null;
            }
        }
    }
}
