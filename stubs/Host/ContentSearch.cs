// Stand-in for the host CMS's content search: the host cannot be had here. An index reads its
// database as it is now, one document per item, language and version.
using Sitecore.Configuration;
using Sitecore.ContentSearch.Linq;
using Sitecore.ContentSearch.SearchTypes;
using Sitecore.Data;
using Sitecore.Data.Items;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace Sitecore.ContentSearch
{
    public static class ContentSearchManager
    {
        private static readonly Dictionary<string, string> IndexDatabases = new Dictionary<string, string>
        {
            ["sitecore_master_index"] = "master",
            ["sitecore_web_index"] = "web"
        };

        /// <summary>
        /// An unknown index name throws KeyNotFoundException here, since only the two names in
        /// IndexDatabases are known.
        /// </summary>
        public static SearchIndex GetIndex(string name) => new SearchIndex(Factory.GetDatabase(IndexDatabases[name]));
    }

    public class SearchIndex
    {
        private readonly Database _database;

        internal SearchIndex(Database database)
        {
            _database = database;
        }

        public SearchContext CreateSearchContext() => new SearchContext(_database);
    }

    public class SearchContext : IDisposable
    {
        private readonly Database _database;

        internal SearchContext(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// Unlike the host's LINQ provider, which maps index documents onto any result type, this
        /// builds only SearchResultItem documents, so a T that SearchResultItem is not gives no
        /// results, and filters then run in memory over that list.
        /// </summary>
        public IQueryable<T> GetQueryable<T>() => _database.Items.Values
            .SelectMany(item => item.Versions.Select(version => new SearchResultItem
            {
                ItemId = item.Id,
                Name = item.Name,
                Language = version.Language.Name,
                Path = item.Path,
                Version = version.Number.ToString(),
                CreatedDate = Date(version, Item.CreatedFieldId),
                Updated = Date(version, Item.UpdatedFieldId)
            })).OfType<T>().ToList().AsQueryable();

        public void Dispose()
        {
        }

        private static DateTime Date(VersionData version, ID fieldId) =>
            version.Values.TryGetValue(fieldId, out var value) && value != null ? DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : DateTime.MinValue;
    }
}

namespace Sitecore.ContentSearch.SearchTypes
{
    public class SearchResultItem
    {
        public ID ItemId { get; set; }
        public string Name { get; set; }
        public string Language { get; set; }
        public string Path { get; set; }
        public string Version { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime Updated { get; set; }
    }
}

namespace Sitecore.ContentSearch.Linq
{
    public static class QueryableExtensions
    {
        public static IQueryable<T> Filter<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) => source.Where(predicate);

        public static SearchResults<T> GetResults<T>(this IQueryable<T> source) => new SearchResults<T>(source.Select(document => new SearchHit<T> { Document = document }).ToList());
    }

    public class SearchResults<T> : IEnumerable<SearchHit<T>>
    {
        private readonly List<SearchHit<T>> _hits;

        internal SearchResults(List<SearchHit<T>> hits)
        {
            _hits = hits;
        }

        public IEnumerator<SearchHit<T>> GetEnumerator() => _hits.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SearchHit<T>
    {
        public T Document { get; set; }
    }
}
