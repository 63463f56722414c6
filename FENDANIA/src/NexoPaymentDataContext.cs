/*
 * Runs a payment request that is encoded in a memo field's text and writes the response back into
 * the same text. The text has the form REQUEST|id|host|port|user|password|base64 body. The command
 * posts the decoded body as JSON to that host with Basic authentication, then replaces the text
 * with RESPONSE|id|code|base64 message and ends editing.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Forms;
using FENDANIA.DataModel;

namespace FENDANIA
{
    public class NexoPaymentDataContext : FieldViewDataContext<Memo>
    {
        public NexoPaymentDataContext(FormPageAdapter pageAdapter, Memo dataItem) : base(pageAdapter, dataItem)
        {
        }

        /// <summary>
        /// The command is enabled only while the text still holds a request, so once the response
        /// is written it can no longer run.
        /// </summary>
        public override bool Enabled => !string.IsNullOrEmpty(this.Text) && this.Text.StartsWith("REQUEST|");

        public Command PaymentCommand => new Command(async () =>
        {
            var request = this.Text;

            CorePCL.Log.WriteLine("ProcessPayment: request received");

            if (!string.IsNullOrEmpty(request))
            {
                var splittedData = request.Split('|');

                // Exactly seven parts are required. Anything else, such as an extra '|' inside a
                // field, makes the command do nothing.
                if (splittedData.Length == 7 && splittedData[0] == "REQUEST")
                {
                    var requestID = splittedData[1];
                    var ipAddress = splittedData[2];
                    var port = splittedData[3];
                    var username = splittedData[4];
                    var password = splittedData[5];
                    // Convert.FromBase64String throws on invalid base64. The exception is thrown
                    // before ProcessPayment runs, so the text stays unchanged.
                    var body = Encoding.UTF8.GetString(Convert.FromBase64String(splittedData[6]));

                    var result = await ProcessPayment(ipAddress, port, username, password, body);

                    // The request id is echoed back, and the message is base64-encoded so that a
                    // '|' in it cannot break the field layout.
                    this.Text = $"RESPONSE|{requestID}|{result.Code}|{Convert.ToBase64String(Encoding.UTF8.GetBytes(result.Message))}";

                    await this.PageAdapter.EndEdit();
                }
            }
        });

        /// <summary>
        /// Never throws. Any exception, including a port that is not a number, gives Code -1 with
        /// the exception message, and otherwise Code is the HTTP status. The progress indicator is
        /// ended in finally on every path.
        /// </summary>
        private async Task<NexoPaymentResult> ProcessPayment(string ipAddress, string port, string username, string password, string body)
        {
            using HttpClient client = new HttpClient()
            {
                Timeout = TimeSpan.FromMinutes(2),
            };

            PageAdapter.OperationProgress.Begin();
            PageAdapter.OperationProgress.SetMessage(Localization.GetText("PaymentActionButton"));

            try
            {
                var url = new UriBuilder("http", ipAddress, Convert.ToInt32(port)).ToString();

                CorePCL.Log.WriteLine($"ProcessPayment: {url}");

                HttpContent httpContent = new StringContent(body, Encoding.UTF8, "application/json");
                // Builds a standard Basic header from the ASCII bytes of user:password.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}")));

                using (HttpResponseMessage httpResponse = await client.PostAsync(url, httpContent))
                {
                    var responseContent = await httpResponse.Content.ReadAsStringAsync();

                    return new NexoPaymentResult()
                    {
                        Code = (int)httpResponse.StatusCode,
                        Message = responseContent,
                    };
                }
            }
            catch (Exception err)
            {
                CorePCL.Log.WriteLine(err.ToString());

                return new NexoPaymentResult()
                {
                    Code = -1,
                    Message = err.Message,
                };
            }
            finally
            {
                PageAdapter.OperationProgress.End();
            }
        }

        private struct NexoPaymentResult
        {
            public int Code { get; set; }
            public string Message { get; set; }
        }
    }
}
