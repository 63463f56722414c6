/*
 * Plays the part of Xamarin.Forms' Android renderers of pages and layouts, which are not on the
 * stand-in phone (the renderers the app registers are created by Renderers): it finds the page
 * the phone shows (Application.MainPage; a flyout page's Detail, or its Flyout while IsPresented;
 * a navigation page's or tabbed page's CurrentPage; the top modal page over all of these), raises
 * Appearing and Disappearing when the pages on screen change, and lays the shown page out at the
 * size of a phone's screen. Like renderers it marks every page of the tree and every view of the
 * shown page as having a platform (IsPlatformEnabled): without it Page.DisplayAlert and
 * DisplayActionSheet keep their dialogs back and a page does not lay its content out. It runs on the
 * UI thread after every work item (UiThread.AfterEachItem).
 *
 * Appearing follows the Android renderers: a flyout page's Flyout and Detail are both attached to
 * the window while the flyout page is, so opening or closing the side menu does not make the detail
 * page disappear; only a modal page on top does. Showing another detail page closes the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace AndroidHost
{
    /// <summary>
    /// The pages on screen and their lifecycle.
    /// </summary>
    internal sealed class Pages
    {
        /// <summary>
        /// The phone's screen in device-independent units.
        /// </summary>
        public static readonly Rectangle ScreenBounds = new Rectangle(0, 0, 360, 640);

        List<Page> live = new List<Page>();
        Page laidOutPage;
        View laidOutContent;
        Page knownDetail;

        /// <summary>
        /// Told of an exception thrown by an Appearing or Disappearing handler or by the layout.
        /// </summary>
        public Action<Exception> Crashed { get; set; }

        /// <summary>
        /// The app MainActivity loaded.
        /// </summary>
        public static Application App
        {
            get { return Application.Current ?? Xamarin.Forms.Platform.Android.FormsAppCompatActivity.LoadedApplication; }
        }

        /// <summary>
        /// The app's main page, or null before it has one.
        /// </summary>
        public static Page Root
        {
            get { return App?.MainPage; }
        }

        /// <summary>
        /// The flyout page at the root (the app's side menu), or null.
        /// </summary>
        public static FlyoutPage Flyout
        {
            get { return Root as FlyoutPage; }
        }

        /// <summary>
        /// The modal page on top, or null when none is shown.
        /// </summary>
        public static Page TopModal
        {
            get
            {
                Page root = Root;
                if (root == null)
                {
                    return null;
                }
                return root.Navigation.ModalStack.LastOrDefault();
            }
        }

        /// <summary>
        /// The pages from the root (or the top modal page) down to the page the phone shows; empty
        /// before the app has a main page.
        /// </summary>
        public static List<Page> VisibleChain()
        {
            var chain = new List<Page>();
            Page page = TopModal ?? Root;
            while (page != null && !chain.Contains(page))
            {
                chain.Add(page);
                page = ShownChild(page);
            }
            return chain;
        }

        /// <summary>
        /// The page shown, or null.
        /// </summary>
        public static Page Visible
        {
            get { return VisibleChain().LastOrDefault(); }
        }

        /// <summary>
        /// Brings the lifecycle and the layout up to date with the page tree; returns true when it
        /// raised events or laid a page out.
        /// </summary>
        public bool Sync()
        {
            bool changed = false;
            for (int round = 0; round < 10; round++)
            {
                if (!SyncOnce())
                {
                    break;
                }
                changed = true;
            }
            return changed;
        }

        bool SyncOnce()
        {
            bool changed = false;
            Page root = Root;
            if (root != null)
            {
                EnablePlatform(root, new HashSet<Page>());
                foreach (var modal in root.Navigation.ModalStack)
                {
                    EnablePlatform(modal, new HashSet<Page>());
                }
            }

            var flyout = root as FlyoutPage;
            if (flyout != null)
            {
                if (knownDetail != null && flyout.Detail != knownDetail && flyout.IsPresented)
                {
                    ((IElementController)flyout).SetValueFromRenderer(FlyoutPage.IsPresentedProperty, false);
                    changed = true;
                }
                knownDetail = flyout.Detail;
            }

            var now = new List<Page>();
            Page top = TopModal ?? root;
            if (top != null)
            {
                CollectLive(top, now);
            }

            var gone = live.Where(p => !now.Contains(p)).Reverse().ToList();
            var come = now.Where(p => !live.Contains(p)).ToList();
            live = now;
            foreach (var page in gone)
            {
                Safely(() => ((IPageController)page).SendDisappearing());
                changed = true;
            }
            foreach (var page in come)
            {
                Safely(() => ((IPageController)page).SendAppearing());
                changed = true;
            }

            // Only a page that shows content is laid out: a container whose shown child is missing
            // (a flyout page before its Detail is set) cannot be.
            Page visible = Visible;
            if (IsContainer(visible))
            {
                visible = null;
            }
            View content = (visible as ContentPage)?.Content;
            bool newViews = visible != null && EnableViews(visible);
            if (visible != null && (visible != laidOutPage || content != laidOutContent || newViews))
            {
                laidOutPage = visible;
                laidOutContent = content;
                Safely(() =>
                {
                    visible.Layout(ScreenBounds);
                    visible.ForceLayout();
                });
                changed = true;
            }
            else if (visible == null)
            {
                laidOutPage = null;
                laidOutContent = null;
            }

            return changed;
        }

        /// <summary>
        /// Whether a page only holds other pages.
        /// </summary>
        public static bool IsContainer(Page page)
        {
            return page is FlyoutPage || page is NavigationPage || page is MultiPage<Page>;
        }

        /// <summary>
        /// The child page a container shows.
        /// </summary>
        static Page ShownChild(Page page)
        {
            switch (page)
            {
                case FlyoutPage flyout:
                    return flyout.IsPresented ? flyout.Flyout : flyout.Detail;
                case NavigationPage navigation:
                    return navigation.CurrentPage;
                case TabbedPage tabbed:
                    return tabbed.CurrentPage;
                case CarouselPage carousel:
                    return carousel.CurrentPage;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The pages attached to the window under a page, containers before their children.
        /// </summary>
        static void CollectLive(Page page, List<Page> into)
        {
            if (page == null || into.Contains(page))
            {
                return;
            }
            into.Add(page);
            switch (page)
            {
                case FlyoutPage flyout:
                    CollectLive(flyout.Flyout, into);
                    CollectLive(flyout.Detail, into);
                    break;
                case NavigationPage navigation:
                    CollectLive(navigation.CurrentPage, into);
                    break;
                case TabbedPage tabbed:
                    CollectLive(tabbed.CurrentPage, into);
                    break;
                case CarouselPage carousel:
                    CollectLive(carousel.CurrentPage, into);
                    break;
            }
        }

        /// <summary>
        /// Marks a page and the pages under it (navigation stacks, tabs, flyout and detail) as
        /// having a platform, as their renderers would.
        /// </summary>
        static void EnablePlatform(Page page, HashSet<Page> seen)
        {
            if (page == null || !seen.Add(page))
            {
                return;
            }
            if (!page.IsPlatformEnabled)
            {
                page.IsPlatformEnabled = true;
            }
            foreach (var child in ((IPageController)page).InternalChildren.OfType<Page>().ToList())
            {
                EnablePlatform(child, seen);
            }
            if (page is FlyoutPage flyout)
            {
                EnablePlatform(flyout.Flyout, seen);
                EnablePlatform(flyout.Detail, seen);
            }
        }

        /// <summary>
        /// Marks the views of the shown page as having a platform, as their renderers would when
        /// they are created; a page lays its content out only when it has. Returns true when a view
        /// was new.
        /// </summary>
        static bool EnableViews(Element element)
        {
            bool any = false;
            if (element is VisualElement visual && !(element is Page) && !visual.IsPlatformEnabled)
            {
                visual.IsPlatformEnabled = true;
                any = true;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                if (!(child is Page))
                {
                    any |= EnableViews(child);
                }
            }
            return any;
        }

        void Safely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Crashed?.Invoke(e);
            }
        }
    }
}
