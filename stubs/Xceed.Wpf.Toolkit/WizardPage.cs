// Stand-in for Xceed's WizardPage: one page of the Wizard, with its Title and Description shown
// above it, the flags that enable the Wizard's buttons while it is the current page, and Enter and
// Leave raised when it becomes or stops being the current page.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class WizardPage : ContentControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(WizardPage), new PropertyMetadata(""));

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            "Description", typeof(string), typeof(WizardPage), new PropertyMetadata(""));

        public static readonly DependencyProperty CanSelectNextPageProperty = RegisterFlag("CanSelectNextPage", true);

        public static readonly DependencyProperty CanSelectPreviousPageProperty = RegisterFlag("CanSelectPreviousPage", true);

        /// <summary>Enables Finish on this page and shows it beside Next; the last page always shows Finish.</summary>
        public static readonly DependencyProperty CanFinishProperty = RegisterFlag("CanFinish", false);

        public static readonly RoutedEvent EnterEvent = EventManager.RegisterRoutedEvent(
            "Enter", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardPage));

        public static readonly RoutedEvent LeaveEvent = EventManager.RegisterRoutedEvent(
            "Leave", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardPage));

        private static DependencyProperty RegisterFlag(string name, bool defaultValue)
        {
            // The Wizard re-reads the flags of its current page whenever one of them changes.
            return DependencyProperty.Register(name, typeof(bool), typeof(WizardPage), new PropertyMetadata(defaultValue,
                (d, e) => (LogicalTreeHelper.GetParent(d) as Wizard)?.UpdateButtons()));
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public bool CanSelectNextPage
        {
            get { return (bool)GetValue(CanSelectNextPageProperty); }
            set { SetValue(CanSelectNextPageProperty, value); }
        }

        public bool CanSelectPreviousPage
        {
            get { return (bool)GetValue(CanSelectPreviousPageProperty); }
            set { SetValue(CanSelectPreviousPageProperty, value); }
        }

        public bool CanFinish
        {
            get { return (bool)GetValue(CanFinishProperty); }
            set { SetValue(CanFinishProperty, value); }
        }

        public event RoutedEventHandler Enter
        {
            add { AddHandler(EnterEvent, value); }
            remove { RemoveHandler(EnterEvent, value); }
        }

        public event RoutedEventHandler Leave
        {
            add { AddHandler(LeaveEvent, value); }
            remove { RemoveHandler(LeaveEvent, value); }
        }
    }
}
