/*
 * Runs the demo site's application lifecycle. On start it logs, maps routes for data, file
 * download, the "ai" WebSocket endpoint and the default page, and removes invalid sessions. Every
 * request is filtered by path: paths containing .pfx or .sav end with 404. A request for the
 * application root without a trailing slash is redirected to add one, and the current HttpContext
 * is stored for other code. On session end, unless the register reports shutdown, the session's
 * controller is logged and disposed. The route handler classes at the end return a new handler for
 * each request.
 */
using System;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;
using Fenrivo.WebForms;
using Fenrivo.WebForms.QI;

namespace Demo.WebForms
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            Controller.WriteToLog("Application start.", false);

            // Register the routes
            RegisterRoutes(RouteTable.Routes);

            // Remove invalid sessions at start up
            Fenrivo.WebForms.QI.Controller.Register.RemoveInvalidSessions();

        }

        protected void Session_Start(object sender, EventArgs e)
        {
        }

        protected void RegisterRoutes(RouteCollection routes)
        {
            // The catch-all parameter takes the rest of the path, e.g. Data/GetData/a/b gives
            // DataType "a/b".
            routes.Add(new Route("Data/GetData/{*DataType}", new DataRouteHandler()));
            routes.Add(new Route("GetFile.ashx", new FileRouteHandler()));
            routes.Add(new Route("ai", new WebSocketRouteHandler()));
            // The empty URL, the application root, maps to Default.aspx.
            routes.MapPageRoute("Default", "", "~/Default.aspx");
        }

        private bool IsPathAllowed()
        {
            // Paths containing .pfx or .sav are refused, in any letter case.
            if (Request.Path.IndexOf(".pfx", StringComparison.OrdinalIgnoreCase) > -1 ||
                Request.Path.IndexOf(".sav", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return false;
            }

            return true;

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            if (!IsPathAllowed())
            {
                // Response.End stops the pipeline here, so the refused path is never passed to a
                // handler.
                Response.StatusCode = 404;
                Response.Clear();
                Response.End();
            }
            else
            {
                // Both sides are normalised with a trailing slash so that the root matches with or
                // without one, ignoring case. For example, Path "/App" against ApplicationPath
                // "/app" matches.
                if (!string.IsNullOrEmpty(Request.Path) && EnsureEndingSlash(Request.Path).Equals(EnsureEndingSlash(Request.ApplicationPath), StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!Request.Path.EndsWith("/"))
                    {
                        // The redirect to "/App/" keeps the original query string, so parameters
                        // survive it.
                        Context.Response.Redirect(Context.Request.Path + "/" + Context.Request.Url.Query);
                    }
                }
                HttpContextAccessor.HttpContext = Context;
            }
        }
        private string EnsureEndingSlash(string url)
        {
            // For example, "/app" becomes "/app/", and "/app/" is returned unchanged.
            return url.EndsWith("/") ? url : url + "/";
        }

        protected void Application_EndRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {
        }

        protected void Session_End(object sender, EventArgs e)
        {
            // During shutdown, session end does no logging or disposal.
            if (ControllerRegister.IsShuttingDown)
            {
            }
            else
            {
                try
                {
                    Controller controller = Controller.GetCurrentController(null, false);

                    // Each value falls back to the text "null" so the log line is still written
                    // when the session, user or controller is missing.
                    string sessionId = Session?.SessionID ?? "null";
                    string identity = HttpContext.Current?.User?.Identity?.Name ?? "null";
                    string userName = controller?.SessionConfiguration?.UserName ?? "null";

                    Controller.WriteToLog($"Session end for SessionId: {sessionId}, Identity: {identity}, UserName: {userName}", false);

                    // The controller is released together with its session; a null controller is
                    // skipped.
                    controller?.Dispose();

                }
                catch (Exception ex)
                {
                    Controller.WriteToLog(ex);
                }
            }
        }

        protected void Application_End(object sender, EventArgs e)
        {
            string reason = HostingEnvironment.ShutdownReason.ToString();

            Controller.WriteToLog($"Application end. Reason: {reason}", false);

        }
    }

    #region Route Handlers

    public class DataRouteHandler : IRouteHandler
    {
        public IHttpHandler GetHttpHandler(RequestContext context)
        {
            return new GetData();
        }
    }

    public class FileRouteHandler : IRouteHandler
    {
        public IHttpHandler GetHttpHandler(RequestContext context)
        {
            return new GetFile();
        }
    }

    public class WebSocketRouteHandler : IRouteHandler
    {
        public IHttpHandler GetHttpHandler(RequestContext context)
        {
            Fenrivo.WebForms.QI.Controller.WriteToLog("WebSocket route handler.", true);
            // A new handler instance is created for every request to the ai route.
            return new AIWebSocketHandler();
        }
    }

    #endregion
}
