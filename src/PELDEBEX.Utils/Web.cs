/*
 * A settable global IHttpClientFactory, and IExtendServiceProvider, the provider type that WebApp
 * takes.
 */
using System;
using System.Net.Http;

namespace PELDEBEX.Utils.Web
{
    public static class GlobalHttpClientFactory
    {
        public static IHttpClientFactory HttpClientFactory { get; set; }
    }
}

namespace PELDEBEX.Utils.DependencyInjection
{
    public interface IExtendServiceProvider : IServiceProvider
    {
    }
}
