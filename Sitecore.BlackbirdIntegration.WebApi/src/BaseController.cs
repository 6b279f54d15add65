/*
 * Base MVC controller that gates each action behind an API key unless a Sitecore user is already
 * logged in. It gathers keys from the query string and a header, both named by one setting. It
 * checks them with the key manager, then records the key's impersonation user for SitecoreUser.
 * Failures throw BlackBirdInvalidOperationException, which OnException turns into a JSON 400
 * response. Other exceptions become a JSON 500.
 */
using Newtonsoft.Json;
using Sitecore.Abstractions;
using Sitecore.BlackbirdIntegration.WebApi.Abstractions;
using Sitecore.BlackbirdIntegration.WebApi.Exceptions;
using Sitecore.BlackbirdIntegration.WebApi.Models;
using Sitecore.Configuration;
using Sitecore.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Sitecore.BlackbirdIntegration.WebApi
{
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// One setting names both the query parameter and the header, and it prefixes every error
        /// message.
        /// </summary>
        private static readonly string ApiKeyParam = Settings.GetSetting("Sitecore.Services.ApiKeyParams");
        private readonly IApiKeyManager _apiKeyManager;
        private readonly IApiKeyStorage _apiKeyStorage;
        /// <summary>
        /// Set during OnActionExecuting from the matched key. It stays empty for logged-in users.
        /// </summary>
        private string _sitecoreUser;

        protected BaseController(IApiKeyManager apiKeyManager, IApiKeyStorage apiKeyStorage)
        {
            Assert.ArgumentNotNull(apiKeyManager, "apiKeyManager");
            Assert.ArgumentNotNull(apiKeyStorage, "apiKeyStorage");

            _apiKeyManager = apiKeyManager;
            _apiKeyStorage = apiKeyStorage;
        }

        protected string SitecoreUser
        {
            // When no impersonation user was set, or it is empty, the current context user's name
            // is used.
            get { return string.IsNullOrEmpty(_sitecoreUser) ? Context.User.Name : _sitecoreUser; }
        }

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            Assert.ArgumentNotNull(filterContext, "filterContext");
            if (Context.IsLoggedIn)
            {
                base.OnActionExecuting(filterContext);
                return;
            }

            var apiKeys = GetApiKeys(Request);

            if (apiKeys.Count == 0)
            {
                throw new BlackBirdInvalidOperationException(ApiKeyParam + " key is not defined.");
            }

            // A count of two means one key came from the query string and one from the header.
            // They are compared ignoring case, so the same GUID in different case is accepted.
            if (apiKeys.Count == 2 && !string.Equals(apiKeys[0], apiKeys[1], StringComparison.InvariantCultureIgnoreCase))
            {
                throw new BlackBirdInvalidOperationException(ApiKeyParam +
                                                         " keys are provided in both headers and query string. But they do not match.");
            }

            var controllerName = GetController(filterContext.ActionDescriptor);

            // The first entry is the query-string key when one was given, else the header key.
            if (!_apiKeyManager.ValidateApiKey(apiKeys.FirstOrDefault(), controllerName))
            {
                throw new BlackBirdInvalidOperationException(ApiKeyParam + " key is not valid.");
            }

            // A second storage lookup is made to read the impersonation user of the key that just
            // passed validation.
            _sitecoreUser = _apiKeyStorage.GetApiKey(apiKeys.FirstOrDefault())?.ImpersonationUser;

            base.OnActionExecuting(filterContext);
        }

        protected virtual ActionResult JsonNet(object data)
        {
            return new JsonNetModel { Data = data, Formatting = Formatting.Indented };
        }

        /// <summary>
        /// Errors already handled elsewhere are left alone. Otherwise the message goes back as
        /// {"message": ...}, with status 400 for this add-on's own exception and 500 for others.
        /// </summary>
        protected override void OnException(ExceptionContext filterContext)
        {
            Assert.ArgumentNotNull(filterContext, "filterContext");
            if (filterContext.ExceptionHandled)
            {
                return;
            }

            var status = 500;
            string msg = filterContext.Exception?.Message ?? "An error occurred.";


            if (filterContext.Exception is BlackBirdInvalidOperationException)
            {
                status = 400;
            }

            filterContext.HttpContext.Response.StatusCode = status;
            // Keeps IIS from replacing the JSON body with its own error page.
            filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
            filterContext.Result = new JsonNetModel { Data = new { message = msg } };
            filterContext.ExceptionHandled = true;
        }

        /// <summary>
        /// Returns zero, one or two keys. The query-string key comes first, then the header key;
        /// blank values are dropped.
        /// </summary>
        protected virtual List<string> GetApiKeys(HttpRequestBase request)
        {
            Assert.ArgumentNotNull(request, "request");

            var result = new List<string>();
            foreach (var key in request.QueryString.AllKeys)
            {
                if (!string.Equals(ApiKeyParam, key, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                // Reads through the request indexer, which looks in the query string before other
                // request collections.
                string param = request[ApiKeyParam];
                if (!string.IsNullOrWhiteSpace(param))
                {
                    result.Add(param);
                }

                // Stops after the first matching query key name.
                break;
            }

            var apiKeyHeader = request.Headers[ApiKeyParam];
            if (!string.IsNullOrWhiteSpace(apiKeyHeader))
            {
                result.Add(apiKeyHeader);
            }

            return result;
        }

        private static string GetController(ActionDescriptor descriptor)
        {
            // Gives the controller's full type name, or an empty string if any part is missing. An
            // empty name then passes only through a "*" entry.
            return descriptor?.ControllerDescriptor?.ControllerType?.FullName ?? string.Empty;
        }
    }
}
