/*
 * The plain HTTP requests of the clients at the dispatcher address:
 *   act=html&page=NAME&cid=TICKET   an HTML page of data/html (HTML text fields, data by token)
 *   act=file&name=NAME&cid=TICKET   an uploaded attachment, or a file of data/files (downloads)
 *   act=sign&doc=NAME               GET: the document to sign (a file of data/files);
 *                                   POST signatureXml=…: the signed data, stored under state/signed
 */
namespace QIServer
{
    public class HttpService
    {
        readonly Store store;

        public HttpService(Store store)
        {
            this.store = store;
        }

        public async Task Handle(HttpContext context)
        {
            var query = context.Request.Query;
            string path;
            try
            {
                lock (store.Sync)
                {
                    path = Find(query);
                }
            }
            catch (QIFault)
            {
                context.Response.StatusCode = 403;
                return;
            }
            if (query["act"] == "sign" && HttpMethods.IsPost(context.Request.Method) && path != null)
            {
                var form = await context.Request.ReadFormAsync();
                var signed = Directory.CreateDirectory(Path.Combine(store.StateDir, "signed"));
                await File.WriteAllTextAsync(Path.Combine(signed.FullName, Path.GetFileName(path) + ".xml"), form["signatureXml"]);
                await context.Response.WriteAsync("OK");
                return;
            }
            if (path == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            var name = Path.GetFileName(path);
            context.Response.ContentType = name.EndsWith(".htm") ? "text/html; charset=utf-8" : name.EndsWith(".txt") ? "text/plain; charset=utf-8" : "application/octet-stream";
            if (!name.EndsWith(".htm"))
            {
                context.Response.Headers.ContentDisposition = $"attachment; filename=\"{name}\"";
            }
            await context.Response.SendFileAsync(path);
        }

        /// <summary>
        /// The file the request asks for, or null; a request that needs a ticket and has no valid
        /// one is refused.
        /// </summary>
        string Find(IQueryCollection query)
        {
            switch ((string)query["act"])
            {
                case "html":
                    store.UserOf(query["cid"]);
                    return store.DataFile("html", query["page"] + ".htm");
                case "file":
                    store.UserOf(query["cid"]);
                    var uploaded = Path.Combine(store.FilesDir, Path.GetFileName((string)query["name"] ?? string.Empty));
                    return File.Exists(uploaded) ? uploaded : store.DataFile("files", query["name"]);
                case "sign":
                    return store.DataFile("files", query["doc"]);
                default:
                    return null;
            }
        }
    }
}
