/*
 * Shows a progress window while an archive create or extract operation runs and returns that
 * operation's result. RunAsync builds and activates the window, passes the owner handle to
 * DisableOwner, starts tracking, and hands the operation an IProgress reporter. Reports from any
 * thread are queued onto the window's dispatcher, where ApplyProgress sets the current stage's
 * baseline and target fractions. A 160 ms timer then moves the bar toward the target, paced by a
 * duration estimated from the byte count. Closing stops the timer, makes later reports a no-op and
 * calls RestoreOwner.
 */
using GalneTro.Application.Archives;
using GalneTro.Application.Localization;
using Microsoft.UI.Dispatching;
using GalneTro.Desktop.WinUI.Dialogs.Internal;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Threading.Tasks;
using WinRT.Interop;

namespace GalneTro.Desktop.WinUI.Dialogs;

public sealed partial class ArchiveProgressWindow : Window
{
    private readonly ShellTextBundle _strings;
    private readonly IntPtr _ownerHwnd;
    private readonly ArchiveOperationKind _operationKind;
    private readonly string _subjectPath;
    /// <summary>
    /// Each tick advances the bar between real stage reports and refreshes the elapsed and
    /// remaining clocks.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(160)
    };

    private bool _isClosed;
    private bool _isCompleted;
    private long _totalBytes;
    private double _baselineProgress;
    private double _targetProgress = 0.1d;
    private double _renderedProgress;
    private DateTimeOffset _operationStartedAt;
    private DateTimeOffset _stageStartedAt;
    /// <summary>
    /// Used until a report carries a total byte count, which replaces it with EstimateDuration's
    /// result.
    /// </summary>
    private TimeSpan _estimatedDuration = TimeSpan.FromSeconds(6);
    private ArchiveOperationStage _currentStage;

    private ArchiveProgressWindow(Window owner, ShellTextBundle strings, ArchiveOperationKind operationKind, string subjectPath)
    {
        InitializeComponent();
        _strings = strings;
        _operationKind = operationKind;
        _subjectPath = subjectPath;
        // A null owner yields IntPtr.Zero, which is still passed to the chrome, disable and
        // restore helpers.
        _ownerHwnd = owner is null ? IntPtr.Zero : WindowNative.GetWindowHandle(owner);
        ApplyStrings();
        ConfigureWindowChrome();
        // Subscribed here so the cleanup in OnClosed runs however the window is closed, including
        // by the user mid-operation.
        Closed += OnClosed;
        _timer.Tick += OnTimerTick;
    }

    public static async Task<T> RunAsync<T>(
        Window owner,
        ShellTextBundle strings,
        ArchiveOperationKind operationKind,
        string subjectPath,
        Func<IProgress<ArchiveOperationProgress>, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken = default)
    {
        var window = new ArchiveProgressWindow(owner, strings, operationKind, subjectPath);
        window.Activate();
        window.DisableOwner();
        // Records the start time and shows the Starting stage before the timer starts, so the
        // first tick has a baseline to work from.
        window.BeginTracking();

        var reporter = new WindowProgressReporter(window);
        try
        {
            // If the operation throws or is cancelled, CompleteAsync is skipped, the finally block
            // closes the window and the exception reaches the caller.
            var result = await operation(reporter, cancellationToken);
            await window.CompleteAsync();
            return result;
        }
        finally
        {
            // Also reached after a user close, so CloseSafely must tolerate a window that is
            // already closed.
            window.CloseSafely();
        }
    }

    private void BeginTracking()
    {
        _operationStartedAt = DateTimeOffset.UtcNow;
        _stageStartedAt = _operationStartedAt;
        ApplyProgress(new ArchiveOperationProgress(_operationKind, ArchiveOperationStage.Starting, 0));
        _timer.Start();
    }

    private async Task CompleteAsync()
    {
        if (_isClosed)
        {
            return;
        }

        ApplyProgress(new ArchiveOperationProgress(_operationKind, ArchiveOperationStage.Completed, _totalBytes));
        // Leaves the completed state on screen for 140 ms before the caller's finally block closes
        // the window.
        await Task.Delay(140);
    }

    private void ReportFromWorkerThread(ArchiveOperationProgress progress)
    {
        if (_isClosed)
        {
            return;
        }

        // The check above runs off the UI thread, so ApplyProgress checks _isClosed again. If
        // TryEnqueue fails, the report is dropped.
        _ = DispatcherQueue.TryEnqueue(
            DispatcherQueuePriority.Normal,
            () => ApplyProgress(progress));
    }

    private void ApplyProgress(ArchiveOperationProgress progress)
    {
        // Ignores reports whose kind differs from the one this window was opened for.
        if (_isClosed || progress.Kind != _operationKind)
        {
            return;
        }

        if (progress.HasTotalBytes)
        {
            _totalBytes = progress.TotalBytes;
            _estimatedDuration = EstimateDuration(_operationKind, _totalBytes);
        }

        _currentStage = progress.Stage;
        var (baseline, target) = GetStageRange(progress.Kind, progress.Stage);
        _baselineProgress = baseline;
        _targetProgress = target;
        // Keeps the bar from moving backwards when a stage with a lower baseline arrives, for
        // example a repeated or out-of-order report.
        _renderedProgress = Math.Max(_renderedProgress, _baselineProgress);
        // Restarts the per-stage clock so the timer's interpolation begins again from the new
        // baseline.
        _stageStartedAt = DateTimeOffset.UtcNow;

        _isCompleted = progress.Stage == ArchiveOperationStage.Completed;
        if (_isCompleted)
        {
            _baselineProgress = 1.0d;
            _targetProgress = 1.0d;
            _renderedProgress = 1.0d;
        }

        UpdatePresentation();
    }

    private void UpdatePresentation()
    {
        StageTitleText.Text = LocalizeStage(_currentStage);
        StageBodyText.Text = _operationKind == ArchiveOperationKind.Create
            ? _strings.ProgressCreateBody
            : _strings.ProgressExtractBody;
        SubjectPathText.Text = _subjectPath;
        OperationProgressBar.Value = Math.Clamp(_renderedProgress * 100.0d, 0.0d, 100.0d);
        ProgressPercentText.Text = $"{Math.Round(OperationProgressBar.Value):0}%";
        ElapsedValueText.Text = FormatClock(DateTimeOffset.UtcNow - _operationStartedAt);
        RemainingValueText.Text = FormatRemaining();
        WorkloadValueText.Text = FormatWorkload(_totalBytes);
    }

    private void OnTimerTick(object? sender, object e)
    {
        if (_isClosed)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var elapsed = now - _operationStartedAt;
        // Once the estimate runs out, it is pushed to elapsed plus 2 s. This keeps the remaining
        // time above zero and stretches later stage durations.
        if (!_isCompleted && elapsed >= _estimatedDuration)
        {
            _estimatedDuration = elapsed + TimeSpan.FromSeconds(2);
        }

        if (!_isCompleted)
        {
            // Example: Create/Packaging spans 0.24 to 0.68, so span 0.44. With a 6 s estimate the
            // stage lasts 2640 ms, and after 1320 ms the target is 0.24 + 0.44 × 0.5 = 0.46. The
            // 0.985 cap stops it at 0.6734, short of the next stage's 0.68.
            var stageSpan = Math.Max(0.04d, _targetProgress - _baselineProgress);
            var stageDuration = TimeSpan.FromMilliseconds(
                Math.Max(350d, _estimatedDuration.TotalMilliseconds * stageSpan));
            var stageElapsed = now - _stageStartedAt;
            var stageRatio = Math.Min(0.985d, stageElapsed.TotalMilliseconds / Math.Max(1d, stageDuration.TotalMilliseconds));
            var targetProgress = _baselineProgress + (stageSpan * stageRatio);

            // UI uses a deterministic estimate, but it never runs ahead of real backend stage changes.
            _renderedProgress = Math.Max(_renderedProgress, targetProgress);
        }
        else
        {
            _renderedProgress = 1.0d;
        }

        UpdatePresentation();
    }

    private string LocalizeStage(ArchiveOperationStage stage)
    {
        return stage switch
        {
            ArchiveOperationStage.PreparingProtection => _strings.ProgressStagePreparingProtection,
            ArchiveOperationStage.Packaging => _strings.ProgressStagePackaging,
            ArchiveOperationStage.Encrypting => _strings.ProgressStageEncrypting,
            ArchiveOperationStage.WritingArchive => _strings.ProgressStageWriting,
            ArchiveOperationStage.ReadingArchive => _strings.ProgressStageReading,
            ArchiveOperationStage.ValidatingAccess => _strings.ProgressStageValidating,
            ArchiveOperationStage.Decrypting => _strings.ProgressStageDecrypting,
            ArchiveOperationStage.Extracting => _strings.ProgressStageExtracting,
            ArchiveOperationStage.Finalizing => _strings.ProgressStageFinalizing,
            ArchiveOperationStage.Completed => _strings.ProgressTimeAlmostDone,
            _ => _strings.ProgressStageStarting
        };
    }

    private string FormatRemaining()
    {
        if (_isCompleted)
        {
            return _strings.ProgressTimeAlmostDone;
        }

        // Without a known total the estimate is still the 6 s default, so a countdown is not
        // shown.
        if (_totalBytes <= 0)
        {
            return _strings.ProgressTimeCalculating;
        }

        var elapsed = DateTimeOffset.UtcNow - _operationStartedAt;
        var remaining = _estimatedDuration - elapsed;
        // Within the last second, and after the estimate has been extended, this shows the
        // almost-done text rather than 00:01 or 00:00.
        if (remaining <= TimeSpan.FromSeconds(1))
        {
            return _strings.ProgressTimeAlmostDone;
        }

        return FormatClock(remaining);
    }

    private string FormatWorkload(long totalBytes)
    {
        if (totalBytes > 0)
        {
            return FormatBytes(totalBytes);
        }

        return _strings.ProgressTimeCalculating;
    }

    private static TimeSpan EstimateDuration(ArchiveOperationKind operationKind, long totalBytes)
    {
        // Example: creating 580,000,000 bytes gives 2.8 + 10 = 12.8 s. Small totals clamp up to 3
        // s, and the result never exceeds 600 s.
        var normalizedBytes = Math.Max(1L, totalBytes);
        var seconds = operationKind == ArchiveOperationKind.Create
            ? 2.8d + normalizedBytes / 58_000_000d
            : 2.2d + normalizedBytes / 80_000_000d;
        return TimeSpan.FromSeconds(Math.Clamp(seconds, 3d, 600d));
    }

    /// <summary>
    /// Within each kind, every working stage's target equals the next stage's baseline, and the
    /// last one stops at 0.98, so only Completed reaches 100%. Unlisted stages fall back to the
    /// Starting range.
    /// </summary>
    private static (double Baseline, double Target) GetStageRange(ArchiveOperationKind operationKind, ArchiveOperationStage stage)
    {
        if (operationKind == ArchiveOperationKind.Create)
        {
            return stage switch
            {
                ArchiveOperationStage.Starting => (0.02d, 0.10d),
                ArchiveOperationStage.PreparingProtection => (0.10d, 0.24d),
                ArchiveOperationStage.Packaging => (0.24d, 0.68d),
                ArchiveOperationStage.Encrypting => (0.68d, 0.88d),
                ArchiveOperationStage.WritingArchive => (0.88d, 0.98d),
                ArchiveOperationStage.Completed => (1.0d, 1.0d),
                _ => (0.02d, 0.10d)
            };
        }

        return stage switch
        {
            ArchiveOperationStage.Starting => (0.02d, 0.08d),
            ArchiveOperationStage.ReadingArchive => (0.08d, 0.20d),
            ArchiveOperationStage.ValidatingAccess => (0.20d, 0.36d),
            ArchiveOperationStage.Decrypting => (0.36d, 0.62d),
            ArchiveOperationStage.Extracting => (0.62d, 0.94d),
            ArchiveOperationStage.Finalizing => (0.94d, 0.98d),
            ArchiveOperationStage.Completed => (1.0d, 1.0d),
            _ => (0.02d, 0.08d)
        };
    }

    private static string FormatClock(TimeSpan timeSpan)
    {
        // Negative spans show as 00:00. The hour field is added only from one hour upward.
        var normalized = timeSpan < TimeSpan.Zero ? TimeSpan.Zero : timeSpan;
        return normalized.TotalHours >= 1
            ? normalized.ToString(@"hh\:mm\:ss")
            : normalized.ToString(@"mm\:ss");
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unitIndex = 0;
        // Example: 1,536,000 bytes becomes 1500 KB and then 1.46 MB, printed as "1.5 MB". Division
        // stops at TB however large the value.
        while (value >= 1024d && unitIndex < units.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        // Plain bytes are whole numbers, so they are printed without a decimal place.
        if (unitIndex == 0)
        {
            return $"{value:0} {units[unitIndex]}";
        }

        return $"{value:0.0} {units[unitIndex]}";
    }

    private void CloseSafely()
    {
        if (_isClosed)
        {
            return;
        }

        Close();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Set first so that any timer tick or queued report still pending sees the window as
        // closed and returns early.
        _isClosed = true;
        _timer.Stop();
        RestoreOwner();
    }

    /// <summary>
    /// Calls the window directly on the reporting thread and leaves the switch to the UI thread to
    /// ReportFromWorkerThread.
    /// </summary>
    private sealed class WindowProgressReporter : IProgress<ArchiveOperationProgress>
    {
        private readonly ArchiveProgressWindow _window;

        public WindowProgressReporter(ArchiveProgressWindow window)
        {
            _window = window;
        }

        public void Report(ArchiveOperationProgress value)
        {
            _window.ReportFromWorkerThread(value);
        }
    }
}
