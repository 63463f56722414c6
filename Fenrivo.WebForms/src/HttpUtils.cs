/*
 * Forwards an incoming ASP.NET request to another URL with HttpWebRequest and copies the upstream
 * answer into the current response. The short ForwardRequest overloads all end in the
 * four-argument one. That one rebuilds the query string, copies only the headers the static table
 * allows, and sends the body for POST only. It then writes either the upstream error status and
 * text, or the content type, disposition, encoding, charset and body.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Fenrivo.WebForms.QI;

namespace Fenrivo.WebForms
{
  internal class HeaderInfo
  {
    public string HeaderName;
    /// <summary>
    /// Set for headers that ForwardRequest leaves out; these include ones, such as Host and
    /// Content-Length, that HttpWebRequest accepts only through its own properties.
    /// </summary>
    public bool IsRestricted;

    public HeaderInfo( String sHeaderName, Boolean bIsRestricted )
    {
      HeaderName = sHeaderName;
      IsRestricted = bIsRestricted;
    }
  }

  public class HttpUtils
  {
    /// <summary>
    /// Keyed by the lower-cased header name, and the lookup in ForwardRequest lower-cases too, so
    /// matching ignores case; a header missing from the table is never forwarded.
    /// </summary>
    private static readonly IDictionary<String,HeaderInfo> _headerHashTable = new Dictionary<String, HeaderInfo>();
    /// <summary>
    /// Added as a cid query parameter when not null or empty.
    /// </summary>
    private String _cid;

    static HttpUtils()
    {
      HeaderInfo[] aHeaders = new[]{
                               new HeaderInfo( "Age" , false ),
                               new HeaderInfo("Allow", false ),
                               new HeaderInfo("Accept", true ),
                               new HeaderInfo("Authorization", false),
                               new HeaderInfo("Accept-Ranges", false),
                               new HeaderInfo("Accept-Charset", false),
                               new HeaderInfo("Accept-Encoding", false),
                               new HeaderInfo("Accept-Language", false),
                               new HeaderInfo("Cookie", false),
                               new HeaderInfo("Connection", true),
                               new HeaderInfo("Content-MD5", false ),
                               new HeaderInfo("Content-Type", true),
                               new HeaderInfo("Cache-Control", false),
                               new HeaderInfo("Content-Range", false ),
                               new HeaderInfo("Content-Length", true),
                               new HeaderInfo("Content-Encoding", false ),
                               new HeaderInfo("Content-Disposition", false ),
                               new HeaderInfo("Content-Language", false ),
                               new HeaderInfo("Content-Location", false),
                               new HeaderInfo("Date",true),
                               new HeaderInfo("ETag", false ),
                               new HeaderInfo("Expect",true),
                               new HeaderInfo("Expires", false ),
                               new HeaderInfo("From", false ),
                               new HeaderInfo("Host",true),
                               new HeaderInfo("If-Match", false ),
                               new HeaderInfo("If-Range", false ),
                               new HeaderInfo("If-None-Match", false ),
                               new HeaderInfo("If-Modified-Since",true),
                               new HeaderInfo("If-Unmodified-Since", false ),
                               new HeaderInfo("Location", false ),
                               new HeaderInfo("Last-Modified", false ),
                               new HeaderInfo("Max-Forwards", false ),
                               new HeaderInfo("Pragma", false ),
                               new HeaderInfo("Proxy-Authenticate", false ),
                               new HeaderInfo("Proxy-Authorization", false),
                               new HeaderInfo("Proxy-Connection",true),
                               new HeaderInfo("Range",true),
                               new HeaderInfo("Referer",true),
                               new HeaderInfo("Retry-After", false ),
                               new HeaderInfo("Server", false ),
                               new HeaderInfo("Set-Cookie", false ),
                               new HeaderInfo("Set-Cookie2", false ),
                               new HeaderInfo("TE", false ),
                               new HeaderInfo("Trailer", false ),
                               new HeaderInfo("Transfer-Encoding",true),
                               new HeaderInfo("Upgrade", false ),
                               new HeaderInfo("User-Agent",true),
                               new HeaderInfo("Via", false ),
                               new HeaderInfo("Vary", false ),
                               new HeaderInfo("Warning", false ),
                               new HeaderInfo("WWW-Authenticate",false)
                             };
      
      // The indexer is used rather than Add, so a repeated name would overwrite instead of
      // throwing.
      for( Int32 iHeaderIndex = 0; iHeaderIndex < aHeaders.Length; iHeaderIndex++ )
        _headerHashTable[aHeaders[iHeaderIndex].HeaderName.ToLower()] = aHeaders[iHeaderIndex];
    }

    public HttpUtils(String sessionId)
    {
      _cid = sessionId;
    }

    public void ForwardRequest( HttpContext context, String destAddress)
    {
      // new Uri throws UriFormatException for text that is not an absolute URI.
      ForwardRequest( context, new Uri( destAddress ));
    }

    public void ForwardRequest( HttpContext context, Uri destUri )
    {
      if ( context == null )
        throw new ArgumentNullException("context");
      ForwardRequest( context.Request, context.Response, destUri, true );
    }

    public void ForwardRequest( HttpRequest request, HttpResponse response, String destAddress)
    {
      // Like the other short overloads, this always copies the query string.
      ForwardRequest( request, response, new Uri(destAddress ), true );
    }

    public void ForwardRequest(HttpRequest request, HttpResponse response, Uri destUri, Boolean copyQueryString )
    {
      HttpWebRequest httpReq;
      Byte[] requestData;

      if (copyQueryString)
      {
        NameValueCollection nameValueCollection = request.QueryString;
        String[] keys = nameValueCollection.AllKeys;
        StringBuilder querystring = new StringBuilder();


        // Example: for a=1, b="x y" and cid abc the builder holds ?a=1&b=x+y&cid=abc&, and the
        // trailing & is cut off below.
        if (keys.Length > 0)
          querystring.Append("?");

        for (Int32 i = 0; i < keys.Length; i++)
        {
          // Values are URL-encoded; keys are written as they came from QueryString.
          querystring.AppendFormat("{0}={1}&", keys[i], HttpUtility.UrlEncode(nameValueCollection[i]));
        }

        if (!String.IsNullOrEmpty(_cid))
        {
          querystring.Append("cid=" + HttpUtility.UrlEncode(_cid) + "&");
        }

        String sQueryString = "";
        // The last character is always the & left by the loop or the cid step.
        if (querystring.Length > 0)
          sQueryString = querystring.ToString(0, querystring.Length - 1);

        httpReq = (HttpWebRequest)WebRequest.Create((destUri?.ToString()) + sQueryString);
      }
      else
        httpReq = (HttpWebRequest)WebRequest.Create(destUri);

      // With no container, cookies reach upstream only through the copied Cookie header.
      httpReq.CookieContainer = null;
      // Redirects are followed by HttpWebRequest, so the client sees only the final response.
      httpReq.AllowAutoRedirect = true;

      foreach ( String sHeaderName in request.Headers.AllKeys)
      {
        HeaderInfo headerInfo;
        // Content-Type is restricted here and is set separately for POST below.
        if ( _headerHashTable.TryGetValue(sHeaderName.ToLower(), out headerInfo))
          if( ! headerInfo.IsRestricted)
            httpReq.Headers[sHeaderName] = request.Headers[sHeaderName];        
      }

      // Upstream authentication uses the process identity, not the caller's credentials.
      httpReq.Credentials = CredentialCache.DefaultCredentials;

      // The body is passed on as the bytes it came in, whatever its encoding.
      using (MemoryStream body = new MemoryStream())
      {
        // The whole body is buffered in memory; it is read for every method but sent only for
        // POST.
        request.InputStream.CopyTo(body);
        requestData = body.ToArray();
      }
      httpReq.Method = request.HttpMethod;

      // Only POST gets the 900000 ms (15 minute) timeout; other methods keep the HttpWebRequest
      // default.
      if (httpReq.Method.Equals( "POST", StringComparison.InvariantCultureIgnoreCase))
      {
        httpReq.ContentType = request.ContentType;
        // These must be set before GetRequestStream, after which HttpWebRequest rejects changes.
        httpReq.ContentLength = requestData.Length;
        httpReq.Timeout = 900000;
        using (Stream outStreamHttp = httpReq.GetRequestStream())
        {
          outStreamHttp.Write(requestData, 0, requestData.Length);
        }
      }

      HttpWebResponse resp = null;
      try
      {
        try
        {
          // GetResponse throws WebException for error status codes as well as for network
          // failures; both are handled below.
          resp = (HttpWebResponse)httpReq.GetResponse();
        }
        catch (WebException ex)
        {
          // The client gets the upstream status (502 when there is none) and body; the exception
          // goes to the log.
          response.StatusCode = (Int32)((ex.Response as HttpWebResponse)?.StatusCode ?? HttpStatusCode.BadGateway);
          // The upstream body is copied only for protocol and trust failures; others, such as
          // timeouts, give the status alone.
          if (ex.Status == WebExceptionStatus.ProtocolError ||
              ex.Status == WebExceptionStatus.TrustFailure )
          {
            String sMessage = null;
            HttpWebResponse webResponse = (HttpWebResponse)ex.Response;

            if (webResponse != null)
            {
              try
              {
                if( webResponse.GetResponseStream() is {} webResponseStream)
                  using( StreamReader reader = new StreamReader( webResponseStream ))
                    sMessage = reader.ReadToEnd();
              }
              finally
              {
                // Closed here because the outer finally closes only resp, which stays null on this
                // path.
                webResponse.Close();
              }
            }

            if (!String.IsNullOrEmpty(sMessage))
              response.Write(sMessage);
          }
          
          Controller.WriteToLog(ex);
          // Returns without copying the content type or other headers of the error response.
          return;
        }
        if (resp != null)
        {
          response.ContentType = resp.ContentType;
          
          // Example: attachment; filename=a%20b.pdf becomes inline; filename=a b.pdf when
          // ReplaceEx swaps the prefix, so the browser shows the file instead of saving it.
          String sContentDisposition = resp.GetResponseHeader("Content-Disposition");

          if (!String.IsNullOrEmpty(sContentDisposition))
          {
            sContentDisposition = HttpUtility.UrlDecode(sContentDisposition.ReplaceEx("attachment;", "inline;"), Encoding.UTF8);
            response.AppendHeader("Content-Disposition", sContentDisposition);
          }

          if (!String.IsNullOrEmpty(resp.ContentEncoding))
          {
            String contentEncoding = resp.ContentEncoding;

            // gzip and deflate go out as a header while the body is copied still compressed. The
            // comparison is case-sensitive, so GZIP reaches the catch below and gets the same
            // header.
            if ( contentEncoding.Equals("deflate") || contentEncoding.Equals("gzip"))
            {
              response.AppendHeader("Content-Encoding", contentEncoding);
            }
            else
            {
              try
              {
                // A Content-Encoding that names a character set becomes the response encoding
                // instead of a header.
                response.ContentEncoding = Encoding.GetEncoding(contentEncoding);
              }
              catch
              {
                // Not a character set but a compression such as br: the client decodes it.
                response.AppendHeader("Content-Encoding", contentEncoding);
              }
            }
          }

          response.Charset = resp.CharacterSet;
          // Starts a seekable output stream at offset zero before the upstream body is written.
          if (response.OutputStream.CanSeek)
            response.OutputStream.Position = 0;
          // The body bytes are copied unchanged; a null stream leaves the body empty.
          resp.GetResponseStream()?.CopyTo(response.OutputStream);
        }
      }
      finally
      {
        // Closes the successful response; on the error path resp is still null.
        resp?.Close();
      }
    }
  }
}
