// Stand-in for Xceed's Wizard: an ItemsControl whose WizardPage items are shown one at a time
// (template in Themes/Generic.xaml) with the current page's Title and Description above it and
// Back, Next, Finish and Cancel buttons below. The buttons follow the current page's flags and its
// place in the list; Finish and Cancel only raise their events, the host closes itself.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.Core;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Xceed.Wpf.Toolkit
{
    public class Wizard : ItemsControl
    {
        public static readonly DependencyProperty CurrentPageProperty = DependencyProperty.Register(
            "CurrentPage", typeof(WizardPage), typeof(Wizard),
            new PropertyMetadata(null, (d, e) => ((Wizard)d).OnCurrentPageChanged()));

        public static readonly RoutedEvent PageChangedEvent = EventManager.RegisterRoutedEvent(
            "PageChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

        public static readonly RoutedEvent CancelEvent = EventManager.RegisterRoutedEvent(
            "Cancel", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));

        public static readonly RoutedEvent FinishEvent = EventManager.RegisterRoutedEvent(
            "Finish", RoutingStrategy.Bubble, typeof(CancelRoutedEventHandler), typeof(Wizard));

        /// <summary>The page that was last sent Enter, and is sent Leave when another page takes over.</summary>
        private WizardPage _enteredPage;
        private bool _leaving;
        private Button _backButton, _nextButton, _finishButton, _cancelButton;

        static Wizard()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Wizard), new FrameworkPropertyMetadata(typeof(Wizard)));
        }

        public WizardPage CurrentPage
        {
            get { return (WizardPage)GetValue(CurrentPageProperty); }
            set { SetValue(CurrentPageProperty, value); }
        }

        public event RoutedEventHandler PageChanged
        {
            add { AddHandler(PageChangedEvent, value); }
            remove { RemoveHandler(PageChangedEvent, value); }
        }

        public event RoutedEventHandler Cancel
        {
            add { AddHandler(CancelEvent, value); }
            remove { RemoveHandler(CancelEvent, value); }
        }

        /// <summary>Raised by the Finish button; the wizard does nothing more.</summary>
        public event CancelRoutedEventHandler Finish
        {
            add { AddHandler(FinishEvent, value); }
            remove { RemoveHandler(FinishEvent, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _backButton = GetTemplateChild("PART_BackButton") as Button;
            _nextButton = GetTemplateChild("PART_NextButton") as Button;
            _finishButton = GetTemplateChild("PART_FinishButton") as Button;
            _cancelButton = GetTemplateChild("PART_CancelButton") as Button;
            _backButton.Click += (sender, e) => CurrentPage = (WizardPage)Items[Items.IndexOf(CurrentPage) - 1];
            _nextButton.Click += (sender, e) => CurrentPage = (WizardPage)Items[Items.IndexOf(CurrentPage) + 1];
            _finishButton.Click += (sender, e) => RaiseEvent(new CancelRoutedEventArgs(FinishEvent, this));
            _cancelButton.Click += (sender, e) => RaiseEvent(new RoutedEventArgs(CancelEvent, this));
            UpdateButtons();
        }

        /// <summary>The first page becomes the current one as soon as it is added.</summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (CurrentPage == null && Items.Count > 0)
            {
                CurrentPage = Items[0] as WizardPage;
            }
            UpdateButtons();
        }

        /// <summary>
        /// Sends Leave to the page that was current, then Enter to the new one and PageChanged. A
        /// Leave handler may set CurrentPage itself: setting it back to the page being left keeps
        /// the wizard there (no Enter and no PageChanged), and another page is entered instead.
        /// </summary>
        private void OnCurrentPageChanged()
        {
            if (_leaving)
            {
                return;
            }
            var left = _enteredPage;
            if (left != null && left != CurrentPage)
            {
                _leaving = true;
                try
                {
                    left.RaiseEvent(new RoutedEventArgs(WizardPage.LeaveEvent, left));
                }
                finally
                {
                    _leaving = false;
                }
            }
            var current = CurrentPage;
            if (current != left)
            {
                _enteredPage = current;
                current?.RaiseEvent(new RoutedEventArgs(WizardPage.EnterEvent, current));
                RaiseEvent(new RoutedEventArgs(PageChangedEvent, this));
            }
            UpdateButtons();
        }

        internal void UpdateButtons()
        {
            if (_nextButton == null)
            {
                return;
            }
            var page = CurrentPage;
            int index = Items.IndexOf(page);
            bool isLast = index == Items.Count - 1;
            _backButton.IsEnabled = page != null && index > 0 && page.CanSelectPreviousPage;
            _nextButton.Visibility = isLast ? Visibility.Collapsed : Visibility.Visible;
            _nextButton.IsEnabled = page != null && !isLast && page.CanSelectNextPage;
            _finishButton.Visibility = page != null && (isLast || page.CanFinish) ? Visibility.Visible : Visibility.Collapsed;
            _finishButton.IsEnabled = page != null && page.CanFinish;
        }
    }
}
