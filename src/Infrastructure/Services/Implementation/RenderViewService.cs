using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;

namespace Infrastructure.Services.Implementation
{
    public class RenderViewService(ICompositeViewEngine viewEngine, ITempDataProvider tempDataProvider) : IRenderViewService
    {
        public async Task<string> RenderViewToStringAsync<TModel>(HttpContext httpContext, ControllerActionDescriptor? actionDescriptor, string viewName, TModel model, Dictionary<string, dynamic?> viewData)
        {
            var actionContext = new ActionContext(httpContext, httpContext.GetRouteData(), actionDescriptor ?? new ActionDescriptor());
            var view = viewEngine.FindView(actionContext, viewName, false).View ?? throw new InvalidOperationException($"View {viewName} was not found");
            var dictionary = new ViewDataDictionary<TModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model };
            foreach (var (key, value) in viewData) dictionary[key] = value;
            await using var writer = new StringWriter();
            await view.RenderAsync(new ViewContext(actionContext, view, dictionary, new TempDataDictionary(httpContext, tempDataProvider), writer, new HtmlHelperOptions()));
            return writer.ToString();
        }
    }
}
