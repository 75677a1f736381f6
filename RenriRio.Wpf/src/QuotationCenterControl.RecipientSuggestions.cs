/*
 * Supplies small helpers for sending RFQ mail drafts and a nested popup class that suggests
 * recipient addresses for the To, Cc and Bcc text boxes. Focus and text-change events call
 * Refresh, which rebuilds the list from the owner's RecipientMatches. Arrow keys move the
 * selection and remember it as a keyboard choice. Enter either inserts that choice or tidies the
 * field against the other two fields. Escape is handled both by the box's key handler and by a
 * global PreProcessInput hook, which is attached on Loaded and removed on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl
{
    /// <summary>
    /// A draft counts as sendable only if it is not deleted, not excluded, and its recipient is
    /// linked to a vendor, meaning its VendorId is not Guid.Empty.
    /// </summary>
    private static bool IsSendableDraft(RfqEmailDraft draft) =>
        !draft.IsDeleted && !draft.Excluded && draft.Recipient.VendorId != Guid.Empty;

    /// <summary>
    /// Prefers the latest attempt time and falls back to the send time; the result is null when
    /// neither is set.
    /// </summary>
    private static DateTimeOffset? LastActivityUtc(RfqCommunicationRecord communication) =>
        communication.LastAttemptAtUtc ?? communication.SentAtUtc;

    /// <summary>
    /// Appending the UpdatedAtUtc ticks to the id gives every saved edit of the same vendor a
    /// different key, so anything keyed on it treats the edited vendor as new.
    /// </summary>
    private static string VendorVersionKey(VendorRecord vendor) =>
        vendor.Id.ToString() + ":" + vendor.UpdatedAtUtc.Ticks.ToString();

    private static bool IsAvailableVendor(VendorRecord vendor) =>
        vendor.IsActive && !vendor.DeletedAtUtc.HasValue;

    /// <summary>
    /// Exact, case-sensitive match on the reason text; any other spelling or casing is not treated
    /// as commercial normalization.
    /// </summary>
    private static bool IsCommercialNormalization(SupplierQuotationAdjustment adjustment) =>
        adjustment.Reason == "Commercial normalization";

    private static IEnumerable<string> SplitRecipientField(TextBox field) =>
        field.Text.Split(new[] { ',', ';', '\n' }, StringSplitOptions.TrimEntries);

    /// <summary>
    /// Rules apply in order: a deleted attachment never applies, an attachment bound to a draft
    /// applies only to that draft whatever its RfqId, and any other attachment applies to the
    /// matching RFQ.
    /// </summary>
    private static bool AttachmentAppliesTo(RfqAttachment attachment, Guid draftId, Guid rfqId)
    {
        if (attachment.IsDeleted)
        {
            return false;
        }

        if (attachment.DraftId.HasValue)
        {
            return attachment.DraftId.Value == draftId;
        }

        // An attachment with neither DraftId nor RfqId is shared by every draft of every RFQ.
        return !attachment.RfqId.HasValue || attachment.RfqId.Value == rfqId;
    }

    /// <summary>
    /// Re-hashes each file and stops at the first mismatch. Convert.ToHexString produces uppercase
    /// hex, so the stored Sha256 must be uppercase for a match. A missing file throws from
    /// File.OpenRead instead of the IOException below.
    /// </summary>
    private static void VerifyAttachmentsUnchanged(IEnumerable<RfqAttachment> attachments)
    {
        foreach (var attachment in attachments)
        {
            using var stream = File.OpenRead(attachment.Path);
            if (Convert.ToHexString(SHA256.HashData(stream)) != attachment.Sha256)
            {
                throw new IOException("Attachment changed since selection: " + attachment.FileName);
            }
        }
    }

    /// <summary>
    /// Guard for code that resumes after an await. Reference equality means that a replaced state
    /// or batch counts as stale even if its content is equal, and a changed selection key also
    /// counts as stale.
    /// </summary>
    private bool SelectionStillCurrent(ProjectState state, RfqBatch batch, string key) =>
        ReferenceEquals(state, _viewModel.State) &&
        ReferenceEquals(batch, _activeBatch) &&
        key == CurrentSelectionKey();

    private string ExportRecipientWorkbook(RfqRecord rfq, RfqRecipient recipient, string workbook)
    {
        // A throwaway vendor whose only contact, marked primary, carries this recipient's details,
        // so the workbook is addressed to the recipient and not to the stored vendor's contacts.
        var vendor = new VendorRecord
        {
            SupplierName = recipient.VendorName,
            Contacts = new List<VendorContact>
            {
                new VendorContact
                {
                    Name = recipient.ContactName,
                    Email = recipient.Email,
                    Telephone = recipient.Telephone,
                    IsPrimary = true
                }
            }
        };
        return _exporter.ExportRfq(rfq, vendor, workbook, true, _viewModel.CurrentEngineerIdentity);
    }

    /// <summary>
    /// The button is created without content, so the caller sets Content on the returned instance.
    /// It is added to the panel before it is returned.
    /// </summary>
    private Button AddActionButton(WrapPanel actions, Func<Task> action)
    {
        var button = new Button
        {
            Style = QStyle("QuotationSecondary"),
            MinWidth = 180,
            FontSize = 13,
            FontFamily = FontFamily,
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The async lambda is an event handler, so an exception that escaped it would reach the
        // dispatcher. The catch shows the message to the user instead.
        button.Click += async (_, _) =>
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                _interaction.Info(ex.Message, "Quotation Center");
            }
        };
        actions.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Binds one recipient text box to its own popup, list and card. The owner's fields and helpers
    /// supply the matches, the styles and the busy flags.
    /// </summary>
    private sealed class RecipientSuggestionPopup
    {
        private readonly QuotationCenterControl _owner;
        private readonly TextBox _box;
        private readonly Popup _popup;
        private readonly ListBox _list;
        private readonly Border _card;
        /// <summary>
        /// Set only by Up/Down navigation and cleared by every Refresh, so Enter inserts a
        /// suggestion only when it was explicitly highlighted in the current list.
        /// </summary>
        private RfqRecipientSuggestion? _keyboardChoice;
        /// <summary>
        /// Stops a second PreProcessInput subscription when Loaded fires again without an Unloaded
        /// in between.
        /// </summary>
        private bool _listening;

        public RecipientSuggestionPopup(QuotationCenterControl owner, TextBox box, Popup popup, ListBox list, Border card)
        {
            _owner = owner;
            _box = box;
            _popup = popup;
            _list = list;
            _card = card;
        }

        public void ClearKeyboardChoice(object? sender, EventArgs e) => _keyboardChoice = null;

        public void Close() => _popup.IsOpen = false;

        public void Choose(RfqRecipientSuggestion suggestion)
        {
            _box.Text = RfqRecipientSuggestions.Insert(_box.Text, suggestion.Email, _box.CaretIndex);
            _box.Focus();
            // The caret is moved to the end after focusing, so further typing continues after the
            // inserted address.
            _box.CaretIndex = _box.Text.Length;
            _popup.IsOpen = false;
        }

        public void Refresh()
        {
            // The popup stays closed while procurement is loading, while mail is sending, or once
            // the box has lost keyboard focus.
            if (_owner._loadingProcurement || !_box.IsKeyboardFocusWithin || _owner._mailSending)
            {
                _popup.IsOpen = false;
                return;
            }

            _keyboardChoice = null;
            var matches = _owner.RecipientMatches(_box);
            _list.Items.Clear();
            foreach (var suggestion in matches)
            {
                var row = new DockPanel { LastChildFill = true, Margin = new Thickness(2) };
                // The remove button is added first and docked right, because with LastChildFill
                // the last child added takes the remaining width.
                if (suggestion.Recent)
                {
                    var remove = new Button
                    {
                        Content = "×",
                        Tag = "QcKeepStyle",
                        Style = _owner.QStyle("QcRecipientChipButton"),
                        ToolTip = _owner.Lq("Remove from recent recipients", "حذف من المستلمين السابقين"),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    DockPanel.SetDock(remove, Dock.Right);
                    row.Children.Add(remove);
                    remove.Click += async (_, _) =>
                    {
                        var account = _owner._mailAccount;
                        // Without a mail account there is no history to remove from, so the click
                        // does nothing.
                        if (account is null)
                        {
                            return;
                        }

                        try
                        {
                            await _owner.RecipientHistoryStore().RemoveAsync(account, suggestion.Email);
                            await _owner.RefreshRecipientHistoryAsync();
                            // Focus is restored before Refresh because Refresh closes the popup
                            // when the box lacks keyboard focus.
                            _box.Focus();
                            Refresh();
                        }
                        catch (Exception ex)
                        {
                            _owner._status.Text = _owner.Lq("Could not remove recent recipient: ", "تعذر حذف المستلم السابق: ") + ex.Message;
                        }
                    };
                }

                var icon = _owner.ItemIcon(EngineeringIconKind.Vendor, 19);
                icon.Foreground = ItemBrush("#52729E");
                icon.Margin = new Thickness(7, 0, 10, 0);
                row.Children.Add(icon);

                var text = new StackPanel();
                if (suggestion.Name.Length > 0)
                {
                    text.Children.Add(new TextBlock
                    {
                        Text = suggestion.Name,
                        FontWeight = FontWeights.SemiBold,
                        FontSize = 11,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                }

                text.Children.Add(new TextBlock
                {
                    Text = suggestion.Email,
                    FontSize = 12,
                    FlowDirection = FlowDirection.LeftToRight,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                text.Children.Add(new TextBlock
                {
                    Text = suggestion.Recent
                        ? _owner.Lq("Recent recipient", "مستلم سابق")
                        : _owner.Lq("Supplier contact", "جهة اتصال مورد"),
                    FontSize = 10,
                    Foreground = ItemBrush("#627591")
                });
                row.Children.Add(text);

                var item = new ListBoxItem
                {
                    Content = row,
                    Tag = suggestion,
                    Padding = new Thickness(4),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Focusable = false
                };
                // Clicks on the remove button pass through to it. Any other click is marked
                // handled so the non-focusable item doesn't take selection or focus, and the
                // suggestion is inserted.
                item.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    if (e.OriginalSource is DependencyObject source && FindButton(source) is not null)
                    {
                        return;
                    }

                    e.Handled = true;
                    Choose(suggestion);
                };
                _list.Items.Add(item);
            }

            _popup.PlacementTarget = _box.Parent as UIElement ?? _box;
            // The card width follows the container but is clamped: a 250-wide parent gives 300,
            // 400 stays 400, and 600 gives 470.
            _card.Width = Math.Clamp((_box.Parent as FrameworkElement)?.ActualWidth ?? _box.ActualWidth, 300, 470);
            _card.FlowDirection = _owner.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            _list.SelectedIndex = -1;
            // The popup opens only when there is at least one match.
            _popup.IsOpen = matches.Count > 0;
        }

        public void RefreshIfFocused()
        {
            if (_box.IsKeyboardFocusWithin)
            {
                Refresh();
            }
        }

        public void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e) => Refresh();

        public void OnTextChanged(object sender, TextChangedEventArgs e) => Refresh();

        public void RefreshIfOpen(object sender, RoutedEventArgs e)
        {
            if (_popup.IsOpen)
            {
                Refresh();
            }
        }

        public void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Up or Key.Down)
            {
                if (!_popup.IsOpen)
                {
                    Refresh();
                }

                if (!_popup.IsOpen)
                {
                    return;
                }

                var last = _list.Items.Count - 1;
                // With 5 items and nothing selected, Down selects 0 and Up selects 4. From 4, Down
                // stays at 4, and from 0, Up stays at 0.
                _list.SelectedIndex = _list.SelectedIndex < 0
                    ? (e.Key == Key.Down ? 0 : last)
                    : Math.Clamp(_list.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, last);
                _keyboardChoice = (_list.SelectedItem as ListBoxItem)?.Tag as RfqRecipientSuggestion;
                _list.ScrollIntoView(_list.SelectedItem);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (_popup.IsOpen && _keyboardChoice is not null)
                {
                    Choose(_keyboardChoice);
                    return;
                }

                if (RfqMailDraftPolicy.ValidRecipients(_box.Text))
                {
                    var elsewhere = new[] { _owner._recipient, _owner._cc, _owner._bcc }
                        .Where(field => field != _box)
                        .SelectMany(SplitRecipientField)
                        .Where(RfqMailDraftPolicy.ValidRecipients)
                        .SelectMany(RfqMailDraftPolicy.Addresses);
                    _box.Text = string.Join("; ", RfqMailDraftPolicy.Addresses(_box.Text).Except(elsewhere, StringComparer.OrdinalIgnoreCase));
                }

                _popup.IsOpen = false;
                // Clearing focus makes Enter commit the field and leave it.
                Keyboard.ClearFocus();
                return;
            }

            if (e.Key == Key.Escape && _popup.IsOpen)
            {
                _popup.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The check is deferred to the dispatcher because, while focus is changing, it may be
        /// moving into the popup card; by the time the check runs, focus has settled.
        /// </summary>
        public void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) =>
            _owner.Dispatcher.BeginInvoke(new Action(CloseIfFocusLeft));

        private void CloseIfFocusLeft()
        {
            if (!_box.IsKeyboardFocusWithin && !_card.IsKeyboardFocusWithin)
            {
                _popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Runs for every input on the thread before any element sees it. Cancelling an Escape that
        /// closes the popup keeps other handlers from also acting on that key press.
        /// </summary>
        private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            if (!_owner.IsVisible || !_box.IsKeyboardFocusWithin)
            {
                return;
            }

            if (e.StagingItem.Input is not KeyEventArgs { Key: Key.Escape } key || !_popup.IsOpen)
            {
                return;
            }

            _popup.IsOpen = false;
            key.Handled = true;
            e.Cancel();
        }

        public void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!_listening)
            {
                InputManager.Current.PreProcessInput += OnPreProcessInput;
                _listening = true;
            }
        }

        public void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing matters because the InputManager would otherwise keep a reference to
            // this popup through the handler and keep calling it.
            _popup.IsOpen = false;
            if (_listening)
            {
                InputManager.Current.PreProcessInput -= OnPreProcessInput;
                _listening = false;
            }
        }
    }
}
