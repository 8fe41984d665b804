/*
 * Exposes the text, list source and empty-state switch of a XAML-defined panel as plain CLR
 * properties that forward straight to named child elements. Nothing is stored in the class itself;
 * each getter reads back from the child control. Because these are not dependency properties,
 * callers must set them in code rather than bind them. The empty-state flag switches between the
 * empty panel and the item list.
 */
using System.Collections;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellCreateContent : UserControl
{
    public ShellCreateContent()
    {
        InitializeComponent();
    }

    public string PanelTitle
    {
        get => PanelTitleTextBlock.Text;
        set => PanelTitleTextBlock.Text = value;
    }

    public string SummaryText
    {
        get => SummaryTextBlock.Text;
        set => SummaryTextBlock.Text = value;
    }

    public IEnumerable? ItemsSource
    {
        // The ListView's ItemsSource is typed as object, so this cast yields null if something
        // other than an IEnumerable was assigned to it.
        get => ItemsListView.ItemsSource as IEnumerable;
        set => ItemsListView.ItemsSource = value;
    }

    public string EmptyStateTitle
    {
        get => EmptyStatePanel.Title;
        set => EmptyStatePanel.Title = value;
    }

    public string EmptyStateBody
    {
        get => EmptyStatePanel.Body;
        set => EmptyStatePanel.Body = value;
    }

    public bool IsEmptyStateVisible
    {
        // Reads only the empty panel's visibility; the list is taken to be its opposite, which
        // holds after any call to the setter below.
        get => EmptyStatePanel.Visibility == Visibility.Visible;
        set
        {
            // Both elements are set together so exactly one is shown: true collapses the list and
            // shows the empty panel, and false does the reverse.
            EmptyStatePanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            ItemsListView.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string SummaryCardTitle
    {
        get => SummaryCard.Title;
        set => SummaryCard.Title = value;
    }

    public string SummaryCardStatus
    {
        get => SummaryCard.Status;
        set => SummaryCard.Status = value;
    }

    public string SummaryCardBody
    {
        get => SummaryCard.Body;
        set => SummaryCard.Body = value;
    }

    public string NotesTitle
    {
        get => NotesCard.Title;
        set => NotesCard.Title = value;
    }

    public string NotesBody
    {
        get => NotesCard.Body;
        set => NotesCard.Body = value;
    }
}
