/*
 * An HTTP handler that forwards a file download to the backend service, using the session's
 * service address and ticket. It first settles on a usable HttpContext, preferring the accessor's
 * value and falling back to the one passed in. It then forwards the request and finally sets
 * HttpContext.Current to that context.
 */
using Fenrivo.WebForms.QI;
using System;
using System.Web;
using System.Web.SessionState;

namespace Fenrivo.WebForms
{
    public class GetFile : HttpTaskAsyncHandler, IRequiresSessionState
    {
        public override void ProcessRequest(HttpContext context)
        {
            // The synchronous entry point blocks until the forward completes.
            this.ProcessRequestAsync(context).Wait();
        }

        public override System.Threading.Tasks.Task ProcessRequestAsync(HttpContext context)
        {
            var ctx = HttpContextAccessor.HttpContext;
            if (ctx != context) Controller.WriteToLog("ctx != context", false);
            if (ctx?.Session == null)
            {
                Controller.WriteToLog("HttpContextAccessor.HttpContext or session is null", false);
                ctx = context;
                if (ctx?.Session == null)
                {
                    Controller.WriteToLog("ProcessRequestAsync(HttpContext context) context or session is null", false);
                }
            }

            try
            {
                string qiUrl = Controller.Current.SessionQIUrl;
                int i = qiUrl.IndexOf('?');
                // Drops the query string: "svc/qi?sid=9" becomes "svc/qi", and an address with no
                // '?' is used whole.
                if (i > -1) qiUrl = qiUrl.Substring(0, i);
                new HttpUtils(Controller.Current.SessionTicket).ForwardRequest(ctx, qiUrl);
            }
            finally
            {
                HttpContext.Current = ctx;
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
