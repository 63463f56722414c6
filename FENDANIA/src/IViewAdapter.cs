/*
 * Contract the page uses on every field adapter: validation, toolbar items, layout hints, and
 * cached caption and content views; ViewAdapter implements it.
 */
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;

namespace FENDANIA
{
    public interface IViewAdapter
    {
        bool IsValid(StringBuilder sb);
        IViewDataContext DataContext { get; }
        List<ToolbarItem> CreateToolbarItems();
        bool IsScrollable { get; }
        int HorizontalWeight { get; }
        string LabelText { get; }
        View GetOrCreateCaption();
        View GetOrCreateContent();
        bool Focus(bool noKeyboard);
    }
}
