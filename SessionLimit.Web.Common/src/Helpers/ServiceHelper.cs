using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// Service lookup for code that is not built by dependency injection (attributes, helpers).
    /// The start calls Configure with the application's root provider.
    /// </summary>
    public static class ServiceHelper
    {
        private static IServiceProvider _rootProvider;

        public static void Configure(IServiceProvider rootProvider)
        {
            _rootProvider = rootProvider;
        }

        /// <summary>
        /// During a request the service comes from the request's scope; outside a request a
        /// scoped service comes from a new scope of its own.
        /// </summary>
        public static T GetService<T>()
        {
            var requestServices = GetHttpContextAccessor()?.HttpContext?.RequestServices;
            if (requestServices != null)
                return requestServices.GetService<T>();

            if (_rootProvider == null)
                return default;

            return _rootProvider.CreateScope().ServiceProvider.GetService<T>();
        }

        public static IHttpContextAccessor GetHttpContextAccessor()
        {
            return _rootProvider?.GetService<IHttpContextAccessor>() ?? new HttpContextAccessor();
        }
    }
}
