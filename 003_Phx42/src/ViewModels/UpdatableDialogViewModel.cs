/*
 * Holds the state of a dialog that can be changed while it is shown: a title, top and bottom
 * messages with colors, positive, negative and cancel buttons with commands, a signature pad, a
 * text entry and a choice list or picker. Setters of the properties with backing fields, except
 * Signature, raise PropertyChanged, but only through InvokeOnMainThread. That delegate must be set
 * before changes reach a bound view; while it is null, no notification fires and SetChoices and
 * the choice filtering do nothing. The TieTextEntryAndChoices, EnablePositiveOnTextEntry and
 * EnablePositiveOnSignature flags let TextEntry, SelectedChoice and Signature drive the choice
 * list and the positive button's enabled state. AllChoices keeps the full list, and Choices keeps
 * the subset that is shown.
 */
using Cyvotro.Common.Extensions.Enumerable;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Phx42.ViewModels
{
    public class UpdatableDialogViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Full, unfiltered list of choices, filled by SetChoices; the TextEntry setter filters it
        /// into Choices.
        /// </summary>
        public List<string> AllChoices { get; } = new List<string>();

        /// <summary>
        /// Shown subset of AllChoices; every edit in this class runs inside an InvokeOnMainThread
        /// action.
        /// </summary>
        public ObservableCollection<string> Choices { get; } = new ObservableCollection<string>();

        public UpdatableDialogViewModel()
        {

        }


        /// <summary>
        /// Both message colors start as black until a caller sets them.
        /// </summary>
        Color _messageBottomColor = Color.Black;
        string _messageBottom;
        public event PropertyChangedEventHandler PropertyChanged;
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        Color _messageTopColor = Color.Black;
        string _title;
        string _messageTop;
        string _positiveButtonText;
        bool _isPositiveButtonEnabled;
        string _negativeButtonText;
        bool _isNegativeButtonEnabled;
        ICommand _positiveCommand;
        ICommand _negativeCommand;
        bool _isSignatureVisible;
        bool _isCancelButtonVisible;
        ICommand _cancelCommand;
        bool _isTextEntryVisible;
        /// <summary>
        /// Both buttons start visible, but their enabled flags default to false, so both show as
        /// disabled until SetButtons or the enabled properties change them.
        /// </summary>
        bool _isNegativeButtonVisible = true;
        bool _isPositiveButtonVisible = true;
        string _textEntry;
        bool _isChoiceListVisible;
        string _selectedChoice;
        byte[] _signature;
        bool _isChoicePickerVisible;
        bool _verticalButtonList;

        public string MessageTop
        {
            get => _messageTop;
            set
            {
                _messageTop = value;
                OnPropertyChanged("MessageTop");
            }
        }

        public Color MessageTopColor
        {
            get => _messageTopColor;
            set
            {
                _messageTopColor = value;
                OnPropertyChanged("MessageTopColor");
            }
        }

        public string MessageBottom
        {
            get => _messageBottom;
            set
            {
                _messageBottom = value;
                OnPropertyChanged("MessageBottom");
            }
        }

        /// <summary>
        /// Bottom message color ('System.Drawing.Color'!)
        /// </summary>
        public Color MessageBottomColor
        {
            get => _messageBottomColor;
            set
            {
                _messageBottomColor = value;
                OnPropertyChanged("MessageBottomColor");
            }
        }

        /// <summary>
        /// Positive button text
        /// </summary>
        public string PositiveButtonText
        {
            get => _positiveButtonText;
            set
            {
                _positiveButtonText = value;
                OnPropertyChanged("PositiveButtonText");
            }
        }

        /// <summary>
        /// True if Positive button is enabled
        /// </summary>
        public bool IsPositiveButtonEnabled
        {
            get => _isPositiveButtonEnabled;
            set
            {
                _isPositiveButtonEnabled = value;
                OnPropertyChanged("IsPositiveButtonEnabled");
            }
        }

        public bool IsPositiveButtonVisible
        {
            get => _isPositiveButtonVisible;
            set
            {
                _isPositiveButtonVisible = value;
                OnPropertyChanged("IsPositiveButtonVisible");
            }
        }
        /// <summary>
        /// Negative button text
        /// </summary>
        public string NegativeButtonText
        {
            get => _negativeButtonText;
            set
            {
                _negativeButtonText = value;
                OnPropertyChanged("NegativeButtonText");
            }
        }

        /// <summary>
        /// True if Negative button is enabled
        /// </summary>
        public bool IsNegativeButtonEnabled
        {
            get => _isNegativeButtonEnabled;
            set
            {
                _isNegativeButtonEnabled = value;
                OnPropertyChanged("IsNegativeButtonEnabled");
            }
        }

        public bool IsNegativeButtonVisible
        {
            get => _isNegativeButtonVisible;
            set
            {
                _isNegativeButtonVisible = value;
                OnPropertyChanged("IsNegativeButtonVisible");
            }
        }

        /// <summary>
        /// True if the Cancel button is visible
        /// </summary>
        public bool IsCancelButtonVisible
        {
            get => _isCancelButtonVisible;
            set
            {
                _isCancelButtonVisible = value;
                OnPropertyChanged("IsCancelButtonVisible");
            }
        }

        /// <summary>
        /// True if signature pad is visible
        /// </summary>
        public bool IsSignatureVisible
        {
            get => _isSignatureVisible;
            set
            {
                _isSignatureVisible = value;
                OnPropertyChanged("IsSignatureVisible");
            }
        }

        /// <summary>
        /// Contains signature data when dialog closes
        /// </summary>
        public byte[] Signature
        {
            get => _signature;
            set
            {
                // No PropertyChanged is raised for Signature. With EnablePositiveOnSignature set,
                // the positive button is enabled only for a non-null array with at least one byte;
                // a new byte[0] disables it. With the flag off, the button state is left as it
                // was.
                _signature = value;
                if (EnablePositiveOnSignature && _signature != null && _signature.Any())
                    IsPositiveButtonEnabled = true;
                else if (EnablePositiveOnSignature)
                {
                    if (_signature == null || !_signature.Any())
                        IsPositiveButtonEnabled = false;
                }
            }
        }
        /// <summary>
        /// Contains the entered text when dialog closes
        /// </summary>
        public string TextEntry
        {
            get => _textEntry;
            set
            {
                _textEntry = value;
                OnPropertyChanged("TextEntry");
                if (TieTextEntryAndChoices)
                {
                    // Case-insensitive prefix match, and a null or empty value keeps every choice.
                    // For example, value "ab" with AllChoices {"Abc", "xab"} keeps only "Abc". The
                    // query is deferred, so it is evaluated inside the main-thread action.
                    var choices = AllChoices.Where(c => string.IsNullOrEmpty(value) || c.ToLowerInvariant().StartsWith(value.ToLowerInvariant()));
                    InvokeOnMainThread?.Invoke(() =>
                    {
                        // Items already shown keep their place, and matches that were missing are
                        // appended after them, so Choices can end up in a different order from
                        // AllChoices.
                        Choices.RemoveRange(Choices.Where(c => !choices.Contains(c)).ToArray());
                        Choices.AddRange(choices.Where(c => !Choices.Contains(c)));
                    });
                }
                // Whitespace-only text counts as empty and disables the positive button when
                // EnablePositiveOnTextEntry is set.
                if (EnablePositiveOnTextEntry && !string.IsNullOrWhiteSpace(_textEntry))
                    IsPositiveButtonEnabled = true;
                else if (EnablePositiveOnTextEntry && string.IsNullOrWhiteSpace(_textEntry))
                    IsPositiveButtonEnabled = false;
            }
        }
        /// <summary>
        /// True if the text entry is visible
        /// </summary>
        public bool IsTextEntryVisible
        {
            get => _isTextEntryVisible;
            set
            {
                _isTextEntryVisible = value;

                OnPropertyChanged("IsTextEntryVisible");
            }
        }

        /// <summary>
        /// True only while SetChoices is running its main-thread action; it stops selection changes
        /// made during the refill from executing ChoiceSelectedCommand.
        /// </summary>
        bool IsSetting { get; set; }
        /// <summary>
        /// Contains the selected entry from the list of choices (if any) provided or null if none selected
        /// </summary>
        public string SelectedChoice
        {
            get => _selectedChoice;
            set
            {
                _selectedChoice = value;
                OnPropertyChanged("SelectedChoice");
                // With the tie on, the selection is copied into TextEntry. That setter then
                // narrows Choices to entries starting with the selected text and may change the
                // positive button's enabled state.
                if (TieTextEntryAndChoices)
                    TextEntry = SelectedChoice;
                // The command receives the new selection, which can be null.
                if (!IsSetting)
                    ChoiceSelectedCommand?.Execute(SelectedChoice);
            }
        }

        /// <summary>
        /// If true, picking from a list of choices will also update the text entry field
        /// </summary>
        public bool TieTextEntryAndChoices { get; set; }
        /// <summary>
        /// When true, each TextEntry assignment sets IsPositiveButtonEnabled from whether the text
        /// is non-blank. Changing this flag alone does not recompute the button state.
        /// </summary>
        public bool EnablePositiveOnTextEntry { get; set; }
        /// <summary>
        /// When true, each Signature assignment sets IsPositiveButtonEnabled from whether the array
        /// holds any bytes. Changing this flag alone does not recompute it.
        /// </summary>
        public bool EnablePositiveOnSignature { get; set; }

        /// <summary>
        /// True if the list of choices is visible
        /// </summary>
        public bool IsChoiceListVisible
        {
            get => _isChoiceListVisible;
            set
            {
                _isChoiceListVisible = value;
                // The list and the picker are mutually exclusive: setting one to true clears the
                // other, whose own notification is raised first. Setting one to false leaves the
                // other unchanged.
                if (value)
                    IsChoicePickerVisible = false;

                OnPropertyChanged("IsChoiceListVisible");
            }
        }

        public bool IsChoicePickerVisible
        {
            get => _isChoicePickerVisible;
            set
            {
                _isChoicePickerVisible = value;
                if (value)
                    IsChoiceListVisible = false;
                OnPropertyChanged("IsChoicePickerVisible");
            }
        }

        /// <summary>
        /// Clears the current list of choices and replaces with new one
        /// </summary>
        /// <param name="choices">Choices to use</param>
        public void SetChoices(IEnumerable<string> choices)
        {
            // The whole replacement runs through InvokeOnMainThread; if that delegate is null,
            // both lists stay unchanged. IsSetting is reset in the finally block, so an exception
            // while adding still clears it.
            InvokeOnMainThread?.Invoke(() =>
            {
                IsSetting = true;
                try
                {
                    try
                    {
                        // The list is hidden while both collections are cleared, then its previous
                        // visibility is restored. Any exception from this block is swallowed, and
                        // adding still proceeds.
                        var wasVisible = IsChoiceListVisible;
                        IsChoiceListVisible = false;
                        AllChoices.Clear();
                        Choices.Clear();
                        IsChoiceListVisible = wasVisible;
                    }
                    catch (Exception)
                    {
                    }
                    // Null or empty input leaves both lists empty. Otherwise the same sequence is
                    // enumerated once for Any and once for each AddRange, and Choices is not
                    // filtered by the current TextEntry.
                    if (choices != null && choices.Any())
                    {
                        AllChoices.AddRange(choices);
                        Choices.AddRange(choices);
                    }
                }
                finally
                {
                    IsSetting = false;
                }
            });
        }

        /// <summary>
        /// True if the dialog can be 'closed'
        /// </summary>
        public bool IsClosed { get; protected set; }

        /// <summary>
        /// vertical button list
        /// </summary>
        public bool VerticalButtonList
        {
            get => _verticalButtonList;
            set
            {
                _verticalButtonList = value;
                OnPropertyChanged("VerticalButtonList");
            }
        }

        /// <summary>
        /// Forced 'close' of the dialog (software only!)
        /// </summary>
        public void Close()
        {
            // IsClosed is set before CloseCommand runs, so the command's handler already sees it.
            // This is the only place in the class that sets IsClosed, and it raises no
            // PropertyChanged.
            IsClosed = true;
            CloseCommand?.Execute(null);
        }

        /// <summary>
        /// Sets positive and negative buttons
        /// </summary>
        /// <param name="positiveText">Positive button text/ Set null to hide</param>
        /// <param name="negativeText">Negative button text / Set null to hide</param>
        public void SetButtons(string positiveText, string negativeText, bool positiveEnabled = true, bool negativeEnabled = true)
        {
            // Null or empty text only hides a button; its previous text and enabled state stay,
            // and the matching enabled argument is ignored.
            if (string.IsNullOrEmpty(positiveText))
            {
                IsPositiveButtonVisible = false;
            }
            else
            {
                // For a shown button, its text and enabled state are set along with its
                // visibility, each raising its own notification.
                PositiveButtonText = positiveText;
                IsPositiveButtonEnabled = positiveEnabled;
                IsPositiveButtonVisible = true;
            }
            if (string.IsNullOrEmpty(negativeText))
                IsNegativeButtonVisible = false;
            else
            {
                NegativeButtonText = negativeText;
                IsNegativeButtonVisible = true;
                IsNegativeButtonEnabled = negativeEnabled;
            }
        }

        /// <summary>
        /// Positive button command
        /// </summary>
        public ICommand PositiveCommand
        {
            get => _positiveCommand;
            set
            {
                _positiveCommand = value;
                OnPropertyChanged("PositiveCommand");
            }
        }

        /// <summary>
        /// Negative button command
        /// </summary>
        public ICommand NegativeCommand
        {
            get => _negativeCommand;
            set
            {
                _negativeCommand = value;
                OnPropertyChanged("NegativeCommand");
            }
        }

        /// <summary>
        /// Cancel button command
        /// </summary>
        public ICommand CancelCommand
        {
            get => _cancelCommand;
            set
            {
                _cancelCommand = value;
                OnPropertyChanged("CancelCommand");
            }
        }

        /// <summary>
        /// Raised on change to choice selection
        /// </summary>
        public ICommand ChoiceSelectedCommand { get; set; }
         
        /// <summary>
        ///  Dismissal command
        /// </summary>
        public ICommand CloseCommand { get; set; }

        /// <summary>
        /// Every property notification and collection edit in this class is routed through this
        /// delegate; while it is null, they are skipped.
        /// </summary>
        public Action<Action> InvokeOnMainThread { get; set; }

        /// <summary>
        /// The setters pass explicit names; when the name is omitted, CallerMemberName supplies the
        /// calling member's name. Whether the event is raised at once or later depends on the
        /// InvokeOnMainThread delegate.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            InvokeOnMainThread?.Invoke(() =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            });
        }
    }
}
