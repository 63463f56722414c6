/*
 * Keeps a destination list mirroring a source list, each destination item produced from the source
 * item at the same position by the converter. The constructor fills the destination from scratch.
 * When the source raises collection-change notifications, each add, move, remove, replace or reset
 * is applied to the destination at the matching indices until Dispose unsubscribes.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;

namespace FENDANIA
{
	/// <summary>
	/// Takes an Observable collection that changes from somewhere else (IList<S>)
	/// and have the current collection (IList<D>) reflects the change.
	/// Current collection items are instances of the destination type (D) and
	/// computed from the source collection data (S)
	/// </summary>
	public class CollectionSynchronizer<S, D> : IDisposable
	{
		private IList<S> source;
		private IList<D> dest;
		private Func<S, D> converter;

		public CollectionSynchronizer(IList<S> source, IList<D> dest, Func<S, D> converter)
		{
			this.source = source;
			this.dest = dest;
			this.converter = converter;

			// A source without change notifications is copied once by the full synchronization
			// below and is not tracked afterwards.
			var observableCollection = source as INotifyCollectionChanged;
			if (observableCollection != null)
			{
				observableCollection.CollectionChanged += HandleCollectionChanged;
			}

			DoFullSynchronization();
		}

		private void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{

			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					// New items go in at consecutive positions; for example, two items added at
					// NewStartingIndex 2 are converted and inserted at 2 and then 3.
					Int32 index = e.NewStartingIndex;
                    foreach (var newItem in e.NewItems.Cast<S>())
					{
						dest.Insert(index++, this.converter(newItem));
					}
					break;
				case NotifyCollectionChangedAction.Move:
					// Move reuses the already converted item instead of calling the converter
					// again.
					var currentDestinationItem = dest[e.OldStartingIndex];
					dest.RemoveAt(e.OldStartingIndex);
					dest.Insert(e.NewStartingIndex, currentDestinationItem);
					break;
				case NotifyCollectionChangedAction.Remove:
					dest.RemoveAt(e.OldStartingIndex);
					break;
				case NotifyCollectionChangedAction.Replace:
					dest.RemoveAt(e.OldStartingIndex);
					// The item currently in the source at the new index is converted, so the
					// destination receives the replacement value.
					dest.Insert(e.NewStartingIndex, this.converter(source[e.NewStartingIndex]));
					break;
				case NotifyCollectionChangedAction.Reset:
					DoFullSynchronization();
					break;
			}
		}

		public void RefreshDestinationItems()
		{
			// Reconverts each destination position from the source item at the same index, which
			// relies on both lists having equal length. Use this when source items change
			// internally without a collection event.
			for (int i = 0; i < dest.Count; i++)
				dest[i] = this.converter(source[i]);
		}

		private void DoFullSynchronization()
		{
			dest.Clear();
			foreach (S item in source)
			{
				dest.Add(this.converter(item));
			}
		}

		public void Dispose()
		{
			if (source != null)
			{
				var observableCollection = source as INotifyCollectionChanged;
				if (observableCollection != null)
				{
					observableCollection.CollectionChanged -= HandleCollectionChanged;
				}

				source = null;
			}

			dest = null;
		}
	}
}
