/*
 * Adds one route during Sitecore initialization that sends api/blackbird/{action} to the
 * BlackbirdIntegration controller. This gives URLs such as api/blackbird/Content,
 * api/blackbird/Locales and api/blackbird/Search.
 */
using Sitecore.Mvc.Pipelines.Loader;
using Sitecore.Pipelines;
using System.Web.Mvc;
using System.Web.Routing;

namespace Sitecore.BlackbirdIntegration.Pipelines.Initialize
{
  public class InitializeRoutes : Sitecore.Mvc.Pipelines.Loader.InitializeRoutes
  {
    public override void Process(PipelineArgs args)
    {
      RouteTable.Routes.MapRoute("BlackbirdIntegration", "api/blackbird/{action}",
        new { controller = "BlackbirdIntegration" });
    }
  }
}
