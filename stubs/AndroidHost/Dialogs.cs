/*
 * The phone's dialogs: Xamarin.Forms' Page.DisplayAlert, DisplayActionSheet and DisplayPromptAsync
 * send their arguments through MessagingCenter (Page.AlertSignalName, ActionSheetSignalName,
 * PromptSignalName) for the platform to show. The host receives them here, keeps them pending
 * (newest on top, as dialogs stack on a phone), prints them with the screen and resolves the newest
 * one when the user answers (command "answer BUTTON") or presses back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
    /// <summary>
    /// The dialogs waiting for the user.
    /// </summary>
    internal sealed class Dialogs
    {
        readonly object gate = new object();
        readonly List<Dialog> pending = new List<Dialog>();

        /// <summary>
        /// Called when a dialog arrives (on the thread that showed it).
        /// </summary>
        public Action Arrived { get; set; }

        /// <summary>
        /// Whether any dialog waits for the user.
        /// </summary>
        public bool Any
        {
            get
            {
                lock (gate)
                {
                    return pending.Count > 0;
                }
            }
        }

        /// <summary>
        /// Starts listening for the dialogs pages show.
        /// </summary>
        public void Subscribe()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => Add(new AlertDialog(args)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => Add(new ActionSheetDialog(args)));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => Add(new PromptDialog(args)));
        }

        /// <summary>
        /// The lines that show the pending dialogs, oldest first.
        /// </summary>
        public IEnumerable<string> Describe()
        {
            lock (gate)
            {
                return pending.Select(d => d.Describe()).ToList();
            }
        }

        /// <summary>
        /// Answers the newest dialog with the given button (matched without regard to case, whole
        /// text first, then a part of it). A prompt takes any other text as the text typed in.
        /// </summary>
        /// <param name="button">The button text, or for a prompt the text to enter.</param>
        /// <returns>Null when answered, else what went wrong.</returns>
        public string Answer(string button)
        {
            Dialog dialog;
            lock (gate)
            {
                dialog = pending.LastOrDefault();
            }

            if (dialog == null)
            {
                return "no alert or action sheet is shown";
            }

            string problem = dialog.Answer(button);
            if (problem == null)
            {
                Remove(dialog);
            }
            return problem;
        }

        /// <summary>
        /// Dismisses the newest dialog as the back key does (an alert answers its cancel button, an
        /// action sheet and a prompt answer null).
        /// </summary>
        /// <returns>False when no dialog was shown.</returns>
        public bool Dismiss()
        {
            Dialog dialog;
            lock (gate)
            {
                dialog = pending.LastOrDefault();
            }

            if (dialog == null)
            {
                return false;
            }

            dialog.Dismiss();
            Remove(dialog);
            return true;
        }

        void Add(Dialog dialog)
        {
            lock (gate)
            {
                pending.Add(dialog);
            }
            Arrived?.Invoke();
        }

        void Remove(Dialog dialog)
        {
            lock (gate)
            {
                pending.Remove(dialog);
            }
        }

        /// <summary>
        /// Picks the button that matches the user's text: whole text first, then (unless only the
        /// whole text may match) a part of it.
        /// </summary>
        static string Match(string text, IEnumerable<string> buttons, bool wholeOnly = false)
        {
            var candidates = buttons.Where(b => !string.IsNullOrEmpty(b)).ToList();
            string wanted = Text.Unwrap(text);
            string whole = candidates.FirstOrDefault(b => string.Equals(b.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
            if (whole != null || wholeOnly || wanted.Length == 0)
            {
                return whole;
            }
            return candidates.FirstOrDefault(b => b.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        static string Bracket(string button)
        {
            return "[" + Text.OneLine(button) + "]";
        }

        /// <summary>
        /// One pending dialog.
        /// </summary>
        abstract class Dialog
        {
            /// <summary>
            /// The line that shows it.
            /// </summary>
            public abstract string Describe();

            /// <summary>
            /// Resolves it with the given button; returns what went wrong or null.
            /// </summary>
            public abstract string Answer(string button);

            /// <summary>
            /// Resolves it as the back key does.
            /// </summary>
            public abstract void Dismiss();
        }

        /// <summary>
        /// DisplayAlert: a title, a message and one or two buttons.
        /// </summary>
        sealed class AlertDialog : Dialog
        {
            readonly AlertArguments args;

            public AlertDialog(AlertArguments args)
            {
                this.args = args;
            }

            public override string Describe()
            {
                var line = "ALERT " + Text.OneLine(args.Title) + ": " + Text.OneLine(args.Message);
                if (!string.IsNullOrEmpty(args.Accept))
                {
                    line += " " + Bracket(args.Accept);
                }
                if (!string.IsNullOrEmpty(args.Cancel))
                {
                    line += " " + Bracket(args.Cancel);
                }
                return line;
            }

            public override string Answer(string button)
            {
                string chosen = Match(button, new[] { args.Accept, args.Cancel });
                if (chosen == null)
                {
                    return "the alert has no button \"" + button + "\"";
                }
                args.SetResult(chosen == args.Accept);
                return null;
            }

            public override void Dismiss()
            {
                args.SetResult(false);
            }
        }

        /// <summary>
        /// DisplayActionSheet: a title and a list of buttons, maybe a destructive one and a cancel one.
        /// </summary>
        sealed class ActionSheetDialog : Dialog
        {
            readonly ActionSheetArguments args;

            public ActionSheetDialog(ActionSheetArguments args)
            {
                this.args = args;
            }

            IEnumerable<string> AllButtons()
            {
                foreach (var button in args.Buttons ?? Enumerable.Empty<string>())
                {
                    yield return button;
                }
                yield return args.Destruction;
                yield return args.Cancel;
            }

            public override string Describe()
            {
                var line = "ACTIONS " + Text.OneLine(args.Title) + ":";
                foreach (var button in AllButtons().Where(b => !string.IsNullOrEmpty(b)))
                {
                    line += " " + Bracket(button);
                }
                return line;
            }

            public override string Answer(string button)
            {
                string chosen = Match(button, AllButtons());
                if (chosen == null)
                {
                    return "the action sheet has no button \"" + button + "\"";
                }
                args.SetResult(chosen);
                return null;
            }

            public override void Dismiss()
            {
                args.SetResult(null);
            }
        }

        /// <summary>
        /// DisplayPromptAsync: a title, a message, a text field and two buttons.
        /// </summary>
        sealed class PromptDialog : Dialog
        {
            readonly PromptArguments args;

            public PromptDialog(PromptArguments args)
            {
                this.args = args;
            }

            public override string Describe()
            {
                return "PROMPT " + Text.OneLine(args.Title) + ": " + Text.OneLine(args.Message)
                    + " [" + Text.OneLine(args.Placeholder) + ": " + Text.OneLine(args.InitialValue) + "]"
                    + " " + Bracket(args.Accept) + " " + Bracket(args.Cancel);
            }

            public override string Answer(string button)
            {
                string chosen = Match(button, new[] { args.Accept, args.Cancel }, true);
                if (chosen != null && chosen == args.Cancel)
                {
                    args.SetResult(null);
                }
                else if (chosen != null)
                {
                    args.SetResult(args.InitialValue ?? string.Empty);
                }
                else
                {
                    args.SetResult(button);
                }
                return null;
            }

            public override void Dismiss()
            {
                args.SetResult(null);
            }
        }
    }
}
