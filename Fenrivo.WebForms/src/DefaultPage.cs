/*
 * Adds response headers, configured as a pipe-separated list of Name=Value pairs, when the page
 * loads.
 */
using System.Web.UI;

namespace Fenrivo.WebForms
{
    public class DefaultPage : Page
    {
        protected override void OnLoad(System.EventArgs e)
        {
            using var cfg = Config.LoadFromFile(true);
            if (!string.IsNullOrEmpty(cfg.HttpHeaders))
            {
                var headers = cfg.HttpHeaders.Split('|');
                foreach (var header in headers)
                {
                    // Splits at the first '=', so values may themselves contain '='; entries
                    // without one are skipped, and names and values are trimmed.
                    var i = header.IndexOf('=');
                    if (i < 0) continue;
                    Response.Headers[header.Substring(0, i).Trim()] = header.Substring(i+1).Trim();
                }
            }
        }
    }
}
