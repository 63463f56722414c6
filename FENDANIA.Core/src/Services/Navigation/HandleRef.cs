/*
 * Parses and prints tool references to forms, elements and table rows, and carries server-call
 * outcomes as a success form or error text. QISessionFormServer serves IFormServer by passing each
 * request to a QISession through one wrapper, CallAsync. CallAsync retries after waits, logs in
 * again once on an expired ticket and turns every other failure into readable error text. Loading
 * a form takes two steps: a data request runs first, and its timestamp keys a cached form
 * definition, which is fetched and stored on a miss. The data from the first request is then
 * merged into that definition, which is what the caller gets.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FENDANIA.Services.Navigation
{
    /// <summary>
    /// A reference in the tool language: form handle, optional element and optional row, e.g. "F1", "F3.e22", "F1.g1.r2".
    /// </summary>
    public sealed class HandleRef
    {
        /// <summary>
        /// Accepts "F" plus digits, optionally followed by an element letter e, b or g with digits
        /// and then a ".r" row number; case-insensitive with surrounding whitespace allowed, so "
        /// f3.G1.R2 " matches.
        /// </summary>
        private static readonly Regex Pattern = new Regex(@"^\s*(F[0-9]+)(?:\.([ebg])([0-9]+)(?:\.r([0-9]+))?)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Only a table element may carry a row; the row number is parsed in the invariant culture.
        public static bool TryParse(string text, out HandleRef handle)
        {
            handle = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var match = Pattern.Match(text);
            if (!match.Success) return false;
            string kind = match.Groups[2].Success ? match.Groups[2].Value.ToLowerInvariant() : null;
            // Only a g element may carry a row, so "F1.e2.r1" is rejected.
            if (match.Groups[4].Success && kind != "g") return false;
            int? row = null;
            if (match.Groups[4].Success)
            {
                // NumberStyles.None accepts only digits, and a value too large for int (e.g.
                // r99999999999) makes the whole parse fail.
                if (!int.TryParse(match.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsedRow)) return false;
                row = parsedRow;
            }
            // The form is stored upper case and the element letter lower case, with its digits as
            // written; " f3.G12 " gives Form "F3" and Element "g12".
            handle = new HandleRef
            {
                Form = match.Groups[1].Value.ToUpperInvariant(),
                Element = kind == null ? null : kind + match.Groups[3].Value,
                Row = row
            };
            return true;
        }

        public string Form { get; private set; }
        public string Element { get; private set; }
        public int? Row { get; private set; }

        /// <summary>
        /// Rebuilds canonical text; the row comes from the parsed int, so "F1.g1.r02" prints as
        /// "F1.g1.r2".
        /// </summary>
        public override string ToString()
        {
            if (Element == null) return Form;
            return Row.HasValue ? Form + "." + Element + ".r" + Row : Form + "." + Element;
        }
    }

    /// <summary>
    /// Outcome of a server call: the returned form on success, otherwise the error text.
    /// </summary>
    public sealed class FormServerResult
    {
        /// <summary>
        /// Form is set only by Ok and Error only by Fail; the other one stays null.
        /// </summary>
        public bool Success { get; private set; }
        public FENDANIA.DataModel.Form Form { get; private set; }
        public string Error { get; private set; }

        public static FormServerResult Ok(FENDANIA.DataModel.Form form) => new FormServerResult { Success = true, Form = form };
        public static FormServerResult Fail(string error) => new FormServerResult { Success = false, Error = error };
    }

    /// <summary>
    /// Server-backed navigation: opens a form and datasets through the existing session, reusing its cache logic.
    /// </summary>
    public sealed class QISessionFormServer : IFormServer
    {
        private readonly QISession _session;

        public QISessionFormServer(QISession session)
        {
            // A null session is rejected here, so every call can use _session without checks.
            _session = session ?? throw new ArgumentNullException(nameof(session));
        }

        /// <summary>
        /// The first request passes the text and active filters and returns data plus a TimeStamp;
        /// a cached definition for the function and that timestamp is reused, otherwise a second
        /// request fetches the definition and stores it.
        /// </summary>
        public async System.Threading.Tasks.Task<FormServerResult> LoadFormAsync(string functionId, string masterId, string textFilter, string activeFilter)
        {
            var result = await CallAsync(() => _session.GetFormAsync(functionId, masterId, false, true, textFilter, activeFilter));
            if (!result.Success) return result;
            var timeStamp = result.Form.TimeStamp;
            // In debug mode the cache is never read, so the definition is always fetched again,
            // but it is still written to the cache.
            var cached = _session.Configuration.DebugMode ? null : await _session.FormCache.GetForm(functionId, timeStamp);
            if (cached == null)
            {
                var definition = await CallAsync(() => _session.GetFormAsync(functionId, masterId, true, false));
                if (!definition.Success) return definition;
                await _session.FormCache.UpdateForm(functionId, timeStamp, definition.Form);
                cached = definition.Form;
            }
            // The data from the first request is merged into the definition's data module, and the
            // definition is what the caller receives.
            FENDANIA.DataModel.FormHelper.MergeDataModules(cached.DataModule, result.Form.DataModule);
            return FormServerResult.Ok(cached);
        }

        public async System.Threading.Tasks.Task<FormServerResult> LoadSelectionFormAsync(string dspfid, string fieldName, FENDANIA.DataModel.Form sourceForm, FENDANIA.DataModel.Record originalRecord, string textFilter, string activeFilter)
        {
            var result = await CallAsync(() => _session.GetSelectFunctionAsync(dspfid, fieldName, sourceForm, originalRecord, textFilter, activeFilter));
            if (!result.Success) return result;
            // Selection definitions are cached under a composite key, e.g. dspfid "D1", field
            // "Name" and PFID "P9" give "D1_Name_P9"; unlike LoadFormAsync there is no debug-mode
            // bypass.
            var cacheKey = $"{dspfid}_{fieldName}_{result.Form.PFID}";
            var cached = await _session.FormCache.GetForm(cacheKey, result.Form.TimeStamp);
            if (cached == null)
            {
                var definition = await CallAsync(() => _session.GetFormAsync(result.Form.PFID, null, true, false));
                if (!definition.Success) return definition;
                await _session.FormCache.UpdateForm(cacheKey, result.Form.TimeStamp, definition.Form);
                cached = definition.Form;
            }
            FENDANIA.DataModel.FormHelper.MergeDataModules(cached.DataModule, result.Form.DataModule);
            return FormServerResult.Ok(cached);
        }

        public Task<FormServerResult> ExecuteSelectionAsync(string dspfid, string fieldName, FENDANIA.DataModel.Form sourceForm, FENDANIA.DataModel.Form selectionForm, string selectionDspfid, FENDANIA.DataModel.Record selectedRecord, FENDANIA.DataModel.Record originalRecord)
            => CallAsync(() => _session.ExecuteSelectFunctionAsync(dspfid, fieldName, sourceForm, selectionForm, selectionDspfid, selectedRecord, originalRecord));

        public Task<FormServerResult> ExecuteFunctionAsync(string pfpfid, FENDANIA.DataModel.Form form, string dspfid, FENDANIA.DataModel.Record record)
            => CallAsync(() => _session.ExecuteFunctionAsync(pfpfid, form, dspfid, record));

        /// <summary>
        /// The dataset id is passed to the session twice, in its first and fourth parameters.
        /// </summary>
        public Task<FormServerResult> ProcessFieldChangeAsync(string dspfid, string fieldName, FENDANIA.DataModel.Form form, FENDANIA.DataModel.Record record)
            => CallAsync(() => _session.ProcessFieldChangeAsync(dspfid, fieldName, form, dspfid, record));

        public Task<FormServerResult> SetDataAsync(FENDANIA.DataModel.Form form) => CallAsync(() => _session.SetDataAsync(form));
        public Task<FormServerResult> ProcessDataAsync(FENDANIA.DataModel.Form form) => CallAsync(() => _session.ProcessDataAsync(form));

        /// <summary>
        /// Three waits allow up to four attempts of the same call, two seconds apart.
        /// </summary>
        private const int MaxWaitRetries = 3;

        /// <summary>
        /// Each invocation keeps its own wait count and relogin flag; OK returns the form,
        /// WaitAndRetry and TicketExpired loop back to the same call, and any other status fails at
        /// once. Every attempt's duration and status are logged.
        /// </summary>
        private async System.Threading.Tasks.Task<FormServerResult> CallAsync(Func<System.Threading.Tasks.Task<QISession.FormResult>> call)
        {
            bool reloggedIn = false;
            int waits = 0;
            while (true)
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var result = await call();
                CorePCL.Log.WriteLine($"[AITiming]   SOAP call {stopwatch.ElapsedMilliseconds} ms ({result.Status})");
                switch (result.Status)
                {
                    case QISession.ResultStatusEnum.OK:
                        return FormServerResult.Ok(result.Form);
                    case QISession.ResultStatusEnum.WaitAndRetry:
                        // E.g. four WaitAndRetry replies in a row fail after three two-second
                        // waits.
                        if (waits >= MaxWaitRetries) return Fail(result);
                        waits++;
                        await System.Threading.Tasks.Task.Delay(2000);
                        continue;
                    case QISession.ResultStatusEnum.TicketExpired:
                        // Only one relogin per invocation, so a second expired ticket after
                        // logging in again fails without another login.
                        if (reloggedIn) return Fail(result);
                        reloggedIn = true;
                        // A failed relogin returns a fixed message instead of the description of
                        // the original call's error.
                        if ((await _session.LoginAsync(null, null)).Status != QISession.ResultStatusEnum.OK)
                            return FormServerResult.Fail("The session expired and re-login failed.");
                        CorePCL.Log.WriteLine("[QISessionFormServer] Relogin successful, retrying call.");
                        continue;
                    default:
                        return Fail(result);
                }
            }
        }

        /// <summary>
        /// Logs the status and exception message, then returns the same information as tool-facing
        /// error text.
        /// </summary>
        private static FormServerResult Fail(QISession.Result result)
        {
            CorePCL.Log.WriteLine($"[QISessionFormServer] Call failed: {result.Status} {result.Exception?.Message}");
            return FormServerResult.Fail(DescribeError(result));
        }

        /// <summary>
        /// The explanation of a failed call for the tool result: status plus the exception message, if any.
        /// </summary>
        private static string DescribeError(QISession.Result result)
        {
            // E.g. a status with exception message "timeout" gives "Server error (<status>):
            // timeout"; without a message only the status is shown.
            var message = result.Exception?.Message;
            return string.IsNullOrWhiteSpace(message)
                ? $"Server error ({result.Status})."
                : $"Server error ({result.Status}): {message}";
        }
    }
}
