/*
 * Form links: https://qimobile.fenrivo.cz/form?functionId=…&masterId=…. A link opens
 * its form on the main navigation page (after the login when nobody is logged in); any other text
 * is not handled.
 */
using System;
using System.Linq;
using System.Net;

namespace FENDANIA
{
    public static class AppUriHelper
    {
        const string formUri = "https://qimobile.fenrivo.cz/form";

        public static string GetFormUri(string functionId, string masterId, string pfpfid)
        {
            return formUri + "?functionId=" + Uri.EscapeDataString(functionId ?? string.Empty) + "&masterId=" + Uri.EscapeDataString(masterId ?? string.Empty);
        }

        /// <summary>
        /// The function and master id of a form link, or null when the text is not one.
        /// </summary>
        public static (string FunctionId, string MasterId)? ParseFormUri(string text)
        {
            if (!Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) || !uri.AbsolutePath.TrimEnd('/').EndsWith("/form", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var query = uri.Query.TrimStart('?').Split('&').Where(p => p.Length > 0)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : string.Empty, StringComparer.OrdinalIgnoreCase);
            if (!query.TryGetValue("functionId", out var functionId) || string.IsNullOrEmpty(functionId))
            {
                return null;
            }
            query.TryGetValue("masterId", out var masterId);
            return (functionId, string.IsNullOrEmpty(masterId) || masterId == "null" ? null : masterId);
        }

        /// <summary>
        /// Opens the form a link names; returns false for text that is no form link.
        /// </summary>
        public static bool ProcessUri(App app, string uri)
        {
            var link = ParseFormUri(uri);
            if (link == null || app == null)
            {
                return false;
            }
            if (app.MainNavigationPage?.NavigationContext == null || !app.QISession.IsLogged)
            {
                app.OpenAfterLogin(uri);
                return true;
            }
            app.PostForegroundAction(() => app.MainNavigationPage.ShowFormPage(null, link.Value.FunctionId, link.Value.MasterId));
            return true;
        }
    }
}
