/*
 * Contract for the item search behind the Search controller action; every filter is optional, and
 * a null page or pageSize means results come back unpaged.
 */
using Sitecore.BlackbirdIntegration.Enums;
using Sitecore.BlackbirdIntegration.Models;
using System;
using System.Collections.Generic;

namespace Sitecore.BlackbirdIntegration.Abstractions
{
  public interface IContentItemsSearchProvider
  {
    IEnumerable<SearchItemModel> Search(string rootPath = null, DateTime? created = null, DateOperations? createdOperation = null, DateTime? updated = null, DateOperations? updatedOperation = null, string locale = null, string version = null, bool? isPublished = null, int? page = null, int? pageSize = null);
  }
}
