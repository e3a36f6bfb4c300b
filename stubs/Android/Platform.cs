// Stand-in for Xamarin.Forms.Platform.Android: the platform that shows a page in an activity's window.
// It walks the page's element tree (and elements added later), creates each element's renderer,
// which makes the element platform-enabled, adds the renderer's view under its parent's, lays the page
// out at the screen size (again when the screen turns), lays out list and table cells, and sends
// the page Appearing. GetNativeSize answers from the renderer's native view.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Xamarin.Forms.Internals;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    public class Platform : IPlatform, IDisposable
    {
        public static readonly BindableProperty RendererProperty = BindableProperty.CreateAttached("Renderer",
            typeof(IVisualElementRenderer), typeof(Platform), null,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is VisualElement view)
                    view.IsPlatformEnabled = newValue != null;
            });

        readonly Activity _activity;
        readonly HashSet<Element> _watchedLists = new HashSet<Element>();

        internal Platform(Activity activity)
        {
            _activity = activity;
            Emulator.ScreenChanged += LayoutPage;
        }

        public Page Page { get; private set; }

        public static IVisualElementRenderer GetRenderer(VisualElement element) =>
            (IVisualElementRenderer)element.GetValue(RendererProperty);

        public static void SetRenderer(VisualElement element, IVisualElementRenderer renderer) =>
            element.SetValue(RendererProperty, renderer);

        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context) =>
            Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context) ?? new DefaultRenderer(context);

        SizeRequest IPlatform.GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            GetNativeSize(view, widthConstraint, heightConstraint);

        internal static SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var renderer = GetRenderer(view);
            return renderer != null
                ? renderer.GetDesiredSize(widthConstraint, heightConstraint)
                : NativeMeasure.Measure(view, widthConstraint, heightConstraint, null);
        }

        internal void SetPage(Page page)
        {
            if (Page == page)
                return;
            if (Page != null)
            {
                ((IPageController)Page).SendDisappearing();
                Page.DescendantAdded -= OnDescendantAdded;
                Page.DescendantRemoved -= OnDescendantRemoved;
                Detach(Page);
            }
            Page = page;
            if (page == null)
                return;
#pragma warning disable CS0618
            page.Platform = this;
#pragma warning restore CS0618
            page.DescendantAdded += OnDescendantAdded;
            page.DescendantRemoved += OnDescendantRemoved;
            Attach(page, (AViewGroup)_activity.Window.DecorView);
            LayoutPage();
            ((IPageController)page).SendAppearing();
        }

        void LayoutPage()
        {
            var (w, h) = Emulator.Screen;
            Page?.Layout(new Rectangle(0, 0, w, h));
        }

        void OnDescendantAdded(object sender, ElementEventArgs e) => Attach(e.Element, ParentViewOf(e.Element));

        void OnDescendantRemoved(object sender, ElementEventArgs e) => Detach(e.Element);

        AViewGroup ParentViewOf(Element element)
        {
            for (var parent = element.Parent; parent != null; parent = parent.Parent)
                if (parent is VisualElement ve && GetRenderer(ve)?.View is AViewGroup group)
                    return group;
            return (AViewGroup)_activity.Window.DecorView;
        }

        /// <summary>Shows an element and everything under it: renderers, native views, cells.</summary>
        void Attach(Element element, AViewGroup parentView)
        {
            var container = parentView;
            if (element is VisualElement view)
            {
                var renderer = GetRenderer(view);
                if (renderer == null)
                {
                    renderer = CreateRendererWithContext(view, _activity);
                    SetRenderer(view, renderer);
                    renderer.SetElement(view);
                    parentView.AddView(renderer.View);
                }
                container = renderer.View as AViewGroup ?? parentView;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Attach(child, container);
            if (element is ListView || element is TableView)
                AttachCells((View)element, container);
        }

        void Detach(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Detach(child);
            if (element is ListView || element is TableView)
                foreach (var cell in Cells((View)element))
                    Detach(cell);
            if (element is VisualElement view && GetRenderer(view) is IVisualElementRenderer renderer)
            {
                renderer.View.Parent?.RemoveView(renderer.View);
                SetRenderer(view, null);
                renderer.Dispose();
            }
        }

        /// <summary>The cells a list or table shows (a list's are made from its items as it shows them).</summary>
        internal static IReadOnlyList<Cell> Cells(View list)
        {
            if (list is ListView listView)
            {
                var items = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
                if (!listView.IsGroupingEnabled)
                    return items.ToList();
                var cells = new List<Cell>();
                for (int g = 0; g < items.Count; g++)
                {
                    cells.Add(items[g]);
                    cells.AddRange(items.GetGroup(g));
                }
                return cells;
            }
            var model = ((ITableViewController)list).Model;
            var all = new List<Cell>();
            for (int s = 0; s < model.GetSectionCount(); s++)
                for (int r = 0; r < model.GetRowCount(s); r++)
                    all.Add(model.GetCell(s, r));
            return all;
        }

        void AttachCells(View list, AViewGroup listView)
        {
            if (_watchedLists.Add(list))
            {
                list.SizeChanged += (s, e) => LayoutCells(list);
                if (list is ListView lv)
                    ((INotifyCollectionChanged)((ITemplatedItemsView<Cell>)lv).TemplatedItems).CollectionChanged += (s, e) => OnCellsChanged(list);
                else
                    ((ITableViewController)list).ModelChanged += (s, e) => OnCellsChanged(list);
            }
            // Every cell of a list or table gets its renderer and view here at once, all stacked
            // one under another by LayoutCells, with no scrolling or recycling. Android's ListView
            // creates views only for the rows on screen and reuses them as the list scrolls.
            foreach (var cell in Cells(list))
                Attach(cell, listView);
        }

        void OnCellsChanged(View list)
        {
            if (!(GetRenderer(list)?.View is AViewGroup view))
                return;
            AttachCells(list, view);
            LayoutCells(list);
        }

        /// <summary>Each cell's view gets the list's width and its row height, one row under the other.</summary>
        static void LayoutCells(View list)
        {
            double y = 0, width = list.Width;
            if (width <= 0)
                return;
            foreach (var cell in Cells(list))
            {
                double height = RowHeight(list, cell, width);
                if (cell is ViewCell viewCell && viewCell.View != null)
                    viewCell.View.Layout(new Rectangle(0, y, width, height));
                y += height;
            }
        }

        internal static double RowHeight(View list, Cell cell, double width)
        {
            bool uneven = list is ListView lv ? lv.HasUnevenRows : ((TableView)list).HasUnevenRows;
            int rowHeight = list is ListView l ? l.RowHeight : ((TableView)list).RowHeight;
            if (!uneven && rowHeight > 0)
                return rowHeight;
            if (cell.Height > 0)
                return cell.Height;
            if (cell is ViewCell viewCell && viewCell.View != null)
                return viewCell.View.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
            return rowHeight > 0 ? rowHeight : 48;
        }

        public void Dispose()
        {
            Emulator.ScreenChanged -= LayoutPage;
            SetPage(null);
        }
    }
}
