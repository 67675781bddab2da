// Stand-in for a phone's page renderers: tracks the page on screen, sends it Appearing and
// Disappearing, lays it out at the screen size, keeps a carousel's current item on its position
// and prints the text a person would read on it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhonePlatform
{
    public static partial class Phone
    {
        static Application s_app;
        static volatile Page s_visible;
        static List<Page> s_chain = new List<Page>();
        static List<Page> s_popups = new List<Page>();
        static bool s_checking;
        static string s_printed;
        static readonly ConditionalWeakTable<Element, object> s_watched = new ConditionalWeakTable<Element, object>();
        static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> s_itemViews = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();

        /// <summary>The page on top: a popup, a modal page, or the current page of the main page.</summary>
        public static Page VisiblePage => s_visible;

        /// <summary>The text of <paramref name="page"/> (default: the visible page) as it is printed.</summary>
        public static string ScreenText(Page page = null) => Run(() => Text(page ?? s_visible));

        /// <summary>The popups shown over the pages, bottom first.</summary>
        private static partial IReadOnlyList<Page> Popups();

        static void CheckScreen()
        {
            if (s_app == null || s_checking)
                return;
            s_checking = true;
            try
            {
                for (var i = 0; i < 10 && Update(); i++)
                {
                }
            }
            catch (Exception ex)
            {
                // An exception out of a page's Appearing or Disappearing is a crash on a phone.
                lock (Crashes)
                    Crashes.Add(ex);
                Console.Error.WriteLine("[crash] " + ex);
            }
            finally
            {
                s_checking = false;
            }
        }

        /// <summary>
        /// A new main page starts a new navigation model, as a platform head's SetPage does: the
        /// modal pages shown over the old main page are gone.
        /// </summary>
        static void DropModals(Application app)
        {
            var navigation = app.MainPage?.Navigation;
            for (var i = navigation?.ModalStack.Count ?? 0; i > 0; i--)
                navigation.PopModalAsync(false);
        }

        /// <summary>Brings the screen in line with the app's pages; true when something changed.</summary>
        static bool Update()
        {
            var changed = false;
            var root = s_app.MainPage;
            var modals = root?.Navigation.ModalStack;
            var top = modals?.Count > 0 ? modals[modals.Count - 1] : root;
            if (s_chain.Count > 0 && top != s_chain[0])
                Disappear(s_chain, new List<Page> { top });
            var chain = Path(top);
            if (!chain.SequenceEqual(s_chain))
            {
                Disappear(s_chain, chain);
                s_chain = chain;
                foreach (var page in chain)
                {
                    Show(page);
                    ((IPageController)page).SendAppearing();
                }
                changed = true;
            }
            var popups = Popups().ToList();
            foreach (var popup in s_popups.Where(p => !popups.Contains(p)).Reverse())
                ((IPageController)popup).SendDisappearing();
            foreach (var popup in popups.Where(p => !s_popups.Contains(p)).ToList())
            {
                Show(popup);
                ((IPageController)popup).SendAppearing();
                changed = true;
            }
            s_popups = popups;
            var visible = popups.LastOrDefault() ?? chain.LastOrDefault();
            if (visible != s_visible)
            {
                s_visible = visible;
                Print();
            }
            return changed;
        }

        /// <summary>
        /// Sends Disappearing to the pages of <paramref name="old"/> that <paramref name="chain"/> no
        /// longer shows, leaf first; a container still showing a page of the new chain (a Shell under
        /// its modal page) is left alone, as its Disappearing would reach that page.
        /// </summary>
        static void Disappear(List<Page> old, List<Page> chain)
        {
            for (var i = old.Count - 1; i >= 0; i--)
            {
                if (!chain.Contains(old[i]) && !(old[i] is IPageContainer<Page> container && chain.Contains(container.CurrentPage)))
                    ((IPageController)old[i]).SendDisappearing();
            }
        }

        /// <summary>The page and the pages it shows, down to the page on screen.</summary>
        static List<Page> Path(Page page)
        {
            var path = new List<Page>();
            while (page != null && !path.Contains(page))
            {
                path.Add(page);
                if (page is Shell shell)
                {
                    var section = shell.CurrentItem?.CurrentItem;
                    if (section?.CurrentItem != null)
                        ((IShellContentController)section.CurrentItem).GetOrCreateContent();
                    page = ((IShellSectionController)section)?.PresentedPage;
                }
                else if (page is IPageContainer<Page> container)
                    page = container.CurrentPage;
                else
                    page = null;
            }
            return path;
        }

        static void Show(Page page)
        {
            Enable(page);
            if (!s_watched.TryGetValue(page, out _))
            {
                s_watched.Add(page, null);
                if (page.Parent == null)
                    page.DescendantAdded += (s, e) => Enable(e.Element);
            }
            var size = Device.Info.ScaledScreenSize;
            page.Layout(new Rectangle(0, 0, size.Width, size.Height));
        }

        /// <summary>Marks the element and its descendants as rendered, as a renderer does.</summary>
        static void Enable(Element element)
        {
            if (element is VisualElement visual && !visual.IsPlatformEnabled)
                visual.IsPlatformEnabled = true;
            if (element is CarouselView carousel && !s_watched.TryGetValue(carousel, out _))
                Follow(carousel);
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Enable(child);
        }

        /// <summary>
        /// Keeps a CarouselView's CurrentItem on the item at its Position, on the main thread, as its
        /// renderer does when it scrolls there or its items change.
        /// </summary>
        static void Follow(CarouselView carousel)
        {
            s_watched.Add(carousel, null);
            INotifyCollectionChanged items = null;
            void Update()
            {
                var list = carousel.ItemsSource?.Cast<object>().ToList();
                var item = carousel.Position >= 0 && carousel.Position < list?.Count ? list[carousel.Position] : null;
                if (item != carousel.CurrentItem)
                    carousel.SetValueFromRenderer(CarouselView.CurrentItemProperty, item);
            }
            void Changed(object sender, NotifyCollectionChangedEventArgs e) => Post(Update);
            void Watch()
            {
                if (items != null)
                    items.CollectionChanged -= Changed;
                items = carousel.ItemsSource as INotifyCollectionChanged;
                if (items != null)
                    items.CollectionChanged += Changed;
            }
            carousel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == ItemsView.ItemsSourceProperty.PropertyName)
                    Watch();
                if (e.PropertyName == ItemsView.ItemsSourceProperty.PropertyName || e.PropertyName == CarouselView.PositionProperty.PropertyName)
                    Post(Update);
            };
            Watch();
            Post(Update);
        }

        /// <summary>Prints the visible page; with <paramref name="ifChanged"/>, only when its text changed (data arrived, a field was filled).</summary>
        static void Print(bool ifChanged = false)
        {
            try
            {
                var text = Text(s_visible);
                if (ifChanged && text == s_printed)
                    return;
                s_printed = text;
                Console.Write(text);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[platform] " + ex);
            }
        }

        static string Text(Page page)
        {
            if (page == null)
                return "";
            var text = new StringBuilder("== ").Append(page.GetType().Name);
            if (!string.IsNullOrEmpty(page.Title))
                text.Append(" \"").Append(page.Title).Append('"');
            text.AppendLine();
            foreach (var child in ((IElementController)page).LogicalChildren)
                Walk(child, text);
            return text.ToString();
        }

        static void Walk(Element element, StringBuilder text)
        {
            if (element is Page || element is VisualElement visual && (!visual.IsVisible || visual.Opacity <= 0))
                return;
            var line = TextOf(element);
            if (line != null)
            {
                line = new string(line.Where(c => c < '\uE000' || c > '\uF8FF').ToArray()); // icon-font glyphs show no text
                if (line.Trim().Length > 0)
                    text.Append("  ").AppendLine(line.Replace("\r", "").Replace("\n", " / "));
                return;
            }
            var children = element is ItemsView items ? ItemViews(items, text) : ((IElementController)element).LogicalChildren;
            foreach (var child in children)
                Walk(child, text);
        }

        /// <summary>The text an element shows; null when it shows none of its own.</summary>
        static string TextOf(Element element)
        {
            switch (element)
            {
                case Label label:
                    return label.FormattedText?.ToString() ?? label.Text ?? "";
                case Button button:
                    return button.Text ?? "";
                case InputView input when string.IsNullOrEmpty(input.Text):
                    return Hint(input.Placeholder);
                case Entry entry when entry.IsPassword:
                    return new string('•', entry.Text.Length);
                case InputView input:
                    return input.Text;
                case Picker picker:
                    return picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : Hint(picker.Title);
                default:
                    return null;
            }
        }

        static string Hint(string placeholder) => string.IsNullOrEmpty(placeholder) ? "" : "[" + placeholder + "]";

        /// <summary>
        /// The item views of a CollectionView or CarouselView, created from its ItemTemplate as its
        /// renderer does (a CarouselView shows the item at its Position). Without a template, the
        /// items' text is written instead.
        /// </summary>
        static IEnumerable<Element> ItemViews(ItemsView items, StringBuilder text)
        {
            var list = items.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            var shown = list;
            if (items is CarouselView carousel)
                shown = list.Skip(carousel.Position).Take(1).ToList();
            if (items.ItemTemplate == null)
            {
                foreach (var item in shown)
                    text.Append("  ").AppendLine(item?.ToString());
                return Array.Empty<Element>();
            }
            var views = s_itemViews.GetValue(items, _ => new Dictionary<object, View>(ReferenceEqualityComparer.Instance));
            foreach (var gone in views.Keys.Where(item => !list.Contains(item)).ToList())
            {
                items.RemoveLogicalChild(views[gone]);
                views.Remove(gone);
            }
            foreach (var item in list.Where(item => item != null && !views.ContainsKey(item)))
            {
                var content = items.ItemTemplate.SelectDataTemplate(item, items).CreateContent();
                var view = content as View ?? (content as ViewCell)?.View;
                if (view == null)
                    continue;
                view.BindingContext = item;
                items.AddLogicalChild(view);
                Enable(view);
                views[item] = view;
            }
            return shown.Where(item => item != null && views.ContainsKey(item)).Select(item => views[item]).ToList();
        }
    }
}
