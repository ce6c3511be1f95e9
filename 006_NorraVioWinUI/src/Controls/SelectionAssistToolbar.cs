/*
 * Attaches a selection toolbar to a TextBox. The toolbar offers markdown-style formatting,
 * clipboard and delete commands, and an AI assist button whose menu passes the chosen
 * AiTextTransform to the caller's applyAsync. Attach keeps the last non-empty selection and the
 * text it came from in locals shared by every handler. Each command first restores that snapshot
 * and does nothing once the text has changed. The flyout opens by itself after a debounced
 * selection change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.Controls;

public static class SelectionAssistToolbar
{
    public static void Attach(
        TextBox textBox,
        Func<AiTextTransform, System.Threading.Tasks.Task> applyAsync)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        ArgumentNullException.ThrowIfNull(applyAsync);

        var flyout = new CommandBarFlyout
        {
            Placement = FlyoutPlacementMode.Top,
            ShowMode = FlyoutShowMode.Transient,
            OverlayInputPassThroughElement = textBox
        };

        // Remember the user's selection so it can be restored for the chosen
        // source editing action or AI session.
        string original = textBox.Text;
        int start = 0;
        int length = 0;
        var hasSelection = false;
        // Keeps the selection visible while focus is on the flyout, falling back to an opaque blue
        // when the box has no highlight brush.
        textBox.SelectionHighlightColorWhenNotFocused = textBox.SelectionHighlightColor ?? new SolidColorBrush(
            Windows.UI.Color.FromArgb(255, 0, 120, 212));

        // Returns false when nothing was remembered, the range is empty or out of bounds, or the
        // text differs from the snapshot, so commands never act on stale offsets.
        bool RestoreSelection()
        {
            if (!hasSelection || length <= 0 || textBox.Text != original ||
                start < 0 || start + length > original!.Length)
            {
                return false;
            }

            textBox.Select(start, length);
            return true;
        }

        // A zero length clears hasSelection, so later commands refuse until the user selects
        // again.
        void RememberSelection(int selectionStart, int selectionLength)
        {
            original = textBox.Text;
            start = selectionStart;
            length = selectionLength;
            hasSelection = selectionLength > 0;
        }

        // Formatting replaces only the common changed range, leaving the
        // untouched text around it intact.
        void ApplyFormatting(string open, string close)
        {
            if (!RestoreSelection())
            {
                return;
            }

            var edit = SourceSelectionFormatting.Toggle(original!, start, length, open, close);
            // Example: in "ab cd" with "cd" selected, if Toggle returns "ab **cd**", the prefix
            // stops at 3 ('c' vs '*') and the suffix at 0, so only range (3,2) is replaced, with
            // "**cd**".
            var prefix = 0;
            while (prefix < original!.Length && prefix < edit.Text.Length && original[prefix] == edit.Text[prefix])
            {
                prefix++;
            }

            var suffix = 0;
            // Each bound subtracts the prefix, so the prefix and suffix never overlap in either
            // string.
            while (suffix < original.Length - prefix &&
                   suffix < edit.Text.Length - prefix &&
                   original[original.Length - 1 - suffix] == edit.Text[edit.Text.Length - 1 - suffix])
            {
                suffix++;
            }

            textBox.Select(prefix, original.Length - prefix - suffix);
            textBox.SelectedText = edit.Text.Substring(prefix, edit.Text.Length - prefix - suffix);
            // The new range is stored as the snapshot, so pressing the same format again works on
            // the range Toggle reported.
            textBox.Select(edit.SelectionStart, edit.SelectionLength);
            RememberSelection(edit.SelectionStart, edit.SelectionLength);
            flyout.Hide();
            textBox.Focus(FocusState.Programmatic);
        }

        void ApplySelectionCommand(Action action)
        {
            if (!RestoreSelection())
            {
                return;
            }

            action();
            flyout.Hide();
            textBox.Focus(FocusState.Programmatic);
        }

        flyout.PrimaryCommands.Add(Command("Bold", Symbol.Bold, () => ApplyFormatting("**", "**")));
        flyout.PrimaryCommands.Add(Command("Italic", Symbol.Italic, () => ApplyFormatting("*", "*")));
        flyout.PrimaryCommands.Add(Command("Underline", Symbol.Underline, () => ApplyFormatting("<u>", "</u>")));
        flyout.PrimaryCommands.Add(new AppBarSeparator());
        flyout.PrimaryCommands.Add(Command("Copy", Symbol.Copy, () => ApplySelectionCommand(textBox.CopySelectionToClipboard)));
        flyout.PrimaryCommands.Add(Command("Cut", Symbol.Cut, () =>
        {
            if (!RestoreSelection())
            {
                return;
            }

            textBox.CutSelectionToClipboard();
            // After a cut only the caret is remembered, with zero length, which disables the
            // selection commands.
            var newStart = textBox.SelectionStart;
            RememberSelection(newStart, 0);
            flyout.Hide();
            textBox.Focus(FocusState.Programmatic);
        }));
        flyout.PrimaryCommands.Add(Command("Delete", Symbol.Delete, () =>
        {
            if (!RestoreSelection())
            {
                return;
            }

            // Captured before the edit so the caret returns to where the deleted text began.
            var deleteStart = start;
            textBox.SelectedText = string.Empty;
            textBox.Select(deleteStart, 0);
            RememberSelection(deleteStart, 0);
            flyout.Hide();
            textBox.Focus(FocusState.Programmatic);
        }));
        flyout.PrimaryCommands.Add(Command("Paste", Symbol.Paste, () => ApplySelectionCommand(textBox.PasteFromClipboard)));

        // The action is empty because the Click handler added below opens the transform menu
        // instead.
        var assist = Command("AI Assist selected text", Symbol.OutlineStar, () =>
        {
        });
        assist.Icon = new FontIcon
        {
            Glyph = "✦✦",
            FontSize = 16,
            FontFamily = new FontFamily("Segoe UI Symbol")
        };
        // The menu opens only when the remembered selection can still be restored.
        assist.Click += (_, _) =>
        {
            if (RestoreSelection())
            {
                ShowAssistMenu(assist, textBox, applyAsync);
            }
        };
        flyout.PrimaryCommands.Add(assist);
        textBox.ContextFlyout = flyout;

        // Holds the token of the newest debounce wait; any key press cancels it, so the flyout
        // does not pop up while the user types.
        System.Threading.CancellationTokenSource? pending = null;
        textBox.PreviewKeyDown += (_, e) =>
        {
            pending?.Cancel();
            // Escape over an active selection closes the flyout and consumes the key; any other
            // key just closes an open flyout.
            if (e.Key == VirtualKey.Escape && hasSelection && textBox.SelectionLength > 0)
            {
                flyout.Hide();
                e.Handled = true;
            }
            else if (flyout.IsOpen)
            {
                flyout.Hide();
            }
        };

        // An empty selection clears the snapshot only while the box has focus, so a collapse
        // caused by losing focus keeps it for the commands.
        void RememberActiveSelection()
        {
            if (textBox.SelectionLength > 0)
            {
                original = textBox.Text;
                start = textBox.SelectionStart;
                length = textBox.SelectionLength;
                hasSelection = true;
            }
            else if (textBox.FocusState != FocusState.Unfocused)
            {
                hasSelection = false;
            }
        }

        // Set during ShowAt so selection events raised while the flyout appears neither replace
        // the snapshot nor start another wait.
        bool presentingFlyout = false;
        textBox.SelectionChanged += async (_, _) =>
        {
            pending?.Cancel();
            if (!flyout.IsOpen && !presentingFlyout)
            {
                RememberActiveSelection();
            }

            if (textBox.SelectionLength == 0 || flyout.IsOpen || presentingFlyout || !textBox.IsLoaded)
            {
                return;
            }

            // Coalesce the completed selection before opening the flyout.
            using var delay = new System.Threading.CancellationTokenSource();
            pending = delay;
            try
            {
                // Each new change cancels the previous wait. Changes at 0, 100 and 200 ms
                // therefore open the flyout once, at about 420 ms.
                await System.Threading.Tasks.Task.Delay(220, delay.Token);
                // Checked again because selection, focus or the flyout may have changed during the
                // wait.
                if (!flyout.IsOpen && textBox.SelectionLength > 0 && textBox.FocusState != FocusState.Unfocused)
                {
                    presentingFlyout = true;
                    try
                    {
                        flyout.ShowAt(textBox, new FlyoutShowOptions { ShowMode = FlyoutShowMode.Transient });
                    }
                    finally
                    {
                        presentingFlyout = false;
                    }
                }
            }
            catch (System.OperationCanceledException)
            {
            }
            finally
            {
                // A newer handler may already have replaced pending, and clearing it would leave
                // that wait impossible to cancel.
                if (ReferenceEquals(pending, delay))
                {
                    pending = null;
                }
            }
        };
        textBox.Unloaded += (_, _) => pending?.Cancel();
    }

    /// <summary>
    /// The label is collapsed, so the name also becomes the automation name and tooltip to identify
    /// the icon-only button.
    /// </summary>
    private static AppBarButton Command(string name, Symbol icon, Action action)
    {
        var button = new AppBarButton
        {
            Label = name,
            LabelPosition = CommandBarLabelPosition.Collapsed,
            Icon = new SymbolIcon(icon)
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    private static void ShowAssistMenu(
        FrameworkElement trigger,
        TextBox textBox,
        Func<AiTextTransform, System.Threading.Tasks.Task> applyAsync)
    {
        if (textBox.SelectionLength <= 0)
        {
            return;
        }

        var menu = new MenuFlyout();
        // Builds one item per canonical transform, labelled from the catalog; a click awaits
        // applyAsync with that transform.
        foreach (var transform in SelectionTransformCatalog.CanonicalTransforms)
        {
            var item = new MenuFlyoutItem { Text = SelectionTransformCatalog.Get(transform).Label };
            item.Click += async (_, _) => await applyAsync(transform);
            menu.Items.Add(item);
        }

        menu.ShowAt(trigger);
    }
}
