using System.Collections.Generic;
using System.Text.Json;
using FENDANIA.Services.Navigation;

namespace FENDANIA.Services.Voice
{
    /// <summary>
    /// What the AI is about to do, spoken while it works. Without this, the agent can open a
    /// form, filter the search and press OK inside one answer and the listener hears silence from
    /// start to finish. The phrases are generic per verb ("opening a form", "pressing a button") and
    /// only name what the caller already said - its own words, or the caption of a control that is
    /// on screen right now.
    /// </summary>
    public static class ToolProgressPhrases
    {
        /// <summary>The phrase for one tool call, or null when the call needs no announcement.</summary>
        public static string Describe(string functionName,
            IReadOnlyDictionary<string, JsonElement> args, AgentBrowser browser,
            System.Func<string, string> text)
        {
            switch (functionName)
            {
                case "show_form":
                {
                    var target = Arg(args, "target");
                    var filter = Arg(args, "filter");
                    if (!string.IsNullOrWhiteSpace(filter))
                        return string.Format(text("AIVoiceProgressSearch"), filter.Trim());

                    // "menu" is the navigator's whole list, not a group.
                    if (string.Equals(target?.Trim(), "menu", System.StringComparison.OrdinalIgnoreCase))
                        return text("AIVoiceProgressMenu");

                    // A row has no caption of its own, so a record gets the generic phrase.
                    if (HandleRef.TryParse(target, out var handle) && handle.Row != null)
                        return text("AIVoiceProgressRecord");

                    var targetCaption = browser.CaptionOf(target);
                    return targetCaption != null
                        ? string.Format(text("AIVoiceProgressOpen"), targetCaption)
                        : text("AIVoiceProgressOpenGeneric");
                }
                case "save_form":
                    return text("AIVoiceProgressSave");
                case "run_action":
                {
                    // A button without a known caption gets the generic phrase. This is an observer,
                    // not a gate - a phrase that is never spoken cannot stop the call it describes.
                    var caption = browser.CaptionOf(Arg(args, "button"));
                    return caption == null ? text("AIVoiceProgressActionGeneric")
                        : string.Format(text("AIVoiceProgressAction"), caption);
                }
                case "open_form":
                    return text("AIVoiceProgressOpenForm");
                default:
                    return null;
            }
        }

        private static string Arg(IReadOnlyDictionary<string, JsonElement> args, string key)
        {
            if (args == null || !args.TryGetValue(key, out var value)) return null;

            if (value.ValueKind == JsonValueKind.Null) return null;
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }
    }
}
