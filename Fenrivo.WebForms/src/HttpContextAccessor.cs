/*
 * Lets code running off the request thread find the current HttpContext. HttpContext.Current wins
 * when present; otherwise the value comes from an AsyncLocal that flows with async calls.
 */
using System.Threading;
using System.Web;

namespace Fenrivo.WebForms
{
    public class HttpContextAccessor
    {
        private class HttpContextHolder
        {
            public HttpContext Context;
        }

        private static readonly AsyncLocal<HttpContextHolder> _httpContextCurrent = new AsyncLocal<HttpContextHolder>();

        public static HttpContext HttpContext
        {
            get
            {
                if (global::System.Web.HttpContext.Current != null) return global::System.Web.HttpContext.Current;
                else return _httpContextCurrent.Value?.Context;
            }
            set
            {
                // Setting null clears the shared holder but stores no new one, so every flow that
                // captured it now reads null.
                HttpContextHolder holder = _httpContextCurrent.Value;

                if (holder != null)
                {
                    // Clear current HttpContext trapped in the AsyncLocals, as its done.
                    holder.Context = null;
                }

                if (value != null)
                {
                    // Use an object indirection to hold the HttpContext in the AsyncLocal,
                    // so it can be cleared in all AsyncLocals that have seen it.
                    _httpContextCurrent.Value = new HttpContextHolder { Context = value };
                }
            }
        }

        /// <summary>
        /// Looks only at the async-local value, so it can be false while HttpContext.Current is
        /// set.
        /// </summary>
        public static bool IsSet => _httpContextCurrent.Value?.Context != null;
    }
}
