/*
 * Finds content items below a root path through the content search indexes and returns them as
 * SearchItemModel entries, filtered and paged in memory. Search resolves the root with ResolvePath
 * and queries the master index for every item under it. It queries the web index only when a
 * published filter is asked for. Each master hit then goes through the date, locale, version and
 * published checks in turn, and GetPagingResult pages the hits that remain. Index names and the
 * default root come from Sitecore settings, with built-in fallbacks.
 */
using Sitecore.Abstractions;
using Sitecore.BlackbirdIntegration.Enums;
using Sitecore.BlackbirdIntegration.Models;
using Sitecore.BlackbirdIntegration.WebApi;
using Sitecore.Configuration;
using Sitecore.ContentSearch;
using Sitecore.ContentSearch.Linq;
using Sitecore.ContentSearch.SearchTypes;
using Sitecore.Data;
using Sitecore.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sitecore.BlackbirdIntegration.Abstractions
{
  public class ContentItemsSearchProvider : IContentItemsSearchProvider
  {
    private readonly BaseLog _baseLog;

    public ContentItemsSearchProvider(BaseLog baseLog)
    {
      Assert.ArgumentNotNull(baseLog, nameof(baseLog));

      this._baseLog = baseLog;
    }

    public IEnumerable<SearchItemModel> Search(string rootPath = null, DateTime? created = null, DateOperations? createdOperation = null, DateTime? updated = null, DateOperations? updatedOperation = null, string locale = null, string version = null, bool? isPublished = null, int? page = null, int? pageSize = null)
    {
      var resolvedPath = ResolvePath(rootPath);

      var masterQueryResults = SearchInMasterIndex(resolvedPath);
      SearchResults<SearchResultItem> webQueryResults = null;
      // The web index is queried only when isPublished is set; otherwise webQueryResults stays
      // null and the published check below is skipped.
      if (isPublished.HasValue)
      {
        webQueryResults = SearchInWebIndex(resolvedPath);
      }

      var isLocaleRestricted = !string.IsNullOrWhiteSpace(locale);
      var isVersionRestricted = !string.IsNullOrWhiteSpace(version);

      var collection = new List<SearchItemModel>();
      foreach (var searchResultItem in masterQueryResults)
      {
        // Both date filters apply to each hit. When there is no filter date, or the document has
        // no date, IsDateValid lets the hit through.
        if (!IsDateValid(created, searchResultItem.Document.CreatedDate, createdOperation) || !IsDateValid(updated, searchResultItem.Document.Updated, updatedOperation))
        {
          continue;
        }

        // Locale matching ignores case, while version matching is an exact string comparison
        // against the indexed version.
        if (isLocaleRestricted && !searchResultItem.Document.Language.Equals(locale, StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }

        if (isVersionRestricted && searchResultItem.Document.Version != version)
        {
          continue;
        }

        // An item counts as published when the web index holds a hit with the same ID, version,
        // language and update time. So isPublished=true keeps only those hits, and false keeps
        // only the rest.
        if (webQueryResults != null)
        {
          if (isPublished.Value && !SearchResultItemsContains(webQueryResults, searchResultItem))
          {
            continue;
          }

          if (!isPublished.Value && SearchResultItemsContains(webQueryResults, searchResultItem))
          {
            continue;
          }
        }

        var model = new SearchItemModel
        {
          Id = searchResultItem.Document.ItemId.ToString(),
          Name = searchResultItem.Document.Name,
          Language = searchResultItem.Document.Language,
          FullPath = searchResultItem.Document.Path,
          Version = searchResultItem.Document.Version,
          CreatedAt = searchResultItem.Document.CreatedDate.ToIso(),
          UpdatedAt = searchResultItem.Document.Updated.ToIso()
        };

        collection.Add(model);
      }

      return GetPagingResult(collection, page, pageSize);
    }

    protected virtual IEnumerable<SearchItemModel> GetPagingResult(IEnumerable<SearchItemModel> collection, int? page = null, int? pageSize = null)
    {
      // Paging applies only when both page and pageSize are given. Pages start at 1: page 3 with
      // pageSize 10 skips 20 models and takes the next 10, while page 0 or below returns nothing.
      if (!page.HasValue || !pageSize.HasValue)
      {
        return collection;
      }

      var pageIndex = page.Value - 1;
      if (pageIndex < 0)
      {
        return Enumerable.Empty<SearchItemModel>();
      }

      return collection.Skip(pageIndex * pageSize.Value).Take(pageSize.Value);
    }

    protected virtual bool IsDateValid(DateTime? originalDateTime, DateTime? matchDateTime, DateOperations? operation)
    {
      if (!originalDateTime.HasValue || !matchDateTime.HasValue)
      {
        return true;
      }

      // A missing operation counts as GreaterOrEqual. Each case rejects the hit only when its own
      // comparison fails; for example, with LessOrEqual a document date after the filter date
      // returns false. Equal needs the exact same DateTime value.
      switch (operation ?? DateOperations.GreaterOrEqual)
      {
        case DateOperations.GreaterOrEqual when matchDateTime < originalDateTime.Value:
        case DateOperations.LessOrEqual when matchDateTime > originalDateTime.Value:
        case DateOperations.Equal when matchDateTime != originalDateTime.Value:
          return false;
      }

      return true;
    }

    protected virtual string ResolvePath(string pathDataSource)
    {
      // The configured default root, '/sitecore/content' unless a setting overrides it, is also
      // returned whenever the given path cannot be resolved.
      var fallbackToDefaultPath = Settings.GetSetting("Sitecore.BlackbirdIntegration.DefaultSearchPath", "/sitecore/content");
      if (string.IsNullOrWhiteSpace(pathDataSource))
      {
        return fallbackToDefaultPath;
      }

      // The context database is tried first, with the content database as the second choice.
      var database = Sitecore.Context.Database ?? Sitecore.Context.ContentDatabase;
      if (database == null)
      {
        this._baseLog.Warn($"{Constants.LogPrefix} Cannot resolve nor Context nor Content database. Fallback to '{fallbackToDefaultPath}' default path.", this);
        return fallbackToDefaultPath;
      }

      // Non-ID values are treated as paths and returned unchanged only when an item exists there.
      // Lookup errors and missing items both fall back to the default root after a warning.
      if (ID.IsID(pathDataSource) == false)
      {
        try
        {
          if (database.GetItem(pathDataSource) != null)
          {
            return pathDataSource;
          }
        }
        catch (Exception exception)
        {
          this._baseLog.Warn($"{Constants.LogPrefix} Cannot resolve item by '{pathDataSource}' datasource. Fallback to '{fallbackToDefaultPath}' default path.", exception, this);
          return fallbackToDefaultPath;
        }

        this._baseLog.Warn($"{Constants.LogPrefix} Cannot resolve item by '{pathDataSource}' datasource. Fallback to '{fallbackToDefaultPath}' default path.", this);
        return fallbackToDefaultPath;
      }

      // An ID is turned into the item's full path, because the index filter compares paths, not
      // IDs.
      var item = database.GetItem(pathDataSource);

      return item?.Paths?.FullPath ?? fallbackToDefaultPath;
    }

    protected virtual bool SearchResultItemsContains(SearchResults<SearchResultItem> searchResultItems, SearchHit<SearchResultItem> searchResultItem)
    {
      if (searchResultItems == null || searchResultItem == null)
      {
        return false;
      }

      // Because Updated is compared too, a master version changed after its web copy was indexed
      // does not count as a match.
      return searchResultItems.Any(item =>
        item.Document.ItemId == searchResultItem.Document.ItemId &&
        item.Document.Version == searchResultItem.Document.Version &&
        item.Document.Language == searchResultItem.Document.Language &&
        item.Document.Updated == searchResultItem.Document.Updated);
    }

    protected virtual SearchResults<SearchResultItem> SearchInMasterIndex(string rootPath)
    {
      const string defaultMasterIndexName = "sitecore_master_index";
      var masterIndexName = Settings.GetSetting("Sitecore.BlackbirdIntegration.MasterIndexName", defaultMasterIndexName);

      return Search(rootPath, masterIndexName);
    }

    protected virtual SearchResults<SearchResultItem> SearchInWebIndex(string rootPath)
    {
      const string defaultWebIndexName = "sitecore_web_index";
      var webIndexName = Settings.GetSetting("Sitecore.BlackbirdIntegration.WebIndexName", defaultWebIndexName);

      return Search(rootPath, webIndexName);
    }

    protected virtual SearchResults<SearchResultItem> Search(string rootPath, string indexName)
    {
      // Both the root path and the index name must be non-empty.
      Assert.IsNotNullOrEmpty(rootPath, nameof(rootPath));
      Assert.IsNotNullOrEmpty(indexName, nameof(indexName));

      var index = ContentSearchManager.GetIndex(indexName);

      using (var context = index.CreateSearchContext())
      {
        // Returns every indexed document whose path starts with rootPath, compared without regard
        // to case; the caller does all other filtering.
        return context.GetQueryable<SearchResultItem>()
          .Filter(item => item.Path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
          .GetResults();
      }
    }
  }
}
