/*
 * Exposes string properties that read and write straight through to named child elements: a text
 * block's Text or a card's Title, Status, Body or Value. The control stores no state of its own.
 * IsInspectionVisible switches between the details panel and the empty-state panel so that only
 * one of them shows. These are plain CLR properties, not dependency properties, so they raise no
 * change notifications and cannot act as binding targets.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalneTro.Desktop.WinUI.Views.Shell.Components;

public sealed partial class ShellOpenContent : UserControl
{
    public ShellOpenContent()
    {
        // This must run before any property is used, because every accessor dereferences elements
        // that InitializeComponent creates.
        InitializeComponent();
    }

    /// <summary>
    /// The text stays on the panel while it is collapsed, so it can be set before or after toggling
    /// IsInspectionVisible.
    /// </summary>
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

    /// <summary>
    /// The getter reads only DetailsPanel. The setter keeps the two panels opposite: true makes the
    /// details visible and collapses the empty state, and false does the reverse.
    /// </summary>
    public bool IsInspectionVisible
    {
        get => DetailsPanel.Visibility == Visibility.Visible;
        set
        {
            DetailsPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            EmptyStatePanel.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string SummaryTitle
    {
        get => SummaryTitleTextBlock.Text;
        set => SummaryTitleTextBlock.Text = value;
    }

    public string Subtitle
    {
        get => SubtitleTextBlock.Text;
        set => SubtitleTextBlock.Text = value;
    }

    /// <summary>
    /// The summary card carries Title, Status and Body, while the detail cards that follow each
    /// pair a Title label with a Value.
    /// </summary>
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

    /// <summary>
    /// The getter returns whatever the card currently holds, including text that was set on the
    /// card directly.
    /// </summary>
    public string ArchivePathTitle
    {
        get => ArchivePathCard.Title;
        set => ArchivePathCard.Title = value;
    }

    public string ArchivePathValue
    {
        get => ArchivePathCard.Value;
        set => ArchivePathCard.Value = value;
    }

    public string CreatedAtTitle
    {
        get => CreatedAtCard.Title;
        set => CreatedAtCard.Title = value;
    }

    public string CreatedAtValue
    {
        get => CreatedAtCard.Value;
        set => CreatedAtCard.Value = value;
    }

    public string ProtectionTitle
    {
        get => ProtectionCard.Title;
        set => ProtectionCard.Title = value;
    }

    public string ProtectionValue
    {
        get => ProtectionCard.Value;
        set => ProtectionCard.Value = value;
    }

    public string KeyfileTitle
    {
        get => KeyfileCard.Title;
        set => KeyfileCard.Title = value;
    }

    public string KeyfileValue
    {
        get => KeyfileCard.Value;
        set => KeyfileCard.Value = value;
    }

    public string ArchiveFormatTitle
    {
        get => ArchiveFormatCard.Title;
        set => ArchiveFormatCard.Title = value;
    }

    public string ArchiveFormatValue
    {
        get => ArchiveFormatCard.Value;
        set => ArchiveFormatCard.Value = value;
    }

    public string TotpLabelTitle
    {
        get => TotpLabelCard.Title;
        set => TotpLabelCard.Title = value;
    }

    public string TotpLabelValue
    {
        get => TotpLabelCard.Value;
        set => TotpLabelCard.Value = value;
    }

    /// <summary>
    /// Like the summary card, the migration note card carries a Body instead of a Value.
    /// </summary>
    public string MigrationNoteTitle
    {
        get => MigrationNoteCard.Title;
        set => MigrationNoteCard.Title = value;
    }

    public string MigrationNoteBody
    {
        get => MigrationNoteCard.Body;
        set => MigrationNoteCard.Body = value;
    }
}
