/*
 * ASP.NET Core plumbing for the servers. WebApp builds and starts a Kestrel host on one URL, and
 * error middleware turns unhandled exceptions into JSON 500 responses. A model binder builds
 * configured types from JSON text in request values, and extensions register and map the SignalR
 * notification hub. Stop does nothing before Start, and because it clears the host, Start can run
 * again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.DependencyInjection;

namespace PELDEBEX.Utils.WebApi
{
    public interface IWebApp
    {
        void Start<TStartup>() where TStartup : class;
        void Stop();
    }

    /// <summary>
    /// Kestrel host; the Startup receives the provider under each interface it implements.
    /// </summary>
    public class WebApp : IWebApp
    {
        private readonly IExtendServiceProvider _serviceProvider;
        private readonly string _url;
        private IWebHost _host;

        public WebApp(IExtendServiceProvider serviceProvider, string url)
        {
            _serviceProvider = serviceProvider;
            _url = url;
        }

        public void Start<TStartup>() where TStartup : class
        {
            // Both the content root and appsettings.json come from the program's directory, not
            // the working directory.
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            _host = new WebHostBuilder()
                .UseKestrel()
                .UseUrls(_url)
                .UseContentRoot(baseDirectory)
                .ConfigureAppConfiguration(c => c.SetBasePath(baseDirectory).AddJsonFile("appsettings.json", true))
                .ConfigureServices(services =>
                {
                    // GetInterfaces includes inherited interfaces, so a ServiceProviderExt is
                    // registered under IServiceProviderExt and IExtendServiceProvider, as one
                    // instance shared by both; IServiceProvider itself is left out.
                    foreach (var type in _serviceProvider.GetType().GetInterfaces().Where(i => i != typeof(IServiceProvider)))
                        services.AddSingleton(type, _serviceProvider);
                })
                .UseStartup<TStartup>()
                .Build();
            // Start returns once the server is listening; it does not block.
            _host.Start();
        }

        public void Stop()
        {
            // Waits for a graceful stop; the null checks make a Stop without Start, or a second
            // Stop, do nothing.
            _host?.StopAsync().Wait();
            _host?.Dispose();
            _host = null;
        }
    }

    public static class ErrorHandlingExtensions
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(ErrorHandlingExtensions));

        /// <summary>
        /// An exception becomes a 500 response whose body carries its message.
        /// </summary>
        public static IApplicationBuilder UseErrorHandlingMiddleware(this IApplicationBuilder app)
        {
            // This wraps only the middleware added after it, so it must be added before the parts
            // whose exceptions it should catch.
            return app.Use(async (context, next) =>
            {
                try
                {
                    await next();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Request {Path} failed", context.Request.Path);
                    // Clear throws InvalidOperationException once the response has started, so an
                    // exception raised after the body began escapes this handler.
                    context.Response.Clear();
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    context.Response.ContentType = "application/json";
                    // The body is {"error": message}, carrying the exception's message to the
                    // client.
                    await context.Response.WriteAsync(JsonConvert.SerializeObject(new { error = ex.Message }));
                }
            });
        }
    }

    public class ModelBinderConfiguration
    {
        public ModelBinderConfiguration(Type modelType)
        {
            ModelType = modelType;
        }

        public Type ModelType { get; }
    }

    /// <summary>
    /// Binds the configured types from the JSON text of the query value of the same name.
    /// </summary>
    public class DefaultModelBinderProvider : IModelBinderProvider, IModelBinder
    {
        private readonly IList<ModelBinderConfiguration> _configurations;

        public DefaultModelBinderProvider(IList<ModelBinderConfiguration> configurations)
        {
            _configurations = configurations;
        }

        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            // Only an exact type match gets this binder; derived types do not. Null lets other
            // providers try.
            return _configurations.Any(c => c.ModelType == context.Metadata.ModelType) ? this : null;
        }

        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // The value comes from whichever value provider has the model name, not only the
            // query. An absent name gives a null FirstValue, and the model stays unbound without
            // an error. Invalid JSON throws out of BindModelAsync instead of becoming a
            // model-state error.
            var value = bindingContext.ValueProvider.GetValue(bindingContext.ModelName).FirstValue;
            if (!string.IsNullOrEmpty(value))
                bindingContext.Result = ModelBindingResult.Success(JsonConvert.DeserializeObject(value, bindingContext.ModelType));
            return Task.CompletedTask;
        }
    }
}

namespace PELDEBEX.Utils.WebApi.Hubs
{
    public class NotificationHub : Hub
    {
    }

    public static class NotificationHubExtensions
    {
        public static IServiceCollection AddNotificationHub(this IServiceCollection services)
        {
            services.AddSignalR();
            return services;
        }

        public static IApplicationBuilder UseNotificationHub(this IApplicationBuilder app)
        {
            // Clients connect at /Notifications; UseSignalR needs the services that
            // AddNotificationHub registers through AddSignalR.
            return app.UseSignalR(routes => routes.MapHub<NotificationHub>("/Notifications"));
        }
    }
}
