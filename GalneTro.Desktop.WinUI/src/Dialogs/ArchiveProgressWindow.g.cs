#pragma warning disable CS0105

namespace GalneTro.Desktop.WinUI.Dialogs;


[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
public sealed partial class ArchiveProgressWindow: global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.Grid RootGrid;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::GalneTro.Desktop.WinUI.Dialogs.Components.DialogHeader HeaderSection;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock EstimateNoteText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock WorkloadLabelText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock WorkloadValueText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock ElapsedLabelText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock ElapsedValueText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock RemainingLabelText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock RemainingValueText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock StageBodyText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock SubjectLabelText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.ProgressBar OperationProgressBar;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock SubjectPathText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock StageTitleText;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private global::Microsoft.UI.Xaml.Controls.TextBlock ProgressPercentText;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]private bool _contentLoaded;

private void ApplyStrings()
{
    Title = _operationKind == global::GalneTro.Application.Archives.ArchiveOperationKind.Create
        ? _strings.ProgressCreateTitle
        : _strings.ProgressExtractTitle;
    HeaderSection.Title = Title;
    HeaderSection.Body = _operationKind == global::GalneTro.Application.Archives.ArchiveOperationKind.Create
        ? _strings.ProgressCreateBody
        : _strings.ProgressExtractBody;
    SubjectLabelText.Text = _operationKind == global::GalneTro.Application.Archives.ArchiveOperationKind.Create
        ? _strings.ArchivePathTitle
        : _strings.ExtractDialogOutputLabel;
    RemainingLabelText.Text = _strings.ProgressRemainingLabel;
    ElapsedLabelText.Text = _strings.ProgressElapsedLabel;
    WorkloadLabelText.Text = _strings.ProgressWorkloadLabel;
    EstimateNoteText.Text = _strings.ProgressEstimateNote;
    RemainingValueText.Text = _strings.ProgressTimeCalculating;
    WorkloadValueText.Text = _strings.ProgressTimeCalculating;
    StageTitleText.Text = _strings.ProgressStageStarting;
    StageBodyText.Text = HeaderSection.Body;
}

private void ConfigureWindowChrome()
{
    global::GalneTro.Desktop.WinUI.Dialogs.Internal.DialogWindowChrome.Configure(this, _ownerHwnd, 980, 520);
}

private void DisableOwner()
{
    global::GalneTro.Desktop.WinUI.Dialogs.Internal.DialogWindowChrome.DisableOwner(_ownerHwnd);
}

private void RestoreOwner()
{
    global::GalneTro.Desktop.WinUI.Dialogs.Internal.DialogWindowChrome.RestoreOwner(_ownerHwnd);
}
#line hidden
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
public void InitializeComponent()
{
if (_contentLoaded)
{
return;
}
_contentLoaded = true;

        var resourceLocator = new global::System.Uri("ms-appx:///Dialogs/Progress/Window/ArchiveProgressWindow.xaml");
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void Connect(int connectionId, object target)
    {
        switch(connectionId)
        {
            case 2:
                this.RootGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 3:
                this.HeaderSection = global::WinRT.CastExtensions.As<global::GalneTro.Desktop.WinUI.Dialogs.Components.DialogHeader>(target);
                break;
            case 4:
                this.EstimateNoteText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 5:
                this.WorkloadLabelText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 6:
                this.WorkloadValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 7:
                this.ElapsedLabelText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 8:
                this.ElapsedValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 9:
                this.RemainingLabelText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 10:
                this.RemainingValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 11:
                this.StageBodyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 12:
                this.SubjectLabelText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 13:
                this.OperationProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 14:
                this.SubjectPathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 15:
                this.StageTitleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 16:
                this.ProgressPercentText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            default:
                break;
        }
        this._contentLoaded = true;
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
        return returnValue;
    }
}
