/*
 * Gives the data-bearing controls of a form short ids that an agent can refer to. Build walks the
 * containers and their items once, in design order. Grids, buttons and edit or memo fields each
 * get their own prefix and counter, and every other item is ignored. Add keeps each element in a
 * list plus two lookups, one by id and one by item reference.
 */
using System.Collections.Generic;
using QI.Core.Polyfills;
using FENDANIA.DataModel;

namespace FENDANIA.Services.Navigation
{
    public sealed class FormElement
    {
        public FormElement(string id, ElementKind kind, ContainerItem item)
        {
            Id = id;
            Kind = kind;
            Item = item;
        }

        public string Id { get; }
        public ElementKind Kind { get; }
        public ContainerItem Item { get; }
    }

    /// <summary>
    /// Stable form-local element ids ("e3", "g1", "b2"), assigned in design order over
    /// Design.Containers: grids, buttons, and edit/memo fields.
    /// </summary>
    public sealed class FormElementIndex
    {
        /// <summary>
        /// Holds elements in the order Build found them.
        /// </summary>
        private readonly List<FormElement> _all = new List<FormElement>();
        /// <summary>
        /// Ids are looked up ignoring case, so "E3" finds "e3".
        /// </summary>
        private readonly Dictionary<string, FormElement> _byId =
            new Dictionary<string, FormElement>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Items are matched by reference, so two distinct items that compare equal still map to
        /// their own elements.
        /// </summary>
        private readonly Dictionary<ContainerItem, FormElement> _byItem =
            new Dictionary<ContainerItem, FormElement>(ReferenceEqualityComparer.Instance);

        public List<FormElement> All => _all;

        public FormElement Find(string id)
            => id != null && _byId.TryGetValue(id, out var e) ? e : null;

        public FormElement ForItem(ContainerItem item)
            => item != null && _byItem.TryGetValue(item, out var e) ? e : null;

        public static FormElementIndex Build(Form form)
        {
            var index = new FormElementIndex();
            // Counters are per kind: the first edit field is "e1" even if grids and buttons came
            // before it.
            int editCount = 0, buttonCount = 0, gridCount = 0;
            // A null form, design or container list yields an empty index instead of throwing.
            foreach (var container in form?.Design?.Containers ?? new List<Container>())
            {
                foreach (var item in container?.Items ?? new List<ContainerItem>())
                {
                    switch (item)
                    {
                        case Grid _:
                            index.Add(new FormElement("g" + (++gridCount), ElementKind.Grid, item));
                            break;
                        case Button _:
                            index.Add(new FormElement("b" + (++buttonCount), ElementKind.Button, item));
                            break;
                        // Font-icon edits are skipped before the edit case and use up no number,
                        // so they never shift later "e" ids.
                        case Edit _ when item.Action == "QIMobile.FontIcon":
                            break; // decoration glyph, not a data-bearing control
                        case ContainerItem _ when item is Edit || item is Memo:
                            index.Add(new FormElement("e" + (++editCount), ElementKind.Field, item));
                            break;
                    }
                }
            }
            return index;
        }

        private void Add(FormElement element)
        {
            _all.Add(element);
            // Assigning by indexer means a repeated id or item replaces the earlier lookup entry,
            // while the list keeps both.
            _byId[element.Id] = element;
            _byItem[element.Item] = element;
        }
    }
}
