/*
 * Configures the ASP.NET Core host that serves the web API and also acts as the IdentityServer
 * token issuer. The constructor takes the issuer URI and the certificate service before the
 * container exists, so token issuing and token validation share one issuer and one key.
 * ConfigureServices registers CORS, JWT bearer authentication, IdentityServer stores, a global
 * authorize filter, custom model binding and controllers from plug-in assemblies. It builds a
 * service provider, attaches it to the extended provider and returns that instead. Configure then
 * sets the middleware order, with authentication placed before the notification hub and MVC so
 * both see the caller's identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using IdentityServer4.Configuration;
using IdentityServer4.Models;
using IdentityServer4.Services;
using IdentityServer4.Stores;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Permission;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.WebApi;
using System.IdentityModel.Tokens.Jwt;
using PELDEBEX.Utils.WebApi.Hubs;

namespace PELDEBEX.ServerCluster.Personal
{
    public class Startup
    {
        private readonly IServiceProviderExt _serviceProviderExt;
        private readonly ICertificateService _certificateService;
        private readonly string _identityIssuerUri;

        public Startup(IConfiguration configuration, IServiceProviderExt serviceProviderExt)
        {
            _serviceProviderExt = serviceProviderExt;

            // Resolved here rather than injected so it can be used inside the option lambdas
            // below.
            _certificateService = _serviceProviderExt.GetService<ICertificateService>();

            Configuration = configuration;

            _identityIssuerUri = Configuration["IdentityIssuerUri"];
        }

        public IConfiguration Configuration { get; }

        public IServiceProvider ConfigureServices(IServiceCollection services)
        {
            services.AddHttpClient();
            services.AddResponseCompression();

            var allowedCorsSites = Configuration.GetSection("AllowedCorsSites").Get<string[]>();
            // The CORS policy is registered only when at least one origin is configured; a null or
            // empty section skips it.
            if (allowedCorsSites?.Length > 0)
            {
                services.AddCors(o => o.AddPolicy("CorsPolicy", builder =>
                {
                    // AllowCredentials is paired with an explicit origin list; the exposed
                    // X-Version header lets browser scripts read it from responses.
                    builder.WithOrigins(allowedCorsSites)
                        .AllowAnyMethod()
                        .AllowAnyHeader()
                        .WithExposedHeaders(new[] { "X-Version" })
                        .AllowCredentials();
                }));
            }

            services.AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = "Bearer";
                    options.DefaultChallengeScheme = "Bearer";
                })
                .AddJwtBearer("Bearer", options =>
                {
                    // Clearing the global map keeps incoming claim names such as "sub" and "scope"
                    // as written in the token instead of mapping them to long claim-type URIs.
                    JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();
                    // Tokens must carry the configured issuer, be signed with the certificate
                    // service's key and have an expiry. The audience is not checked. With zero
                    // clock skew a token is refused the moment it expires, with no grace period.
                    var tokenValidationParams = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidIssuer = _identityIssuerUri,
                        ValidateAudience = false,
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = _certificateService.GetSecurityKey(),
                        RequireExpirationTime = true,
                        ValidateLifetime = true,
                        ClockSkew = TimeSpan.Zero
                    };

                    options.TokenValidationParameters = tokenValidationParams;
                    options.Events = new JwtBearerEvents
                    {
                        OnMessageReceived = context =>
                        {
                            var accessToken = context.Request.Query["access_token"];

                            var path = context.HttpContext.Request.Path;

                            // The query-string token is used only for paths under /Notifications,
                            // so "/Notifications/x" qualifies while "/NotificationsX" and all
                            // other routes still need the Authorization header.
                            if (!string.IsNullOrEmpty(accessToken) && path.StartsWithSegments("/Notifications"))
                            {
                                context.Token = accessToken;
                            }
                            return Task.CompletedTask;
                        }
                    };
                });

            services.AddSingleton<IProfileService, JalneLixProfileService>();
            services.AddSingleton<IIdentityRefreshTokenService, IdentityRefreshTokenService>();
            services.AddSingleton<IDrataLorUserAccountService, DrataLorUserAccountService>();
            services.AddSingleton<IJalneLixUserAccountService, JalneLixUserAccountService>();
            // These services are instances taken from the extended provider, so the web host
            // shares the same objects rather than building new ones.
            services.AddSingleton(_serviceProviderExt.GetService<IJalneLixPersistedGrantService>());
            services.AddSingleton<IPersistedGrantStore, JalneLixPersistedGrantStore>();
            services.AddSingleton(_serviceProviderExt.GetService<IEncryptService>());
            services.AddSingleton(_serviceProviderExt.GetService<ISystemUserService>());
            services.AddSingleton(_serviceProviderExt.GetService<IRoleService>());

            // Uses the same issuer URI as ValidIssuer above and the same certificate service as
            // the validation key, so tokens issued here pass this host's own bearer validation.
            services.AddIdentityServer(o => o.IssuerUri = _identityIssuerUri)
                .AddSigningCredential(_certificateService.GetSigningCredentials())
                .AddResourceStore<JalneLixResourceStore>()
                .AddClientStore<JalneLixClientStore>()
                .AddResourceOwnerValidator<JalneLixResourceOwnerPasswordValidator>();

            services.AddAuthorization(options =>
            {
                options.AddPolicy("ApiScope", x => x.RequireClaim("scope", "api1"));
            });

            // Added as a global filter, this makes every MVC action require an authenticated
            // Bearer user unless the action is marked AllowAnonymous.
            var defaultPolicy = new AuthorizationPolicyBuilder("Bearer").RequireAuthenticatedUser().Build();

            var mvcBuilder = services.AddMvc(options =>
                {
                    options.Filters.Add(new AuthorizeFilter(defaultPolicy));
                    options.Filters.Add<ContextFilter>();
                })
                .AddRazorOptions(options => options.AllowRecompilingViewsOnFileChange = false);

            var modelBinderConfigurations = new List<ModelBinderConfiguration>()
            {
                new ModelBinderConfiguration(typeof(IList<PELDEBEX.ServerCluster.Object.Sorter>)),
                new ModelBinderConfiguration(typeof(IList<PELDEBEX.ServerCluster.Object.Filter>))
            };

            // Inserted at index 0 so it is consulted before the built-in binders for IList<Sorter>
            // and IList<Filter> parameters.
            mvcBuilder.AddMvcOptions(e => e.ModelBinderProviders.Insert(0, new DefaultModelBinderProvider(modelBinderConfigurations)));

            var controllerAssemblyService = _serviceProviderExt.GetService<IControllerAssemblyService>();
            if (controllerAssemblyService != null)
                foreach (var path in controllerAssemblyService.LoadAll())
                {
                    // Each entry from LoadAll is loaded and added as an application part so MVC
                    // discovers the controllers inside it.
                    var assembly = Assembly.Load(path);

                    mvcBuilder.AddApplicationPart(assembly);
                }
            
            services.AddNotificationHub();

            var serviceProvider = services.BuildServiceProvider();

            // The built provider is stored on the extended provider, which is returned so the host
            // resolves services through it.
            _serviceProviderExt.WebApiServiceProvider = serviceProvider;

            return _serviceProviderExt;
        }

        public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory)
        {
            // The order matters: IdentityServer and authentication run before the hub and MVC, and
            // the error-handling middleware wraps everything after it.
            app.UseResponseCompression();
            app.UseCors("CorsPolicy");

            app.UseErrorHandlingMiddleware();
            app.UseIdentityServer();
            app.UseAuthentication();

            app.UseNotificationHub();

            app.UseMvc();
        }
    }
}
