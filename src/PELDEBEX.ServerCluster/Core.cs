using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.DependencyInjection;
using Spring.Context.Support;

namespace PELDEBEX.ServerCluster.Core
{
    public interface IServiceProviderExt : IServiceProvider
    {
        IServiceProvider WebApiServiceProvider { get; set; }
        T GetService<T>();
    }

    /// <summary>
    /// Answers from the web container once there is one, else from the Spring context.
    /// </summary>
    public class ServiceProviderExt : IServiceProviderExt, IExtendServiceProvider
    {
        public IServiceProvider WebApiServiceProvider { get; set; }

        public object GetService(Type serviceType)
        {
            return WebApiServiceProvider?.GetService(serviceType)
                   ?? ContextRegistry.GetContext().GetObjects<object>().Values.FirstOrDefault(serviceType.IsInstanceOfType);
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }
    }

    public interface ICertificateService
    {
        SecurityKey GetSecurityKey();
        SigningCredentials GetSigningCredentials();
    }

    /// <summary>
    /// The RSA key that signs the tokens of this server and validates them.
    /// </summary>
    public class CertificateService : ICertificateService
    {
        private readonly RsaSecurityKey _key = new RsaSecurityKey(new RSACryptoServiceProvider(2048));

        public SecurityKey GetSecurityKey()
        {
            return _key;
        }

        public SigningCredentials GetSigningCredentials()
        {
            return new SigningCredentials(_key, SecurityAlgorithms.RsaSha256);
        }
    }

    public interface IControllerAssemblyService
    {
        IEnumerable<string> LoadAll();
    }

    /// <summary>
    /// Logs each action that a request reaches, with the user who called it.
    /// </summary>
    public class ContextFilter : IAsyncActionFilter
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(ContextFilter));

        public Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            Logger.LogDebug("{Action} called by {User}", context.ActionDescriptor.DisplayName, context.HttpContext.User.Identity?.Name);
            return next();
        }
    }
}
