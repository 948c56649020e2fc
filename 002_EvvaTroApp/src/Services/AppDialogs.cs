/*
 * Shows WinUI ContentDialogs one at a time. ShowQueuedAsync waits for any earlier dialog to
 * finish, while ShowAsync returns None without showing anything if another dialog is open or
 * queued. Each call adds its own completion task to the end of a shared chain in _tail, guarded by
 * Gate, and _occupied records whether that chain is still running. Each call must run on a thread
 * that has a DispatcherQueue and must pass a dialog whose XamlRoot is already set.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvvaTro.App.Services;

/// <summary>WinUI не разрешает открыть два ContentDialog одновременно.</summary>
internal static class AppDialogs
{
    private static readonly object Gate = new();
    /// <summary>
    /// The release task of the most recently queued dialog; each new dialog waits on it and then
    /// takes its place, which forms the chain.
    /// </summary>
    private static Task _tail = Task.CompletedTask;
    /// <summary>
    /// True from the moment a dialog joins the chain until the last dialog in it finishes.
    /// </summary>
    private static bool _occupied;

    public static Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        return ShowCoreAsync(dialog, waitIfBusy: false);
    }

    /// <summary>Ставит диалог в очередь, если уже открыт другой.</summary>
    public static Task<ContentDialogResult> ShowQueuedAsync(ContentDialog dialog)
    {
        return ShowCoreAsync(dialog, waitIfBusy: true);
    }

    public static async Task TipAsync(XamlRoot? xamlRoot, string title, string message)
    {
        // Without a window root the tip is silently skipped rather than thrown as an error.
        if (xamlRoot is null) return;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "Понятно",
            XamlRoot = xamlRoot
        };
        await ShowQueuedAsync(dialog);
    }

    private static async Task<ContentDialogResult> ShowCoreAsync(ContentDialog dialog, bool waitIfBusy)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        if (dialog.XamlRoot is null)
            throw new InvalidOperationException("У ContentDialog нужно задать XamlRoot до показа.");

        var dispatcher = DispatcherQueue.GetForCurrentThread();
        if (dispatcher is null)
            throw new InvalidOperationException("ContentDialog можно показать только из потока окна.");

        // Completed in the finally block, whether the dialog succeeded or failed, so that the next
        // queued dialog can start.
        var release = new TaskCompletionSource();
        Task previous;
        lock (Gate)
        {
            // The refusal happens before _tail is touched, so a refused dialog leaves the chain
            // unchanged.
            if (!waitIfBusy && _occupied)
                return ContentDialogResult.None;

            previous = _tail;
            _tail = release.Task;
            _occupied = true;
        }

        try
        {
            // Ошибка предыдущего диалога не должна блокировать следующий.
            try { await previous; }
            catch { }

            await ResumeOnAsync(dispatcher);
            ApplyWindowTheme(dialog);

            var closed = new TaskCompletionSource();
            void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
            {
                sender.Closed -= OnClosed;
                closed.TrySetResult();
            }
            // The Closed event is awaited as well as the ShowAsync result, so the release below
            // fires only after the dialog has raised Closed.
            dialog.Closed += OnClosed;
            try
            {
                var result = await dialog.ShowAsync();
                await closed.Task;
                // На `await` WinRT может выйти не в поток окна; иначе следующий
                // ContentDialog в очереди не запустится.
                await ResumeOnAsync(dispatcher);
                return result;
            }
            catch
            {
                dialog.Closed -= OnClosed;
                throw;
            }
        }
        finally
        {
            lock (Gate)
            {
                // Only the last dialog in the chain clears the flag. For example, if A is showing
                // and B queues behind it, _tail becomes B's task, so when A ends the flag stays
                // set for B.
                if (ReferenceEquals(_tail, release.Task))
                    _occupied = false;
            }
            release.TrySetResult();
        }
    }

    private static void ApplyWindowTheme(ContentDialog dialog)
    {
        // Takes the theme the window content actually uses, and falls back to the app-wide theme
        // when the root is not a FrameworkElement.
        if (dialog.XamlRoot?.Content is FrameworkElement root)
            dialog.RequestedTheme = root.ActualTheme;
        else
            dialog.RequestedTheme = AppTheme.EffectiveElementTheme();
    }

    private static Task ResumeOnAsync(DispatcherQueue dispatcher)
    {
        // When already on the window thread this returns synchronously; otherwise it completes
        // once the queued callback runs there.
        if (dispatcher.HasThreadAccess) return Task.CompletedTask;

        var resume = new TaskCompletionSource();
        if (!dispatcher.TryEnqueue(() => resume.SetResult()))
            resume.SetException(new InvalidOperationException("Не удалось вернуться в поток окна для ContentDialog."));
        return resume.Task;
    }
}
