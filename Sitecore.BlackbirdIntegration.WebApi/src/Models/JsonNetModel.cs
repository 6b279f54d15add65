/*
 * MVC action result that writes Data to the response as JSON with Json.NET. Its default settings
 * leave out null properties and skip reference loops. The content type falls back to
 * application/json. When Data is null only the headers are set.
 */
using Newtonsoft.Json;
using Sitecore.Diagnostics;
using System.Text;
using System.Web.Mvc;

namespace Sitecore.BlackbirdIntegration.WebApi.Models
{
    public class JsonNetModel : ActionResult
    {
        public JsonNetModel()
        {
            SerializerSettings = new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
        }

        public Encoding ContentEncoding { get; set; }

        public string ContentType { get; set; }

        public object Data { get; set; }

        public JsonSerializerSettings SerializerSettings { get; set; }

        /// <summary>
        /// Defaults to no indentation. BaseController.JsonNet sets Indented, but error responses
        /// keep the default.
        /// </summary>
        public Formatting Formatting { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            Assert.ArgumentNotNull(context, "context");

            var response = context.HttpContext.Response;

            response.ContentType = !string.IsNullOrEmpty(ContentType) ? ContentType : "application/json";

            if (ContentEncoding != null)
            {
                response.ContentEncoding = ContentEncoding;
            }

            // With no data, no body is written, not even "null".
            if (Data == null)
            {
                return;
            }


            var writer = new JsonTextWriter(response.Output) { Formatting = Formatting };

            var serializer = JsonSerializer.Create(SerializerSettings);
            serializer.Serialize(writer, Data);

            // Pushes buffered JSON text into the response output.
            writer.Flush();
        }
    }
}
