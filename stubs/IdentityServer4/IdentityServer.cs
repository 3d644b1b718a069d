// Stand-in for IdentityServer4, the sign-in service (not served for .NET Framework): it registers
// what Startup gives it and issues no tokens.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using IdentityServer4.Configuration;
using IdentityServer4.Stores;
using IdentityServer4.Validation;

namespace IdentityServer4.Configuration
{
    public class IdentityServerOptions
    {
        public string IssuerUri { get; set; }
    }
}

namespace IdentityServer4.Models
{
}

namespace IdentityServer4.Services
{
    public interface IProfileService { }
}

namespace IdentityServer4.Stores
{
    public interface IPersistedGrantStore { }
    public interface IResourceStore { }
    public interface IClientStore { }
}

namespace IdentityServer4.Validation
{
    public interface IResourceOwnerPasswordValidator { }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public class IdentityServerBuilder
    {
        public IdentityServerBuilder(IServiceCollection services) => Services = services;

        public IServiceCollection Services { get; }
    }

    public static class IdentityServerServiceCollectionExtensions
    {
        /// <summary>
        /// Only the options are registered here; IdentityServer4's own AddIdentityServer also
        /// registers the services that issue and validate tokens.
        /// </summary>
        public static IdentityServerBuilder AddIdentityServer(this IServiceCollection services, Action<IdentityServerOptions> setupAction)
        {
            var options = new IdentityServerOptions();
            setupAction(options);
            services.AddSingleton(options);
            return new IdentityServerBuilder(services);
        }

        public static IdentityServerBuilder AddSigningCredential(this IdentityServerBuilder builder, SigningCredentials credentials)
        {
            builder.Services.AddSingleton(credentials);
            return builder;
        }

        public static IdentityServerBuilder AddResourceStore<T>(this IdentityServerBuilder builder) where T : class, IResourceStore
        {
            builder.Services.AddTransient<IResourceStore, T>();
            return builder;
        }

        public static IdentityServerBuilder AddClientStore<T>(this IdentityServerBuilder builder) where T : class, IClientStore
        {
            builder.Services.AddTransient<IClientStore, T>();
            return builder;
        }

        public static IdentityServerBuilder AddResourceOwnerValidator<T>(this IdentityServerBuilder builder) where T : class, IResourceOwnerPasswordValidator
        {
            builder.Services.AddTransient<IResourceOwnerPasswordValidator, T>();
            return builder;
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class IdentityServerApplicationBuilderExtensions
    {
        /// <summary>
        /// Returns app unchanged; in IdentityServer4 this call adds the middleware that serves its
        /// endpoints.
        /// </summary>
        public static IApplicationBuilder UseIdentityServer(this IApplicationBuilder app) => app;
    }
}
